/*
 * Holds the connection state for one FTP account (site, top sub-directory and credential string)
 * and creates the file and folder objects bound to it. Login first tries the refresh token kept by
 * the IAuthHandler, in the form site|credentials. Without one it opens the handler's dialog, which
 * calls LoginWithArguments to check the entered values and build that token, and CompleteLogin
 * then stores it. Request creation passes through AccessTokenTask, which first logs in silently
 * from the stored token when the site or credentials are missing.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.FTP
{
    class FTPService : ICloudService
    {
        #region Fields
        readonly IAuthHandler _authHandler; // Authentication handler
        /// <summary>
        /// _ftpSite is the prefix for every request URL, _subDirectory is the id used for the top
        /// folder, and _accessToken is the comma-joined credential string sent to FTPAPI.
        /// </summary>
        internal string _ftpSite, _subDirectory
            , _accessToken; // Access token
        #endregion
        #region Constructor

        /// <summary>
        /// The empty sub-directory makes the top folder equal to the root until a dialog login sets
        /// one.
        /// </summary>
        public FTPService(IAuthHandler authHandler)
        {
            this._subDirectory = string.Empty;
            this._authHandler = authHandler;
        }

        #endregion

        #region Login / Logout
        public Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                string auth_data = _authHandler.RefreshToken;
                if (auth_data == null)
                {
                    _authHandler.DialogAuthenticate(LoginWithArguments)
                        .ContinueWithTCS(tcs, authData =>
                        {
                            CompleteLogin(tcs, authData);
                        });
                }
                else
                { // Use exist data to silently login
                    // Split on the first '|' only, so a site containing '|' would be split in
                    // the wrong place.
                    string[] ss = TokenFields.Split(auth_data, 2);
                    // The fields are assigned only after FTPAPI.Login succeeds, so a failed login
                    // leaves the earlier state as it was. The refresh token holds no
                    // sub-directory, so a silent login keeps _subDirectory unchanged.
                    string ftpSite = ss[0];
                    string accessTokenString = ss[1];

                    FTPAPI.Login(ftpSite, accessTokenString)
                        .ContinueWithTCS(tcs, () =>
                        {
                            this._ftpSite = ftpSite;
                            this._accessToken = accessTokenString;

                            tcs.TrySetResult();
                        });
                }
            });
        }

        /// <summary>
        /// Accepts 5 or 7 values and throws ArgumentException directly for null or any other count,
        /// before any task exists. Values 0 to 3 are site, user, password and sub-directory, and
        /// the remaining one or three are appended after user and password. For example, 5 values
        /// site, u, p, d, x give credentials "u,p,x" and refresh token "site|u,p,x"; d stays out of
        /// the token.
        /// </summary>
        private Task<string> LoginWithArguments(string[] loginData, CancellationToken cancellationToken)
        {
            if (loginData == null) throw new ArgumentException();

            bool isOverwrite = false;
            if (loginData.Length == 7) isOverwrite = true;
            else if (loginData.Length != 5) throw new ArgumentException();                                            

            string ftpSite = loginData[0];
            string userId = loginData[1];
            string userPwd = loginData[2];
            string subdir = loginData[3];
            string accessTokenString = userId + "," + userPwd;

            if (isOverwrite)
                accessTokenString += "," + loginData[4] + "," + loginData[5] + "," + loginData[6];
            else
                accessTokenString += "," + loginData[4];

            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.Login(ftpSite, accessTokenString)
                    .ContinueWithTCS(tcs, () =>
                    {
                        this._ftpSite = ftpSite;
                        this._subDirectory = subdir;

                        // The site comes first and the credentials after the first '|', the layout
                        // that the two-part split in CompleteLogin and LoginSilent expects.
                        string refreshToken = ftpSite + "|" + accessTokenString;

                        tcs.TrySetResult(refreshToken);
                    });
            });
        }

        /// <summary>
        /// Splits the token into site and credentials, writes them back to the handler in the same
        /// layout, and completes the login task.
        /// </summary>
        private void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string refreshToken)
        {
            string[] ss = TokenFields.Split(refreshToken, 2);
            this._ftpSite = ss[0];
            this._accessToken = ss[1];

            _authHandler.RefreshToken = _ftpSite + "|" + _accessToken;

            tcs.TrySetResult();
        }

        /// <summary>
        /// Without a stored token it fails at once with UnauthorizedAccessException and never opens
        /// the dialog. On success CompleteLogin writes the same token back to the handler.
        /// </summary>
        private Task LoginSilent()
        {
            string refreshToken = _authHandler.RefreshToken;
            if (refreshToken == null)
                return Task.Factory.FaultedTask(new System.UnauthorizedAccessException());

            return Task.Factory.StartNewTCS(tcs =>
            {
                string[] ss = TokenFields.Split(refreshToken, 2);
                string ftpSite = ss[0];
                string accessTokenString = ss[1];

                FTPAPI.Login(ftpSite, accessTokenString)
                    .ContinueWithTCS(tcs, () =>
                    {
                        this._ftpSite = ftpSite;
                        this._accessToken = accessTokenString;

                        CompleteLogin(tcs, refreshToken);
                    });
            });
        }

        /// <summary>
        /// Clears the local state and the stored token, so the next request's silent login faults
        /// with UnauthorizedAccessException.
        /// </summary>
        public Task Logout()
        {
            _accessToken = null;
            _ftpSite = null;
            _subDirectory = string.Empty;
            _authHandler.RefreshToken = null;

            return Task.Factory.CompletedTask();
        }
        #endregion

        #region Credential
        internal Task<FtpWebRequest> CreateFtpRequest(string url)
        {
            return AccessTokenTask<FtpWebRequest>((siteUrl, accessToken) =>
            {
                return FTPAPI.CreateFtpRequest(siteUrl + "/" + url, accessToken);
            });
        }

        /// <summary>
        /// Runs action with the current site and credentials, logging in silently first if either
        /// is null; the action runs only after that login succeeds.
        /// </summary>
        Task<T> AccessTokenTask<T>(Func<string, string, T> action)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {// If Access Token is null, do silence authentication.
                if (_accessToken == null || _ftpSite == null)
                {
                    LoginSilent()
                        .ContinueWithTCS(tcs, () =>
                        {
                            tcs.TrySetResult(action(_ftpSite, _accessToken)); // result is T
                        });
                }
                else
                    tcs.TrySetResult(action(_ftpSite, _accessToken)); // result is T
            });
        }
        #endregion

        #region GetCapability, GetSupportedFolders
        public CloudCapability GetCapability()
        {
            return CloudCapability.DownloadFile |
                CloudCapability.UploadFile |
                CloudCapability.CreateFolder |
                CloudCapability.SelectFolder;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.None; }
        }
        #endregion

        #region Account info
        /// <summary>
        /// Like GetQuota and GetMaxUploadSize, it throws when called instead of returning a faulted
        /// task.
        /// </summary>
        public Task<CloudAccountInfo> GetAccountInfo()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// RootFolder maps to the empty id and TopFolder to _subDirectory. Both return
        /// already-completed tasks with unloaded folders and make no server call; any other key
        /// throws.
        /// </summary>
        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            switch (key)
            {
                case KnownFolderKey.TopFolder: break;
                case KnownFolderKey.RootFolder:
                    return Task<ICloudFolder>.Factory.CompletedTask(new FTPFolder(string.Empty, this));

                default: throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }

            return Task<ICloudFolder>.Factory.CompletedTask(new FTPFolder(_subDirectory, this));
        }

        /// <summary>
        /// The name argument is ignored, and nothing checks that the file exists.
        /// </summary>
        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new FTPFile(fileId, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new FTPFolder(folderId, this);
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
