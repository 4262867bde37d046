/*
 * Connects the generic cloud-service interface to SkyDrive calls, on an OAuth2Service base that
 * handles sign-in. Each query starts a task, issues one SkyDriveAPI request that passes this
 * service for auth, and maps the reply into the interface's types. Folders and files made by id
 * are not fetched until they are used.
 */
using CloudStorageService.OAuth2;
using System;
using System.Threading.Tasks;

namespace CloudStorageService.SkyDrive
{
    /// <summary>
    /// SkyDrive through Live Connect: sign-in, the account and its quota, and reading the folders
    /// and files. Nothing is written, so no write job is offered.
    /// </summary>
    internal class SkyDriveService : OAuth2Service, ICloudService
    {
        public SkyDriveService(IAuthHandler authHandler, OAuth2Config config) : base(authHandler, config) { }

        public CloudCapability GetCapability()
        {
            return CloudCapability.Folder | CloudCapability.QuotaInfo | CloudCapability.DownloadFile;
        }

        public KnownFolderKey SupportedFolders
        {
            get
            {
                return KnownFolderKey.Root;
            }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            // Group name and account type have no SkyDrive counterpart, so they are set to empty
            // strings. The e-mail is the account address from the user's emails.
            return Task.Factory.StartNewTCS<CloudAccountInfo>(tcs =>
            {
                SkyDriveAPI.GetUser(this).ContinueWithTCS(tcs, user =>
                {
                    tcs.SetResult(new CloudAccountInfo
                    {
                        userName = user.name,
                        email = user.emails.account,
                        countryId = user.locale,
                        groupName = string.Empty,
                        accountType = string.Empty,
                        userId = user.userId
                    });
                });
            });
        }

        /// <summary>
        /// The account's root folder ("me/skydrive"), loaded; None means the root as well.
        /// </summary>
        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            // The check runs before any task is created, so an unsupported key throws to the
            // caller directly instead of faulting the returned task.
            if (key != KnownFolderKey.None && key != KnownFolderKey.Root)
                throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");

            return Task.Factory.StartNewTCS<ICloudFolder>(tcs =>
            {
                // The root is built with no parent folder.
                SkyDriveAPI.Get("me/skydrive", this).ContinueWithTCS(tcs, file => tcs.SetResult(new SkyDriveFolder(file, null, this)));
            });
        }

        /// <summary>
        /// No request is made here, so an unknown id only fails when the file is later read;
        /// filename may be null.
        /// </summary>
        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            return new SkyDriveFile(fileId, filename, null, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new SkyDriveFolder(folderId, foldername, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task.Factory.StartNewTCS<CloudQuota>(tcs =>
            {
                // The reply's available field maps to available and its quota field to total.
                SkyDriveAPI.GetQuota(this).ContinueWithTCS(tcs, quota => tcs.SetResult(new CloudQuota { available = quota.available, total = quota.quota }));
            });
        }

        /// <summary>
        /// Nothing is uploaded.
        /// </summary>
        public Task<long> GetMaxUploadSize()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Explicit implementations forward to the base sign-in and sign-out, so the interface
        /// members reach OAuth2Service.
        /// </summary>
        Task ICloudService.Login()
        {
            return base.Login();
        }

        Task ICloudService.Logout()
        {
            return base.Logout();
        }
    }
}
