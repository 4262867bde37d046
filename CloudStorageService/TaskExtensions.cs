/*
 * Helpers that let callback-style code build and chain tasks through TaskCompletionSource.
 * TaskFactoryExtension creates already-finished tasks or runs an action against a new tcs inside
 * Execute's guard. TaskExtension continuations forward a task's fault, cancellation or result to
 * another tcs, running synchronously on the completing thread unless the InContext forms are used.
 * TrySetTaskException is how faults enter a tcs here: it unwraps AggregateExceptions and turns
 * OperationCanceledException into cancellation. SynchronizationContextDispatcher wraps an action
 * so later calls are posted back to the context that created it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// Starts TaskCompletionSource-backed tasks. The action runs at once on the calling thread
    /// (so it sees the caller's SynchronizationContext); whatever it throws faults the task.
    /// </summary>
    public static class TaskFactoryExtension
    {
        public static Task CompletedTask(this TaskFactory factory)
        {
            // The non-generic Task is backed by a Task<VoidTaskResult> holding the default value.
            return CompletedTask(factory, default(VoidTaskResult));
        }

        public static Task<T> CompletedTask<T>(this TaskFactory factory, T result)
        {
            var tcs = new TaskCompletionSource<T>();
            tcs.SetResult(result);
            return tcs.Task;
        }

        public static Task<T> CompletedTask<T>(this TaskFactory<T> factory, T result)
        {
            return CompletedTask(Task.Factory, result);
        }

        public static Task FaultedTask(this TaskFactory factory, Exception exception)
        {
            // Goes through TaskFactory<VoidTaskResult> so the fault gets the same unwrapping as
            // the generic form.
            return FaultedTask(Task<VoidTaskResult>.Factory, exception);
        }

        public static Task<T> FaultedTask<T>(this TaskFactory<T> factory, Exception exception)
        {
            var tcs = new TaskCompletionSource<T>();
            // An OperationCanceledException here gives a cancelled task, not a faulted one.
            tcs.TrySetTaskException(exception);
            return tcs.Task;
        }

        public static Task StartNewTCS(this TaskFactory factory, Action<TaskCompletionSource<VoidTaskResult>> action)
        {
            return StartNewTCS<VoidTaskResult>(factory, action);
        }

        public static Task<T> StartNewTCS<T>(this TaskFactory factory, Action<TaskCompletionSource<T>> action)
        {
            // The factory serves only as the extension target; no scheduler is involved and the
            // action runs before the task is returned.
            var tcs = new TaskCompletionSource<T>();
            tcs.Execute(action);
            return tcs.Task;
        }

        public static Task<T> StartNewTCS<T>(this TaskFactory<T> factory, Action<TaskCompletionSource<T>> action)
        {
            return StartNewTCS(Task.Factory, action);
        }
    }

    /// <summary>
    /// Continuations that pass a task's outcome to a TaskCompletionSource: a fault becomes the
    /// tcs's fault (its inner exceptions, not a nested AggregateException), a cancellation its
    /// cancellation, and the action runs only on success, inside the tcs's exception guard.
    /// </summary>
    public static class TaskExtension
    {
        public static Task IgnoreExceptions(this Task task)
        {
            // Reading Exception marks the fault observed, so it is not reported as an unobserved
            // task exception; the original task, not the continuation, is returned.
            task.ContinueWith(t => { var ignored = t.Exception; }, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }

        public static Task<T> IgnoreExceptions<T>(this Task<T> task)
        {
            ((Task)task).IgnoreExceptions();
            return task;
        }

        public static void ContinueWithTCSTask<T>(this Task task, TaskCompletionSource<T> tcs, Action<Task> action)
        {
            // Runs for every outcome, on the thread that finished task; whatever action throws
            // goes to tcs through Execute.
            task.ContinueWith(t => tcs.Execute(_ => action(t)), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public static void ContinueWithTCSTask<T, R>(this Task<R> task, TaskCompletionSource<T> tcs, Action<Task<R>> action)
        {
            task.ContinueWith(t => tcs.Execute(_ => action(t)), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// As ContinueWithTCSTask, but the action runs on the caller's SynchronizationContext.
        /// </summary>
        public static void ContinueWithTCSTaskInContext<T>(this Task task, TaskCompletionSource<T> tcs, Action<Task> action)
        {
            // The scheduler is taken when this is called, so action is posted to that thread's
            // context, or runs on the thread pool if there is none.
            task.ContinueWith(t => tcs.Execute(_ => action(t)), CancellationToken.None, TaskContinuationOptions.None, CurrentContextScheduler());
        }

        public static void ContinueWithTCSTaskInContext<T, R>(this Task<R> task, TaskCompletionSource<T> tcs, Action<Task<R>> action)
        {
            task.ContinueWith(t => tcs.Execute(_ => action(t)), CancellationToken.None, TaskContinuationOptions.None, CurrentContextScheduler());
        }

        public static void ContinueWithTCS<T>(this Task task, TaskCompletionSource<T> tcs, Action action)
        {
            task.ContinueWithTCSTask(tcs, t =>
            {
                // Only a successful task reaches action; any other outcome is copied to tcs and
                // action is skipped.
                if (t.Status == TaskStatus.RanToCompletion)
                    action();
                else
                    TransferToTCS(t, tcs);
            });
        }

        public static void ContinueWithTCS<T, R>(this Task<R> task, TaskCompletionSource<T> tcs, Action<R> action)
        {
            task.ContinueWithTCSTask(tcs, t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                    action(t.Result);
                else
                    TransferToTCS(t, tcs);
            });
        }

        public static void CompleteWithTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs)
        {
            // Makes tcs mirror task: its result, fault or cancellation.
            task.ContinueWithTCSTask(tcs, t => t.TransferToTCS(tcs));
        }

        public static void CompleteWithTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs)
        {
            task.ContinueWithTCSTask(tcs, t => t.TransferToTCS(tcs));
        }

        /// <summary>
        /// As ContinueWithTCS, but a fault goes to handler with the task's AggregateException
        /// (whose InnerException is the original, e.g. a WebException still holding its Response).
        /// </summary>
        public static void ContinueWithExceptionHandlerTCS<T>(this Task task, TaskCompletionSource<T> tcs, Action action, Action<TaskCompletionSource<T>, AggregateException> handler)
        {
            task.ContinueWithTCSTask(tcs, t =>
            {
                // The handler gets the AggregateException and must complete tcs itself; a
                // cancellation never reaches it.
                if (t.Status == TaskStatus.Faulted)
                    handler(tcs, t.Exception);
                else if (t.Status == TaskStatus.Canceled)
                    tcs.TrySetCanceled();
                else
                    action();
            });
        }

        public static void ContinueWithExceptionHandlerTCS<T, R>(this Task<R> task, TaskCompletionSource<T> tcs, Action<R> action, Action<TaskCompletionSource<T>, AggregateException> handler)
        {
            ((Task)task).ContinueWithExceptionHandlerTCS(tcs, () => action(task.Result), handler);
        }

        public static void CompleteWithExceptionHandlerTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs, Action<TaskCompletionSource<VoidTaskResult>, AggregateException> handler)
        {
            task.ContinueWithExceptionHandlerTCS(tcs, () => tcs.TrySetResult(), handler);
        }

        public static void CompleteWithExceptionHandlerTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs, Action<TaskCompletionSource<T>, AggregateException> handler)
        {
            task.ContinueWithExceptionHandlerTCS(tcs, result => tcs.TrySetResult(result), handler);
        }

        /// <summary>
        /// Passes a finished task's outcome to tcs; false if tcs was already completed.
        /// </summary>
        public static bool TransferToTCS(this Task task, TaskCompletionSource<VoidTaskResult> tcs)
        {
            return TransferToTCS<VoidTaskResult>(task, tcs);
        }

        public static bool TransferToTCS<T>(this Task<T> task, TaskCompletionSource<T> tcs)
        {
            if (task.Status == TaskStatus.RanToCompletion)
                return tcs.TrySetResult(task.Result);
            // The cast selects the internal overload, which handles fault and cancellation.
            return TransferToTCS<T>((Task)task, tcs);
        }

        /// <summary>
        /// A fault or cancellation of task goes to tcs; success gives default(T).
        /// </summary>
        internal static bool TransferToTCS<T>(Task task, TaskCompletionSource<T> tcs)
        {
            switch (task.Status)
            {
                case TaskStatus.Faulted:
                    return tcs.TrySetTaskException(task.Exception);
                case TaskStatus.Canceled:
                    return tcs.TrySetCanceled();
                default:
                    // A non-generic task has no result, so success sets default(T).
                    return tcs.TrySetResult(default(T));
            }
        }

        static TaskScheduler CurrentContextScheduler()
        {
            // FromCurrentSynchronizationContext needs a current context, so without one the
            // default scheduler is used.
            return SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
        }
    }

    public static class TaskCompletionSourceExtension
    {
        public static void SetResult(this TaskCompletionSource<VoidTaskResult> tcs)
        {
            // SetResult throws if tcs is already done; TrySetResult below returns false instead.
            tcs.SetResult(default(VoidTaskResult));
        }

        public static bool TrySetResult(this TaskCompletionSource<VoidTaskResult> tcs)
        {
            return tcs.TrySetResult(default(VoidTaskResult));
        }

        /// <summary>
        /// An AggregateException gives its (flattened) inner exceptions, and an
        /// OperationCanceledException cancels the task.
        /// </summary>
        public static bool TrySetTaskException<T>(this TaskCompletionSource<T> tcs, Exception exception)
        {
            var aggregateException = exception as AggregateException;
            if (aggregateException != null)
                return tcs.TrySetException(aggregateException.Flatten().InnerExceptions);
            if (exception is OperationCanceledException)
                return tcs.TrySetCanceled();
            return tcs.TrySetException(exception);
        }

        /// <summary>
        /// Runs action(tcs); what it throws goes to tcs.
        /// </summary>
        internal static void Execute<T>(this TaskCompletionSource<T> tcs, Action<TaskCompletionSource<T>> action)
        {
            try
            {
                // Because action runs synchronously, a throw before it completes tcs faults the
                // task; a throw after it has completed tcs leaves the first outcome in place.
                action(tcs);
            }
            catch (Exception e)
            {
                tcs.TrySetTaskException(e);
            }
        }
    }

    /// <summary>
    /// Makes an action run on the SynchronizationContext current when CreateAction is called
    /// (e.g. a login dialog on the UI thread); with no context it runs where it is called.
    /// </summary>
    public static class SynchronizationContextDispatcher
    {
        public static Action<T> CreateAction<T>(Action<T> action)
        {
            // The context is captured now, at creation, not when the returned action is called.
            var context = SynchronizationContext.Current;
            if (context == null)
                return action;
            // Post only queues the call, so the returned action returns before action has run.
            return arg => context.Post(_ => action(arg), null);
        }
    }
}

namespace CloudStorageService.Util
{
    public static class ActionExtension
    {
        public static Action<T> CreateAction<T>(this Action<T> action)
        {
            // Same capture as SynchronizationContextDispatcher.CreateAction, offered as an
            // extension on the delegate.
            return SynchronizationContextDispatcher.CreateAction(action);
        }
    }
}
