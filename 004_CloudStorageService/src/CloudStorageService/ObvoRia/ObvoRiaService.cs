/*
 * Signs in to the ObvoRia storage API, keeps the resulting access token and profile, and serves
 * ICloudService requests with them. Login first tries the refresh token held by the auth handler
 * through CheckInLoginStatus; if that token is missing, rejected or the check faults, it falls
 * back to a dialog whose credentials pass through LoginWithAccount and CompleteLogin. Each
 * successful sign-in caches the email, upload limit, access token and a TickCount validity window
 * in fields, and also serializes them into the handler's IShareData so other holders of that data
 * can reuse the token. API calls made through HttpExecute, UserInfoHttpExecute and
 * GetMaxUploadSize go through AccessTokenTask, which reloads that data, checks the window,
 * refreshes under an exclusive lock when needed, and only then hands the token and API key to the
 * caller's action.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ObvoRia
{
    /// <summary>
    /// The private fields are a local copy of the shared login data and are overwritten by
    /// ReadShareData whenever a token is checked.
    /// </summary>
    class ObvoRiaService : ICloudService
    {
        private readonly IAuthHandler _authHandler;
        private readonly ObvoRiaConfig _obvoRiaConfig;

        /// <summary>
        /// Environment.TickCount milliseconds marking when the cached token was obtained and when
        /// it stops being used; CheckAccessToken compares them by subtraction.
        /// </summary>
        private int _tokenValidStart;
        private int _tokenValidEnd;
        private string _accessToken;
        private string _emailAddress;
        /// <summary>
        /// Upload limit as sent by the server; GetMaxUploadSize multiplies it by 1024 * 1024, and 0
        /// means not yet known.
        /// </summary>
        private long _maxUploadFileSize;

        public static ObvoRiaConfig CreateConfig(string ysiApiKey)
        {
            return new ObvoRiaConfig(ysiApiKey);
        }

        public ObvoRiaService(IAuthHandler authHandler, ObvoRiaConfig obvoRiaConfig)
        {
            _authHandler = authHandler;
            _obvoRiaConfig = obvoRiaConfig;
            // Starting at 0 makes the first GetMaxUploadSize call go through AccessTokenTask to
            // load the limit.
            _maxUploadFileSize = 0;
        }

        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Built before the share data is acquired; the failure paths below call it to show
                // the login dialog instead of failing the task.
                Action<TaskCompletionSource<VoidTaskResult>> showAuthAction = SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(ShowAuth);

                _authHandler.AcquireShareDataTCS(true, tcs, shareData =>
                {
                    var refreshToken = _authHandler.RefreshToken;
                    // With no stored refresh token the dialog is the only way to log in.
                    if (refreshToken != null)
                    {
                        ObvoRiaAPI.CheckInLoginStatus(refreshToken).ContinueWithTCSTask(tcs, task =>
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    var userInfo = task.Result;

                                    // ObvoRia 쿠키 정보 만료 된 상태
                                    if (userInfo.Error != null)
                                    {
                                        // An error reply is treated like a missing token: the data
                                        // is released first, then the dialog takes over the same
                                        // tcs.
                                        shareData.SafeDispose();
                                        showAuthAction(tcs);
                                        break;
                                    }

                                    _emailAddress = userInfo.Profile.addr;
                                    _maxUploadFileSize = userInfo.AcctMaxFileSize;
                                    _authHandler.RefreshToken = userInfo.Success;
                                    _accessToken = userInfo.authtoken;
                                    _tokenValidStart = Environment.TickCount;
                                    // The window is 3,300,000 ms (55 minutes); e.g. a start of
                                    // 10,000 gives an end of 3,310,000. In the default unchecked
                                    // context the int addition wraps, which CheckAccessToken
                                    // tolerates by comparing differences.
                                    _tokenValidEnd = _tokenValidStart + (3600 - 5 * 60) * 1000;
                                    WriteShareData(shareData, _emailAddress, _maxUploadFileSize, _accessToken, _tokenValidStart, _tokenValidEnd);

                                    // Each branch disposes shareData before completing tcs or
                                    // handing it to the dialog, so the data is not held while the
                                    // dialog is open.
                                    shareData.SafeDispose();
                                    tcs.TrySetResult();
                                    break;

                                case TaskStatus.Faulted:
                                    var exception = task.Exception;

                                    // A faulted check, like an error reply, falls back to the
                                    // dialog rather than faulting Login.
                                    shareData.SafeDispose();
                                    showAuthAction(tcs);
                                    break;

                                case TaskStatus.Canceled:
                                    shareData.SafeDispose();
                                    // Cancellation is passed through without showing the dialog.
                                    tcs.TrySetCanceled();
                                    break;
                            }
                        });
                    }
                    else
                    {
                        shareData.SafeDispose();
                        showAuthAction(tcs);
                    }
                });
            });
        }

        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            // LoginWithAccount is the dialog's credential check; the string it resolves with is
            // parsed by CompleteLogin.
            _authHandler.DialogAuthenticate(LoginWithAccount).ContinueWithTCS(tcs, authData =>
            {
                CompleteLogin(tcs, authData);
            });
        }

        private Task<string> LoginWithAccount(string[] loginData, CancellationToken cancellationToken)
        {
            // Exactly a username and a password are expected; any other shape throws
            // synchronously, before a task exists.
            if (loginData == null || loginData.Length != 2)
                throw new ArgumentException();

            var username = loginData[0];
            var password = loginData[1];

            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                ObvoRiaAPI.GetRefreshToken(username, password).ContinueWithTCS(tcs, userinfo =>
                {
                    // 회원 가입 승인 실패 (id/pwd가 잘못된 경우 등 포함)
                    if (userinfo.Error != null)
                    {
                        // An "unconfirmed" status maps to ObvoRiaUnconfirmedException, which is
                        // still an UnauthorizedAccessException, so handlers for the latter also
                        // catch it.
                        if (userinfo.status == "unconfirmed")
                            tcs.TrySetException(new ObvoRiaUnconfirmedException());
                        else
                            tcs.TrySetException(new UnauthorizedAccessException());
                        return;
                    }

                    // The order token|email|refresh token|limit must match the indexes in
                    // CompleteLogin; e.g. "t|e|r|100" yields a limit of 100 there.
                    tcs.TrySetResult(userinfo.authtoken + "|" + userinfo.Profile.addr + "|" + userinfo.Success + "|" + userinfo.AcctMaxFileSize);
                });
            });
        }

        private void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string userInfo)
        {
            _authHandler.AcquireShareDataTCS(true, tcs, shareData =>
            {
                // Indexes follow the order written in LoginWithAccount; Convert.ToInt64 throws if
                // the fourth part is not a number.
                var tmp = userInfo.Split('|');
                _accessToken = tmp[0];
                _emailAddress = tmp[1];
                _authHandler.RefreshToken = tmp[2];
                _maxUploadFileSize = Convert.ToInt64(tmp[3]);
                _tokenValidStart = Environment.TickCount;
                // Same 55-minute window as in Login.
                _tokenValidEnd = _tokenValidStart + (3600 - 5 * 60) * 1000;

                WriteShareData(shareData, _emailAddress, _maxUploadFileSize, _accessToken, _tokenValidStart, _tokenValidEnd);

                shareData.SafeDispose();
                tcs.TrySetResult();
            });
        }

        /// <summary>
        /// Runs action with a valid access token and the ysiApiKey. It takes the share data with
        /// false as the first argument and, on a cache hit, runs at once; otherwise it locks
        /// exclusively, rechecks, and refreshes through CheckInLoginStatus, writing the new token
        /// back before releasing the lock. The action's outcome becomes this task's outcome.
        /// </summary>
        private Task<T> AccessTokenTask<T>(Action<TaskCompletionSource<T>, string, string> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                _authHandler.AcquireShareDataTCS(false, tcs, shareData =>
                {
                    // Fast path: the shared token is still inside its window.
                    if (CheckAccessToken(shareData))
                        AccessTokenExecute(shareData, tcs, action);
                    else
                        shareData.SafeLockExclusive().ContinueWithShareDataTCS(shareData, tcs, directUpgrade =>
                        {
                            // 캐쉬된 ShareData의 accesstoken은 만료됬지만, ShareData update 도중에, 외부에서 update된 ShareData accesstoken이 유효할 수 있다.
                            if (!directUpgrade && CheckAccessToken(shareData))
                            {
                                // The lock was not taken as a direct upgrade and the recheck finds
                                // a valid token, so it is released without any refresh call.
                                shareData.SafeUnlockExclusive();
                                AccessTokenExecute(shareData, tcs, action);
                            }
                            else
                            {
                                // Without a stored refresh token the task fails with
                                // UnauthorizedAccessException; unlike Login, no dialog is shown.
                                var refreshToken = _authHandler.RefreshToken;

                                // 로그인 정보 없음
                                if (refreshToken == null)
                                {
                                    shareData.SafeDispose();
                                    tcs.TrySetException(new UnauthorizedAccessException());
                                }
                                else
                                    ObvoRiaAPI.CheckInLoginStatus(refreshToken).ContinueWithShareDataTCS(shareData, tcs, userInfo =>
                                    {
                                        // refresh 쿠키 정보 문제 (만료, 잘못된 형태)
                                        if (userInfo.Error != null)
                                        {
                                            // A rejected refresh also fails the task instead of
                                            // prompting.
                                            shareData.SafeDispose();
                                            tcs.TrySetException(new UnauthorizedAccessException());
                                            return;
                                        }

                                        _emailAddress = userInfo.Profile.addr;
                                        _maxUploadFileSize = userInfo.AcctMaxFileSize;
                                        _authHandler.RefreshToken = userInfo.Success;
                                        _accessToken = userInfo.authtoken;
                                        _tokenValidStart = Environment.TickCount;
                                        _tokenValidEnd = _tokenValidStart + (3600 - 5 * 60) * 1000;

                                        // Written while the exclusive lock is held so that other
                                        // holders read the complete new token; the lock is
                                        // released only afterwards.
                                        WriteShareData(shareData, _emailAddress, _maxUploadFileSize, _accessToken, _tokenValidStart, _tokenValidEnd);

                                        shareData.SafeUnlockExclusive();
                                        AccessTokenExecute(shareData, tcs, action);
                                    });
                            }
                        });
                });
            });
        }

        /// <summary>
        /// Loads the shared copy into the fields first, so a token refreshed elsewhere is seen.
        /// Comparing differences instead of raw values keeps the test right when TickCount wraps;
        /// e.g. start 1,000, end 3,301,000 and now 2,000,000 give 1,999,000 &gt;= 0 and -1,301,000
        /// &lt; 0, so the token counts as valid.
        /// </summary>
        private bool CheckAccessToken(IShareData shareData)
        {
            ReadShareData(shareData, ref _emailAddress, ref _maxUploadFileSize, ref _accessToken, ref _tokenValidStart, ref _tokenValidEnd);

            var accessToken = _accessToken;
            if (accessToken != null)
            {
                var currentTicks = Environment.TickCount;
                if ((currentTicks - _tokenValidStart) >= 0 && (currentTicks - _tokenValidEnd) < 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs action in its own TCS task and keeps shareData until that task ends, then disposes
        /// it and passes the task's outcome to tcs through TransferToTCS.
        /// </summary>
        private void AccessTokenExecute<T>(IShareData shareData, TaskCompletionSource<T> tcs, Action<TaskCompletionSource<T>, string, string> action)
        {
            Task<T>.Factory.StartNewTCS(tcs1 =>
            {
                // The _accessToken read here is the one just validated or refreshed.
                action(tcs1, _accessToken, _obvoRiaConfig.ysiApiKey);
            }).ContinueWithTCSTask(tcs, task =>
            {
                shareData.SafeDispose();
                task.TransferToTCS(tcs);
            });
        }

        internal Task<T> HttpExecute<T>(string uri, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            return HttpExecute(new Uri(uri), action);
        }

        internal Task<T> HttpExecute<T>(Uri uri, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            // The HttpWebRequest is created only inside AccessTokenTask, so it carries a token
            // that passed the check.
            return AccessTokenTask<T>((tcs, accessToken, ysiApiKey) =>
            {
                action(tcs, ObvoRiaAPI.CreateHttp(uri, accessToken, ysiApiKey));
            });
        }

        internal Task<T> UserInfoHttpExecute<T>(string uri, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            return AccessTokenTask<T>((tcs, accessToken, ysiApiKey) =>
            {
                // The email address is appended directly to uri, so uri must end where the address
                // belongs; _emailAddress was loaded by CheckAccessToken just before.
                action(tcs, ObvoRiaAPI.CreateHttp(new Uri(uri + _emailAddress), accessToken, ysiApiKey));
            });
        }

        /// <summary>
        /// Because the access token is cleared to null, WriteShareData stores an empty array, which
        /// ReadShareData treats as no token.
        /// </summary>
        public Task Logout()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                _authHandler.AcquireShareDataTCS(true, tcs, shareData =>
                {
                    _emailAddress = null;
                    _maxUploadFileSize = 0;
                    _authHandler.RefreshToken = null;
                    _accessToken = null;
                    _tokenValidStart = 0;
                    _tokenValidEnd = 0;

                    WriteShareData(shareData, _emailAddress, _maxUploadFileSize, _accessToken, _tokenValidStart, _tokenValidEnd);

                    shareData.SafeDispose();
                    tcs.TrySetResult();
                });
            });
        }

        /// <summary>
        /// Record layout: string email, Int64 limit, string token, Int32 start, Int32 end, matching
        /// WriteShareData. With null shareData or null Data, every ref stays unchanged.
        /// </summary>
        private static void ReadShareData(IShareData shareData, ref string emailAddress, ref long maxUploadFileSize, ref string accessToken, ref int tokenValidStart, ref int tokenValidEnd)
        {
            if (shareData == null)
                return;

            var data = shareData.Data;
            if (data == null)
                return;

            if (data.Length > 0)
                try
                {
                    using (var memoryStream = new MemoryStream(data))
                        using (var reader = new BinaryReader(memoryStream))
                        {
                            emailAddress = reader.ReadString();
                            maxUploadFileSize = reader.ReadInt64();
                            accessToken = reader.ReadString();
                            tokenValidStart = reader.ReadInt32();
                            tokenValidEnd = reader.ReadInt32();
                            // Success only if the stream is consumed exactly; trailing bytes, a
                            // short record or a read exception fall through and clear the token,
                            // while email and limit keep whatever was read before the failure.
                            if (memoryStream.Position == memoryStream.Length)
                                return;
                        }
                }
                catch
                {
                }

            // Empty data also lands here, forcing a refresh on the next check.
            accessToken = null;
            tokenValidStart = 0;
            tokenValidEnd = 0;
        }

        private static void WriteShareData(IShareData shareData, string emailAddress, long maxUploadFileSize, string accessToken, int tokenValidStart, int tokenValidEnd)
        {
            if (shareData == null)
                return;

            // A null token yields an empty array; BinaryWriter.Write throws on a null email
            // string, which is caught and ends the same way.
            if (accessToken != null)
                try
                {
                    using (var memoryStream = new MemoryStream())
                        using (var writer = new BinaryWriter(memoryStream))
                        {
                            writer.Write(emailAddress);
                            writer.Write(maxUploadFileSize);

                            writer.Write(accessToken);
                            writer.Write(tokenValidStart);
                            writer.Write(tokenValidEnd);

                            shareData.Data = memoryStream.ToArray();
                            return;
                        }
                }
                catch
                {
                }

            shareData.Data = new byte[0];
        }


        #region ICloudService
        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.None; }
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder folder;

            switch (key)
            {
                case KnownFolderKey.MyComputer:
                case KnownFolderKey.Desktop:
                    // Both keys map to the same root folder with id "0" and a null parent, while
                    // SupportedFolders reports None.
                    folder = new ObvoRiaFolder("0", "ObvoRia", null, this);
                    break;
                default:
                    // Unsupported keys throw directly instead of returning a faulted task.
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.CompletedTask(folder);
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // Builds a handle from the id and optional name without sending a request.
            return new ObvoRiaFile(fileId, filename, null, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new ObvoRiaFolder(folderId, foldername, null, this);
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                ObvoRiaAPI.GetUserInfo(this).ContinueWithTCS(tcs, user =>
                {
                    // userName is firstname and lastname joined by a single space.
                    tcs.TrySetResult(new CloudAccountInfo
                    {
                        userName = user.firstname + " " + user.lastname,
                        email = user.email
                    });
                });
            });
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
            {
                ObvoRiaAPI.GetUserInfo(this).ContinueWithTCS(tcs, user =>
                {
                    // available is reported as storageQuota and total as currentUsage plus
                    // storageQuota; e.g. usage 30 and quota 70 give a total of 100.
                    long total = user.storage.currentUsage;
                    long available = user.storage.storageQuota;

                    tcs.TrySetResult(new CloudQuota
                    {
                        available = available,
                        total = total + available
                    });
                });
            });
        }

        public CloudCapability GetCapability()
        {
            // Only the file size limit is advertised, and GetMaxUploadSize serves it.
            return CloudCapability.FileSizeLimit;
        }
        #endregion

        /// <summary>
        /// Returns the limit in bytes, e.g. 100 becomes 104,857,600. When the limit is still 0, a
        /// no-op action run through AccessTokenTask loads the fields from the share data or a
        /// refresh, then the same conversion runs, so the result can still be 0.
        /// </summary>
        public Task<long> GetMaxUploadSize()
        {
            return Task<long>.Factory.StartNewTCS(tcs =>
            {
                Action<TaskCompletionSource<long>, string, string> myaction = null;
                if (_maxUploadFileSize > 0)
                    tcs.TrySetResult(_maxUploadFileSize * 1024 * 1024);
                else
                {
                    if (myaction == null)
                        myaction = (tcs2, accessToken, ysiApiKey) =>
                        {
                            tcs2.TrySetResult(_maxUploadFileSize * 1024 * 1024);
                        };
                    AccessTokenTask(myaction).CompleteWithTCS(tcs);
                }
            });
        } 
    }

    /// <summary>
    /// Raised by LoginWithAccount when the server reports the account status as "unconfirmed".
    /// </summary>
    public class ObvoRiaUnconfirmedException : UnauthorizedAccessException
    {
    }
}
