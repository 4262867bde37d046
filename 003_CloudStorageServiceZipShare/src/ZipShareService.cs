/*
 * Signs in to ZipShare and keeps the access token that every API call needs. Login reads a saved
 * '|'-joined string from the auth handler (email, URI-escaped password, token, account type) and
 * signs in again with those credentials. If that sign-in faults, or nothing is saved, it falls
 * back to the auth dialog. CreateAuthorization always fetches the server time first, because the
 * HMAC key it sends is built from that time. HttpExecute goes through AccessTokenTask, which
 * reuses the token while the clock is inside its validity window and otherwise signs in again from
 * the saved credentials. Account info, quota and upload limit all come from GetUserInfo.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZipShare
{
    internal class ZipShareService : ICloudService
    {
        private const string Src = "ZipshareV3";
        private const string SrcId = "YOUR_SRC_ID";
        private const string SecretString = "YOUR_SECRET";
        private const string AppVersion = "18.5.0.100851-EN-PRO";

        #region variables
        private readonly IAuthHandler _authHandler;

        /// <summary>
        /// A null value means not signed in. AccessTokenTask then goes straight to signing in
        /// again.
        /// </summary>
        private string _accessToken;
        /// <summary>
        /// Together with _tokenValidEnd, this forms the half-open window [start, end) in which
        /// _accessToken is reused without signing in again.
        /// </summary>
        private DateTime _tokenValidStart;
        private DateTime _tokenValidEnd;
        #endregion

        #region get
        public KnownFolderKey SupportedFolders { get { return KnownFolderKey.None; } }
        #endregion

        #region internal get
        internal string AccessToken { get { return this._accessToken; } }
        #endregion

        #region constructors
        public ZipShareService(IAuthHandler authHandler)
        {
            _authHandler = authHandler;
        }
        #endregion

        #region login / logout
        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // ShowAuth is wrapped once here. Both the no-saved-tokens path and the faulted
                // sign-in path call this same wrapper.
                Action<TaskCompletionSource<VoidTaskResult>> showAuthAction = SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(ShowAuth);
                var savedTokens = this._authHandler.RefreshToken;

                if (savedTokens != null)
                {
                    // Only the email (field 0) and the escaped password (field 1) are read.
                    // Escaping keeps a '|' in the password from adding fields: "a|b" is saved as
                    // "a%7Cb".
                    var tokens = savedTokens.Split('|');

                    this.CreateAuthorization(tokens[0], Uri.UnescapeDataString(tokens[1])).ContinueWithTCSTask(tcs, task =>
                    {
                        // On success the new token is stored, a fault falls back to the dialog,
                        // and a cancel cancels the login.
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:

                                var authInfo = task.Result;
                                var accessToken = authInfo.accessToken;
                                this.GetAccountType(accessToken).ContinueWithTCS(tcs, accountType =>
                                {
                                    this._accessToken = accessToken;
                                    this._tokenValidStart = DateTime.Now;
                                    // The expiry is parsed from the server's expiresTimestamp with
                                    // DateTime.Parse, which uses the current culture.
                                    this._tokenValidEnd = DateTime.Parse(authInfo.expiresTimestamp);

                                    // Rewrites the saved string in the four-field form with the
                                    // new token and account type, keeping the original escaped
                                    // password.
                                    this._authHandler.RefreshToken = string.Join("|", new[] { tokens[0], tokens[1], this._accessToken, accountType });
                                    tcs.TrySetResult();
                                });

                                break;

                            case TaskStatus.Faulted:

                                var aggregateException = task.Exception;
                                showAuthAction(tcs);

                                break;

                            case TaskStatus.Canceled:

                                tcs.TrySetCanceled();

                                break;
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
                // ContinueWith, not ContinueWithTCS, is used so local state is cleared and the
                // returned task succeeds even when the server logout faults or is canceled.
                ZipShareAPI.Logout(this).ContinueWith(task =>
                {
                    this._authHandler.RefreshToken = null;
                    this._accessToken = null;
                    this._tokenValidStart = default(DateTime);
                    this._tokenValidEnd = default(DateTime);

                    if (task.Status == TaskStatus.Faulted)
                    {
                        AggregateException aggregateException = task.Exception;
                    }

                    tcs.TrySetResult();
                });
            });
        }

        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
        {
            // The dialog is given LoginWithEmailAndPassword as its callback. The string that
            // callback produces is what CompleteLogin splits.
            this._authHandler.DialogAuthenticate(LoginWithEmailAndPassword).ContinueWithTCS(tcs, authData =>
            {
                this.CompleteLogin(tcs, authData);
            });
        }

        private Task<string> LoginWithEmailAndPassword(string[] loginData, CancellationToken cancellationToken)
        {
            return Task<string>.Factory.StartNewTCS<string>(tcs =>
            {
                // Expects exactly two items, the email and then the password.
                if (loginData == null || loginData.Length != 2)
                    throw new ArgumentException();

                string email = loginData[0];
                string password = loginData[1];

                this.CreateAuthorization(email, password).ContinueWithTCS(tcs, authInfo =>
                {
                    this.GetAccountType(authInfo.accessToken).ContinueWithTCS(tcs, accountType =>
                    {
                        // Produces five fields: email, escaped password, token, expiry and account
                        // type. CompleteLogin relies on exactly this order.
                        tcs.TrySetResult(string.Join("|", new[] { email, Uri.EscapeDataString(password), authInfo.accessToken, authInfo.expiresTimestamp, accountType }));
                    });
                });
            });
        }

        private void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string authToken)
        {
            string[] tokens = authToken.Split('|');

            this._accessToken = tokens[2];
            this._tokenValidStart = DateTime.Now;
            // Field 3 holds the expiry, which exists only in the dialog's five-field string.
            this._tokenValidEnd = DateTime.Parse(tokens[3]);

            // Drops the expiry so the saved string matches the four-field form that Login and
            // AccessTokenTask split.
            this._authHandler.RefreshToken = string.Join("|", new[] { tokens[0], tokens[1], tokens[2], tokens[4] });

            tcs.TrySetResult();
        }
        #endregion

        #region http & token control
        internal Task<T> HttpExecute<T>(string prefixUrlString, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            return this.AccessTokenTask<T>(tcs =>
            {
                // The request is built only after AccessTokenTask has ensured a current token, so
                // it carries the refreshed _accessToken.
                var http = ZipShareAPI.CreateHttp(prefixUrlString, this._accessToken);
                action(tcs, http);
            });
        }

        private Task<T> AccessTokenTask<T>(Action<TaskCompletionSource<T>> action)
        {
            return Task<T>.Factory.StartNewTCS<T>(tcs =>
            {
                if (this._accessToken != null)
                {
                    var now = DateTime.Now;
                    // Reuses the token only when start <= now < end. With a window of 10:00–11:00,
                    // a call at 10:59 reuses the token, while one at 11:00, or one made after the
                    // clock is moved back before 10:00, signs in again.
                    if (now.Ticks - this._tokenValidStart.Ticks >= 0 && now.Ticks - this._tokenValidEnd.Ticks < 0)
                    {
                        this.AccessTokenExecute(tcs, action);
                        return;
                    }
                }

                var savedTokens = this._authHandler.RefreshToken;
                // Without saved credentials the call fails with UnauthorizedAccessException; no
                // dialog is shown from here.
                if (savedTokens == null)
                {
                    tcs.TrySetException(new UnauthorizedAccessException());
                    return;
                }

                var tokens = savedTokens.Split('|');

                this.CreateAuthorization(tokens[0], Uri.UnescapeDataString(tokens[1])).ContinueWithTCS(tcs, authInfo =>
                {
                    var accessToken = authInfo.accessToken;
                    this.GetAccountType(accessToken).ContinueWithTCS(tcs, accountType =>
                    {
                        this._accessToken = accessToken;
                        this._tokenValidStart = DateTime.Now;
                        this._tokenValidEnd = DateTime.Parse(authInfo.expiresTimestamp);

                        this._authHandler.RefreshToken = string.Join("|", new[] { tokens[0], tokens[1], this._accessToken, accountType });
                        // The caller's action runs only after the new token and its window are
                        // stored.
                        this.AccessTokenExecute(tcs, action);
                    });
                });
            });
        }

        private void AccessTokenExecute<T>(TaskCompletionSource<T> tcs, Action<TaskCompletionSource<T>> action)
        {
            // Runs the action in its own task and transfers that task's outcome to the outer tcs.
            Task<T>.Factory.StartNewTCS<T>(tcs1 => action(tcs1)).ContinueWithTCSTask(tcs, task => task.TransferToTCS(tcs));
        }

        private Task<AuthorizationInfo> CreateAuthorization(string email, string pwd)
        {
            return Task<AuthorizationInfo>.Factory.StartNewTCS<AuthorizationInfo>(tcs =>
            {
                // The server time must be fetched first, because the auth key depends on it.
                ZipShareAPI.GetServerInfo(Src, SrcId).ContinueWithTCS(tcs, serverInfo =>
                {
                    string authKey = this.CalueteAuthKey(pwd, serverInfo.serverTime);
                    ZipShareAPI.Login(Src, SrcId, authKey, email, AppVersion).CompleteWithTCS(tcs);
                });
            });
        }

        private Task<string> GetAccountType(string accessToken)
        {
            return Task<string>.Factory.StartNewTCS<string>(tcs =>
            {
                ZipShareAPI.GetUserInfo(accessToken).ContinueWithTCS(tcs, userInfo =>
                {
                    tcs.TrySetResult(userInfo.accountType);
                });
            });
        }

        private string CalueteAuthKey(string pwd, string serverTime)
        {
            // Seconds are dropped, so the key depends only on the server's date and minute in the
            // "yyyy-MM-dd-HH:mm" form.
            string timeString = Convert.ToDateTime(serverTime).ToString("yyyy-MM-dd-HH:mm");
            // The parts are concatenated in this fixed order before hashing: Src, SrcId, password,
            // time, then SecretString.
            string source = Src + SrcId + pwd + timeString + SecretString;

            byte[] sourceBytes = Encoding.UTF8.GetBytes(source);
            byte[] hashBytes = ExternalManager.ExternalCryptographic.HMAC_MD5(sourceBytes);

            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashBytes)
            {
                // Each byte becomes two lowercase hex digits; for example 0x0A becomes "0a".
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
        #endregion

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS<CloudAccountInfo>(tcs =>
            {
                ZipShareAPI.GetUserInfo(this).ContinueWithTCS(tcs, info =>
                {
                    // Only email and accountType come from the server. A null email becomes empty,
                    // and the other fields are left empty.
                    tcs.SetResult(new CloudAccountInfo
                    {
                        userName = string.Empty,
                        email = info.email ?? string.Empty,
                        countryId = string.Empty,
                        groupName = string.Empty,
                        userId = string.Empty,
                        accountType = info.accountType
                    });
                });
            });
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder folder;
            switch (key)
            {
                // Workspace and Public both map to the same "ZipShare" folder. Every other key
                // throws synchronously instead of returning a faulted task.
                case KnownFolderKey.Workspace:
                case KnownFolderKey.Public:
                    folder = new ZipShareFolder("ZipShare", this);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.CompletedTask(folder);
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new ZipShareFile(fileId, filename, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            // The foldername argument is not used. A folder with an id other than "ZipShare" lists
            // as empty.
            return new ZipShareFolder(folderId, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS<CloudQuota>(tcs =>
            {
                ZipShareAPI.GetUserInfo(this).ContinueWithTCS(tcs, info =>
                {
                    Service[] services = info.cloudStorage.services;

                    // The account's own free space is the starting point. A sharing-enabled
                    // service replaces it only if it has more free space, and total follows
                    // whichever source wins. Example: account 100 total and 60 used gives 40; a
                    // shared service with 500 total and 300 used gives 200, so the result is
                    // available 200, total 500. A service with sharing disabled is ignored
                    // whatever its free space.
                    long availableSpace = info.totalSpace - info.usedSpace;
                    long totalSpace = info.totalSpace;
                    foreach (Service service in services)
                    {
                        if (service.sharingEnabled)
                        {
                            long freeSpace = service.totalSpace - service.usedSpace;
                            if (freeSpace > availableSpace)
                            {
                                availableSpace = freeSpace;
                                totalSpace = service.totalSpace;
                            }
                        }
                    }

                    tcs.TrySetResult(new CloudQuota { available = availableSpace, total = totalSpace });
                });
            });
        }

        public Task<long> GetMaxUploadSize()
        {
            return Task<long>.Factory.StartNewTCS<long>(tcs =>
            {
                ZipShareAPI.GetUserInfo(this).ContinueWithTCS(tcs, info =>
                {
                    // The limit is the server-reported maxUpload value, passed through unchanged.
                    tcs.TrySetResult(info.maxUpload);
                });
            });
        }

        public CloudCapability GetCapability() { return CloudCapability.LimitedRename; }
    }
}
