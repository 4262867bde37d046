/*
 * Keeps the CloudMe sign-in state: the "user:password" string is held in memory and kept through
 * the auth handler's refresh token. Login either checks stored credentials silently or shows the
 * login dialog, whose callback LoginWithArguments builds and checks new ones. SignIn stores
 * credentials only once the server's PROPFIND check completes. Credentials() is how API calls get
 * them, signing in from the refresh token when memory is empty. Logout clears both copies, so
 * later calls fault with UnauthorizedAccessException until Login runs again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.CloudMe
{
    /// <summary>
    /// Signs in with a user name and password (the login form's two fields), kept as
    /// "user:password" in the refresh token and sent as HTTP Basic credentials.
    /// </summary>
    class CloudMeService : ICloudService
    {
        #region Fields
        readonly IAuthHandler _authHandler; // Authentication handler
        string _credentials; // null while logged out
        #endregion
        #region Constructor

        public CloudMeService(IAuthHandler authHandler)
        {
            this._authHandler = authHandler;
        }

        #endregion

        #region Login / Logout
        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // A stored refresh token means the user signed in before, so no dialog is needed.
                string auth_data = _authHandler.RefreshToken;
                if (auth_data == null)
                {
                    _authHandler.DialogAuthenticate(LoginWithArguments)
                        .ContinueWithTCS(tcs, authData =>
                        {
                            // Keeping the token lets later Login and Credentials calls sign in
                            // without the dialog.
                            _authHandler.RefreshToken = authData;
                            tcs.TrySetResult();
                        });
                }
                else // Use exist data to silently login
                    SignIn(auth_data).CompleteWithTCS(tcs);
            });
        }

        /// <summary>
        /// loginData is [user, password]; the result is the refresh token.
        /// </summary>
        private Task<string> LoginWithArguments(string[] loginData, CancellationToken cancellationToken)
        {
            // The dialog must give exactly two fields, user and password.
            if (loginData == null || loginData.Length != 2) throw new ArgumentException();

            // Joined in the Basic form: "user" and "pw" become "user:pw", which is also the
            // refresh token.
            string credentials = loginData[0] + ":" + loginData[1];
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // The dialog gets the credentials back as its result once SignIn completes.
                SignIn(credentials).ContinueWithTCS(tcs, () => tcs.TrySetResult(credentials));
            });
        }

        private Task SignIn(string credentials)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                CloudMeAPI.Login(credentials).ContinueWithTCS(tcs, () =>
                {
                    // Set only after the server accepts the credentials.
                    _credentials = credentials;
                    tcs.TrySetResult();
                });
            });
        }

        public Task Logout()
        {
            _credentials = null;
            _authHandler.RefreshToken = null;

            return Task.Factory.CompletedTask();
        }
        #endregion

        #region Credential
        /// <summary>
        /// The signed-in credentials, signing in silently from the refresh token first when there
        /// are none.
        /// </summary>
        internal Task<string> Credentials()
        {
            if (_credentials != null)
                return Task<string>.Factory.CompletedTask(_credentials);
            // Neither memory nor the handler holds credentials, so the caller must Login first.
            if (_authHandler.RefreshToken == null)
                return Task<string>.Factory.FaultedTask(new UnauthorizedAccessException());

            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // Signs in from the refresh token, which fills _credentials, then hands that value
                // on.
                SignIn(_authHandler.RefreshToken).ContinueWithTCS(tcs, () => tcs.TrySetResult(_credentials));
            });
        }
        #endregion

        #region GetCapability, GetSupportedFolders
        public CloudCapability GetCapability()
        {
            // Only downloading files and choosing a folder are offered.
            return CloudCapability.DownloadFile |
                CloudCapability.SelectFolder;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.Root; }
        }
        #endregion

        #region Account info
        public Task<CloudAccountInfo> GetAccountInfo()
        {
            throw new NotSupportedException();
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            // Only the root is offered as a known folder.
            if (key != KnownFolderKey.Root)
                throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");

            return Task<ICloudFolder>.Factory.CompletedTask(new CloudMeFolder(string.Empty, default(DateTime), this));
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // The size is unknown without a listing, so it is 0.
            return new CloudMeFile(fileId, default(DateTime), 0, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new CloudMeFolder(folderId, default(DateTime), this);
        }

        public Task<CloudQuota> GetQuota()
        {
            throw new NotSupportedException();
        }

        public Task<long> GetMaxUploadSize()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
