using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;


namespace CloudStorageService.AmazonS3
{
    /// <summary>
    /// Signs in with an access key and its secret (the login form's two fields), kept as
    /// "key|secret" in the refresh token, and holds the S3 client the entries use. The server's
    /// address is the setting below; buckets are addressed by path, so any S3 server answers.
    /// </summary>
    class AmazonS3Service : ICloudService
    {
        #region Fields
        static readonly string Endpoint = ServiceSettings.Address("AmazonS3.s3.amazonaws.com", "https://s3.amazonaws.com");
        readonly IAuthHandler _authHandler; // Authentication handler
        AmazonS3Client _client; // null while logged out
        #endregion
        #region Constructor

        public AmazonS3Service(IAuthHandler authHandler)
        {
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
                            _authHandler.RefreshToken = authData;
                            tcs.TrySetResult();
                        });
                }
                else // Use exist data to silently login
                    SignIn(auth_data).CompleteWithTCS(tcs);
            });
        }

        /// <summary>
        /// loginData is [access key, secret]; the result is the refresh token.
        /// </summary>
        private Task<string> LoginWithArguments(string[] loginData, CancellationToken cancellationToken)
        {
            if (loginData == null || loginData.Length != 2) throw new ArgumentException();

            string refreshToken = loginData[0] + "|" + loginData[1];
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                SignIn(refreshToken).ContinueWithTCS(tcs, () => tcs.TrySetResult(refreshToken));
            });
        }

        /// <summary>
        /// Lists the buckets with the key pair; a key or signature the server refuses fails with
        /// UnauthorizedAccessException.
        /// </summary>
        private Task SignIn(string refreshToken)
        {
            // The secret is all after the first '|' (access keys hold none).
            int separator = refreshToken.IndexOf('|');
            var client = new AmazonS3Client(refreshToken.Substring(0, separator), refreshToken.Substring(separator + 1),
                new AmazonS3Config { ServiceURL = Endpoint, ForcePathStyle = true });

            return Task.Factory.StartNewTCS(tcs =>
            {
                client.ListBucketsAsync().ContinueWithExceptionHandlerTCS(tcs, response =>
                {
                    _client = client;
                    tcs.TrySetResult();
                }, (tcs1, exception) =>
                {
                    var s3Exception = exception.InnerException as AmazonS3Exception;
                    if (s3Exception != null && (s3Exception.ErrorCode == "InvalidAccessKeyId" || s3Exception.ErrorCode == "SignatureDoesNotMatch"))
                        tcs1.TrySetException(new UnauthorizedAccessException(s3Exception.Message, s3Exception));
                    else
                        tcs1.TrySetTaskException(exception);
                });
            });
        }

        public Task Logout()
        {
            _client = null;
            _authHandler.RefreshToken = null;

            return Task.Factory.CompletedTask();
        }
        #endregion

        #region Credential
        /// <summary>
        /// The signed-in client, signing in silently from the refresh token first when there is none.
        /// </summary>
        internal Task<AmazonS3Client> Client()
        {
            if (_client != null)
                return Task<AmazonS3Client>.Factory.CompletedTask(_client);
            if (_authHandler.RefreshToken == null)
                return Task<AmazonS3Client>.Factory.FaultedTask(new UnauthorizedAccessException());

            return Task<AmazonS3Client>.Factory.StartNewTCS(tcs =>
            {
                SignIn(_authHandler.RefreshToken).ContinueWithTCS(tcs, () => tcs.TrySetResult(_client));
            });
        }
        #endregion

        #region GetCapability, GetSupportedFolders
        public CloudCapability GetCapability()
        {
            return CloudCapability.DownloadFile |
                CloudCapability.SelectFolder;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.Root; }
        }
        #endregion

        #region Account info
        /// <summary>
        /// The owner of the buckets.
        /// </summary>
        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
            {
                Client().ContinueWithTCS(tcs, client => client.ListBucketsAsync()
                    .ContinueWithTCS(tcs, response => tcs.TrySetResult(new CloudAccountInfo { userName = response.Owner.DisplayName, userId = response.Owner.Id })));
            });
        }

        /// <summary>
        /// Root lists the buckets.
        /// </summary>
        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            if (key != KnownFolderKey.Root)
                throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");

            return Task<ICloudFolder>.Factory.CompletedTask(new AmazonS3Folder(string.Empty, default(DateTime), this));
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new AmazonS3File(fileId, default(DateTime), 0, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new AmazonS3Folder(folderId, default(DateTime), this);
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
