/*
 * Adapts FtpWebRequest's blocking and Begin/End calls to cancellable tasks. GetRequestStreamAsync
 * and GetResponseAsync hook req.Abort to the token and rethrow the first inner error. They mark
 * the result canceled when the token fires, and they release the token registration once done. The
 * higher helpers build on them to read the reply as text, discard it, or hand its stream to a
 * caller callback. SetStreamBody does the same for an upload's request stream. Streams and
 * responses are disposed after the callback's task ends, or at once if starting the callback
 * throws.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.FTP
{
    static class FtpWebRequestExtension
    {
        #region Parameters for transfer
        /// <summary>
        /// Bodies of this many bytes or fewer are sent without ContentLength.
        /// </summary>
        const long WriteBufferMaxSize = 65536; // 64KB
        #endregion

        #region Public functions

        /// <summary>
        /// Try to set ContentLength by PropertySet
        /// </summary>
        public static bool SetContentLength(this FtpWebRequest req, long value)
        {
            // The property is set by reflection, and any exception, including a missing property,
            // yields false instead of propagating.
            try
            {
                var prop = typeof(FtpWebRequest).GetProperty("ContentLength");
                prop.SetValue(req, value, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region Task utilities

        /// <summary>
        /// FtpWebRequest.GetRequestStreamAsync()
        /// </summary>
        public static Task<Stream> GetRequestStreamAsync(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            // If the token is already canceled the outer StartNew never runs and the task is
            // canceled; Unwrap turns the returned inner task into the result.
            return Task.Factory.StartNew(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Abort FtpWebRequest if cancellation is raised.
                    var cancellationRegistration = cancellationToken.Register(req.Abort);

                    // If the token fires, Abort makes the Begin/End call fail, and the
                    // continuation's own cancellation check then reports that as canceled rather
                    // than faulted. Rethrowing InnerException keeps the original error one level
                    // deep instead of nested.
                    var task = Task<Stream>.Factory.FromAsync(req.BeginGetRequestStream, req.EndGetRequestStream, null)
                        .ContinueWith(task1 =>
                        {
                            // Check if operation is cancelled externally
                            cancellationToken.ThrowIfCancellationRequested();

                            if (task1.Status == TaskStatus.Faulted)
                                throw task1.Exception.InnerException;

                            return task1.Result;
                        }, cancellationToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    // Disposed on any outcome, using CancellationToken.None, so a later
                    // cancellation cannot abort a finished request.
                    task.ContinueWith(_ => cancellationRegistration.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    return task;
                }, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// FtpWebRequest.GetResponseAsync()
        /// </summary>
        public static Task<WebResponse> GetResponseAsync(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same cancellation and error pattern as GetRequestStreamAsync, but around the
            // blocking GetResponse call.
            return Task.Factory.StartNew(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Abort FtpWebRequest if cancellation is raised.
                    var cancellationRegistration = cancellationToken.Register(req.Abort);

                    // Execute GetResponse() in different thread.
                    var task = Task<WebResponse>.Factory.StartNewTCS(tcs =>
                        {
                            tcs.TrySetResult(req.GetResponse());
                        })
                        .ContinueWith(task1 =>
                        {
                            // Check if operation is cancelled externally
                            cancellationToken.ThrowIfCancellationRequested();

                            if (task1.Status == TaskStatus.Faulted)
                                throw task1.Exception.InnerException;

                            return task1.Result;
                        }, cancellationToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    task.ContinueWith(_ => cancellationRegistration.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    return task;
                }, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// (FtpWebRequest => have response string)
        /// </summary>
        public static Task<string> GetStringResponse(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Reads the whole reply body as text, using StreamReader's default UTF-8 decoding.
            return Task<string>.Factory.StartNewTCS(tcs =>
                    {
                        GetResponseAsync(req, cancellationToken)
                            .ContinueWithTCS(tcs, resp =>
                            {
                                using (var respStream = resp.GetResponseStream())
                                using (var reader = new StreamReader(respStream))
                                {
                                    tcs.TrySetResult(reader.ReadToEnd());
                                }
                            });
                    });
        }

        /// <summary>
        /// (FtpWebRequest => no response)
        /// </summary>
        public static Task GetVoidResponse(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Still waits for the server reply, so FTP errors fault the task before the reply is
            // disposed.
            return Task.Factory.StartNewTCS(tcs => // <= VoidTaskResult
            {
                GetResponseAsync(req, cancellationToken)
                    .ContinueWithTCS(tcs, resp =>
                    {
                        // Discard response
                        using (resp) { tcs.TrySetResult(); }
                    });
            });
        }

        /// <summary>
        /// (FtpWebRequest => callback(file length, response stream => Task))
        /// </summary>
        public static Task GetStreamResponse(this FtpWebRequest req,
            Func<long, Stream, Task> streamAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The callback receives the reply's ContentLength and stream. Once the callback has
            // started and returned a task, both local holders are set to null and the continuation
            // becomes the only place that disposes them. If the callback throws synchronously, the
            // finally blocks dispose them instead. TransferToTCS hands the callback task's outcome
            // to the result.
            return Task.Factory.StartNewTCS(tcs => // <= VoidTaskResult
            {
                GetResponseAsync(req, cancellationToken)
                    .ContinueWithTCS(tcs, resp =>
                    {
                        WebResponse respToDispose = resp;
                        try
                        {
                            var respStream = resp.GetResponseStream();
                            Stream streamToDispose = respStream;
                            try
                            {
                                streamAction(resp.ContentLength, respStream)
                                    .ContinueWithTCSTask(tcs, task =>
                                    {
                                        respStream.Dispose();
                                        ((IDisposable)resp).Dispose();
                                        task.TransferToTCS(tcs);
                                    });
                                streamToDispose = null;
                                respToDispose = null;
                            }
                            finally
                            {
                                if (streamToDispose != null)
                                    streamToDispose.Dispose();
                            }
                        }
                        finally
                        {
                            if (respToDispose != null)
                                ((IDisposable)respToDispose).Dispose();
                        }
                    });
            });
        }

        #endregion

        #region Request body
        /// <summary>
        /// CloudFile.Upload => Set request body length
        /// </summary>
        public static void SetBodyLength(this FtpWebRequest req, long length)
        {
            // If body is smaller than 64KB, we'll not set ContentLength.
            if (length > WriteBufferMaxSize)
                req.SetContentLength(length);
        }

        /// <summary>
        /// CloudFile.Upload => Task for upload
        /// </summary>
        public static Task SetStreamBody(this FtpWebRequest req,
            long length, Func<long, Stream, Task> requestStreamAction, CancellationToken cancellationToken)
        {
            // ContentLength is set here, before the request stream is obtained. For example,
            // 100000 bytes exceed 65536, so ContentLength is set to 100000, while 1000 bytes leave
            // it unset. A failed reflection set is ignored.
            req.SetBodyLength(length);

            return Task.Factory.StartNewTCS(tcs => // <= VoidTaskResult
            {
                GetRequestStreamAsync(req, cancellationToken)
                    .ContinueWithTCS(tcs, reqStream =>
                    {
                        // Same ownership handoff as GetStreamResponse: the request stream is
                        // closed after the callback's task ends, ending the upload data, and that
                        // task's outcome then goes to the result.
                        Stream streamToDispose = reqStream;
                        try
                        {
                            requestStreamAction(length, reqStream)
                                .ContinueWithTCSTask(tcs, task =>
                                {
                                    reqStream.SafeDispose(); // to the end of file
                                    task.TransferToTCS(tcs);
                                });
                            streamToDispose = null;
                        }
                        finally
                        {
                            if (streamToDispose != null)
                                streamToDispose.Dispose();
                        }
                    });
            });
        }

        #endregion
        #endregion
    }
}
