/*
 * Shows the ObvoRia login dialog through the native sign-up library and turns its outcome into the
 * task the base Picker waits on. It also creates the ObvoRia cloud service for a given auth
 * handler. DialogLogin gives the dialog a callback that runs the base class's loginAction with the
 * typed account and password, reports that action's outcome back to the dialog as a ZSStatus, and
 * keeps the returned string. Once the dialog call returns, its final status decides whether tcs
 * gets that string, is cancelled, or faults.
 */
using System;
using System.Globalization;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using CloudStorageService;

namespace CloudStoragePicker.ObvoRia
{
    /// <summary>
    /// Passes a fixed PickerType plus resource strings and the icon to the base constructor, with
    /// false as the last base argument.
    /// </summary>
    internal sealed class ObvoRiaPicker : Picker
    {
        public ObvoRiaPicker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps, RegistryKey regKey, RegistryKey globalKey)
            : base(callback, id, name, maxIdLength, maxNameLength, comboPicker, caps, PickerType.OBVORIA,
                  Resources.OBVORIA_SHORT_DESC, Resources.OBVORIA_LONG_DESC, Resources.ObvoRia, regKey, globalKey, false)
        { }

        protected override void DialogLogin(TaskCompletionSource<string> tcs, Func<string[], CancellationToken, Task<string>> loginAction)
        {
            string loginResult = null;
            // ObvoRiaLogin blocks until the dialog closes, so loginResult is set by the callback
            // before status is read below.
            ZSStatus status = ObvoRiaSignUp.ObvoRiaLogin(_owner, _hostAppId, CultureInfo.CurrentUICulture.Name, null,
                1, false, (string account, string password, bool accept_unconfirmed, IntPtr context, ObvoRiaSignUp.NativeMethods.ObvoRiaLoginResultCallback resultCallback, IntPtr caller) =>
                {
                    // Account and password go in as a two-element array in that order.
                    // accept_unconfirmed and context are ignored, and the default token means this
                    // login cannot be cancelled from here.
                    loginAction(new string[] { account, password }, default(CancellationToken)).ContinueWithTCSTaskInContext(tcs, (task) =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                // Stored before ZS_SUCCESS is signalled so the success branch
                                // after the dialog returns can hand it to tcs.
                                loginResult = task.Result;
                                resultCallback(ZSStatus.ZS_SUCCESS, null, caller);
                                break;

                            case TaskStatus.Faulted:
                                Exception ex = task.Exception.InnerException;
                                // Network and server-side failures are reported as
                                // ZS_CONNECT_FAIL, separate from ZS_FAIL. Every result passes a
                                // null zssid and returns the caller value unchanged.
                                if (ex is CloudNoNetworkConnnectionException || ex is CloudInternalServerErrorException || ex is CloudConnectFailureException || ex is CloudServiceUnavailableException)
                                    resultCallback(ZSStatus.ZS_CONNECT_FAIL, null, caller);
                                else if (ex is CloudStorageService.ObvoRia.ObvoRiaUnconfirmedException)
                                    resultCallback(ZSStatus.ZS_UNCONFIRMED, null, caller);
                                else
                                    resultCallback(ZSStatus.ZS_FAIL, null, caller);
                                break;

                            case TaskStatus.Canceled:
                                resultCallback(ZSStatus.ZS_CANCEL, null, caller);
                                break;
                        }
                    });
                }, IntPtr.Zero);

            // The dialog's final status, not the task outcome, settles tcs. The TrySet calls do
            // not throw if tcs is already complete.
            switch (status)
            {
                case ZSStatus.ZS_SUCCESS:
                    tcs.TrySetResult(loginResult);
                    break;

                // Closing the dialog, skipping, or stopping on an unconfirmed account all end as
                // cancellation, not as an error.
                case ZSStatus.ZS_NONE:
                case ZSStatus.ZS_CANCEL:
                case ZSStatus.ZS_SKIP:
                case ZSStatus.ZS_UNCONFIRMED:
                    tcs.TrySetCanceled();
                    break;

                // Any other status, ZS_FAIL and ZS_CONNECT_FAIL included, faults tcs with one
                // UnauthorizedAccessException, so the original exception type is not passed on.
                default:
                    tcs.TrySetTaskException(new UnauthorizedAccessException("Login ObvoRia fail!"));
                    break;
            }
        }

        /// <summary>
        /// The handler is passed unchanged to the service-side factory.
        /// </summary>
        protected override ICloudService CreateService(IAuthHandler handler)
        {
            return CloudStorageService.ObvoRia.ServiceFactory.Create(handler);
        }
    }
}
