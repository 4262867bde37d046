/*
 * Implements the cloud service for MediaFire, handling login, token upkeep and account-derived
 * values. Login first tries the stored refresh token and falls back to an interactive dialog if
 * none exists or the refresh fails. Each successful login stores an access token and a tick-count
 * window during which it counts as valid. Every API call goes through AccessTokenTask, which
 * reuses the token inside that window and otherwise fetches a new one from the refresh token
 * before running the request. Account info is mapped onto the account, quota and maximum upload
 * size results.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Runtime.Serialization.Json;
using CloudStoragePicker;
using System.Threading;

namespace CloudStorageService.MediaFire
{
    class MediaFireService : ICloudService
    {
        /// <summary>
        /// 360000 ms is six minutes, counted from each access token fetch.
        /// </summary>
        private const int TOKEN_VALID_MILLISECONDS = 360000;

        private readonly IAuthHandler _authHandler;
        private readonly MediaFireConfig _config;

        /// <summary>
        /// Shared by every request. It is set by Login, CompleteLogin and AccessTokenTask, and
        /// cleared by Logout.
        /// </summary>
        private string _accessToken;
        /// <summary>
        /// Raw Environment.TickCount values. The end may wrap past int.MaxValue, so these are only
        /// compared through subtraction.
        /// </summary>
        private int _tokenValidStart;
        private int _tokenValidEnd;

        public static MediaFireConfig CreateConfig(string applicationId, string APIKey)
        {
            return new MediaFireConfig(applicationId, APIKey);
        }

        public MediaFireService(IAuthHandler authHandler, MediaFireConfig config)
        {
            _authHandler = authHandler;
            _config = config;

            _accessToken = null;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.None; }
        }

        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
             {
                 // ShowAuth runs through this wrapper rather than directly, both when no refresh
                 // token is stored and when refreshing fails.
                 var showAuthAction = SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(ShowAuth);

                 var refreshToken = _authHandler.RefreshToken;
                 if (refreshToken != null)
                 {
                     // The refresh token holds three "|"-separated fields, email, password and
                     // signature, as written by CompleteLogin and passed here in GetAccessToken's
                     // order.
                     var refreshTokenArgs = TokenFields.Split(refreshToken, 3);
                     MediaFireAPI.GetAccessToken(refreshTokenArgs[0], refreshTokenArgs[1], _config.applicationId, refreshTokenArgs[2])
                         .ContinueWithTCSTask(tcs, task =>
                         {
                             switch (task.Status)
                             {
                                 case TaskStatus.RanToCompletion:
                                     {
                                         var accessToken = task.Result;
                                         _authHandler.RefreshToken = refreshToken;
                                         _accessToken = accessToken;
                                         _tokenValidStart = Environment.TickCount;
                                         _tokenValidEnd = _tokenValidStart + TOKEN_VALID_MILLISECONDS;

                                         tcs.TrySetResult();
                                         break;
                                     }
                                 // A failed refresh is not reported to the caller; the login
                                 // dialog is shown instead.
                                 case TaskStatus.Faulted:
                                     {
                                         var exception = task.Exception;
                                         showAuthAction(tcs);
                                         break;
                                     }
                                 case TaskStatus.Canceled:
                                     {
                                         tcs.TrySetCanceled();
                                         break;
                                     }
                             }
                         });
                 }
                 else
                 {
                     showAuthAction(tcs);
                 }
             });
        }

        public Task Logout()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // With the refresh token cleared, later requests fail in AccessTokenTask with
                // UnauthorizedAccessException instead of silently logging in again.
                _authHandler.RefreshToken = null;
                _accessToken = null;
                _tokenValidStart = 0;
                _tokenValidEnd = 0;
                tcs.TrySetResult();
            });
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS<CloudAccountInfo>(tcs =>
            {
                MediaFireAPI.GetAccountInfo(this).ContinueWithTCS(tcs, accountInfo =>
                    tcs.TrySetResult(new CloudAccountInfo
                    {
                        userName = accountInfo.displayName,
                        email = accountInfo.email,
                        countryId = accountInfo.location ?? string.Empty,
                        groupName = string.Empty,
                        userId = string.Empty,
                        accountType = (accountInfo.premium == "Yes") ? CloudStoragePicker.MediaFire.Resources.MEDIAFIRE_PRO_ACCOUNT : CloudStoragePicker.MediaFire.Resources.MEDIAFIRE_FREE_ACCOUNT
                    }));
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder folder = null;
            switch (key)
            {
                // Both supported keys map to the same root folder id "myfiles".
                case KnownFolderKey.MyFolder:
                case KnownFolderKey.TempFolder:
                    folder = new MediaFireFolder("myfiles", null, this);
                    break;
                default:
                    // Thrown synchronously by this call rather than through the returned task.
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.CompletedTask(folder);
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new MediaFireFile(fileId, null, this, filename);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new MediaFireFolder(folderId, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS<CloudQuota>(tcs =>
                MediaFireAPI.GetAccountInfo(this).ContinueWithTCS(tcs, accountInfo =>
                {
                    // Clamped so that usage above the limit reports zero available: a limit of 10
                    // with 12 used gives 0, not -2.
                    long remain = accountInfo.storageLimit - accountInfo.usedStorageSize;
                    tcs.TrySetResult(new CloudQuota { available = remain > 0 ? remain : 0, total = accountInfo.storageLimit });
                }));
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.Download | CloudCapability.Upload;
        }

        public Task<long> GetMaxUploadSize()
        {
            return Task<long>.Factory.StartNewTCS<long>(tcs =>
                        MediaFireAPI.GetAccountInfo(this).ContinueWithTCS(tcs, accountInfo =>
                        {
                            tcs.TrySetResult(accountInfo.maxUploadSize);
                        }));
        }

        internal Task<T> HttpExecute<T>(string prefixUrlString, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            // The request is built only inside AccessTokenTask, so it carries the token as
            // refreshed at that moment.
            return AccessTokenTask<T>(tcs => action(tcs, MediaFireAPI.CreateHttp(prefixUrlString, _accessToken)));
        }

        public Task<T> ExternalDownloaderExecute<T>(string downloadUrlString, Action<TaskCompletionSource<T>, IExternalDownloader> action)
        {
            // The downloader gets no access token. AccessTokenTask only makes sure a valid token
            // exists before it is created.
            return AccessTokenTask<T>(tcs => action(tcs, MediaFireAPI.CreateExternalDownloader(downloadUrlString)));
        }

        public Task<T> ExternalUploaderExecute<T>(string prefixUrlString, Action<TaskCompletionSource<T>, IExternalUploader> action)
        {
            return AccessTokenTask<T>(tcs => action(tcs, MediaFireAPI.CreateExternalUploader(prefixUrlString, _accessToken)));
        }

        /// <summary>
        /// Runs the action only after making sure a token is valid, refreshing it from the stored
        /// refresh token when needed. Unlike Login, this path never opens the dialog.
        /// </summary>
        private Task<T> AccessTokenTask<T>(Action<TaskCompletionSource<T>> action)
        {
            return Task<T>.Factory.StartNewTCS<T>(tcs =>
            {
                if (_accessToken != null)
                {
                    // Differences are checked instead of comparing raw values, so wraparound still
                    // works. For example, start = int.MaxValue - 1000 gives end = int.MinValue +
                    // 358999. At tick int.MaxValue, now - start = 1000 >= 0 and now - end =
                    // -359000 < 0, so the token still counts as valid.
                    var tickCount = Environment.TickCount; //for overflow
                    if (tickCount - _tokenValidStart >= 0 && tickCount - _tokenValidEnd < 0)
                    {
                        AccessTokenExecute(tcs, action);
                        return;
                    }
                }

                var login = _authHandler.RefreshToken;
                if (login == null)
                {
                    // With no refresh token stored, nothing can be refreshed, and the caller must
                    // log in first.
                    tcs.TrySetException(new UnauthorizedAccessException());
                    return;
                }

                var loginData = TokenFields.Split(login, 3);
                MediaFireAPI.GetAccessToken(loginData[0], loginData[1], _config.applicationId, loginData[2])
                    .ContinueWithTCS(tcs, accessToken =>
                    {
                        // A fresh token restarts the six-minute window before the pending action
                        // runs.
                        _accessToken = accessToken;
                        _tokenValidStart = Environment.TickCount;
                        _tokenValidEnd = _tokenValidStart + TOKEN_VALID_MILLISECONDS;
                        AccessTokenExecute(tcs, action);
                    });
            });
        }

        private void AccessTokenExecute<T>(TaskCompletionSource<T> tcs, Action<TaskCompletionSource<T>> action)
        {
            // The action completes its own completion source, tcs1. Once that inner task finishes,
            // its outcome is copied to the caller's tcs.
            Task<T>.Factory.StartNewTCS<T>(tcs1 =>
            {
                action(tcs1);
            })
            .ContinueWithTCSTask(tcs, task =>
            {
                task.TransferToTCS(tcs);
            });
        }

        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            // The dialog receives LoginWithEmailAndPassword as its callback. Whatever string it
            // returns is passed to CompleteLogin.
            _authHandler.DialogAuthenticate(LoginWithEmailAndPassword)
                .ContinueWithTCS(tcs, authData => CompleteLogin(tcs, authData));
        }

        private Task<string> LoginWithEmailAndPassword(string[] loginData, CancellationToken cancellationToken)
        {
            return Task<string>.Factory.StartNewTCS<string>(tcs =>
            {
                // Expects exactly two fields, email then password.
                if (loginData == null || loginData.Length != 2)
                {
                    throw new ArgumentException();
                }

                var email = loginData[0];
                var password = loginData[1];

                var signature = CalculateSignature(email, password);
                MediaFireAPI.GetAccessToken(email, password, _config.applicationId, signature)
                    .ContinueWithTCS(tcs, accessToken =>
                    {
                        // Produces the four-field "email|password|signature|accessToken" string
                        // that CompleteLogin splits again.
                        tcs.SetResult(string.Join("|", new string[] { email, password, signature, accessToken }));
                    });
            });
        }

        private void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string authToken)
        {
            // Field 3 is the access token. Fields 0–2 are joined back into the three-field refresh
            // token that Login and AccessTokenTask split later.
            var login = TokenFields.Split(authToken, 4);
            _accessToken = login[3];
            _tokenValidStart = Environment.TickCount;
            _tokenValidEnd = _tokenValidStart + TOKEN_VALID_MILLISECONDS;
            _authHandler.RefreshToken = string.Join("|", new string[] { login[0], login[1], login[2] });
            tcs.TrySetResult();
        }

        private string CalculateSignature(string email, string password)
        {
            // The signature depends on the order email, password, application id, API key.
            // Changing the order changes the hash.
            var orig = email + password + _config.applicationId + _config.APIKey;

            var hash = ExternalManager.ExternalCryptographic.SHA1(Encoding.UTF8.GetBytes(orig));
            var builder = new StringBuilder();
            foreach (byte hashPart in hash)
            {
                // "X2" writes each byte as two uppercase hex digits, so the result has twice as
                // many characters as the hash has bytes.
                builder.Append(hashPart.ToString("X2"));
            }

            return builder.ToString();
        }
    }
}
