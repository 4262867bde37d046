/*
 * Exposes Dropbox as an ICloudService. ServiceFactory builds one static OAuth configuration and
 * gives it to each DropboxService it creates. DropboxService extends OAuthService, so it passes
 * itself as the credential to every DropboxAPI call and to the entries it hands out. Entries are
 * created by path only and load lazily through their own Load.
 */
using System;
using System.Threading.Tasks;
using CloudStorageService.OAuth;

namespace CloudStorageService.Dropbox
{
    public static class ServiceFactory
    {
        private static readonly OAuthConfig dropboxConfig =
            DropboxOAuth.CreateConfig("YOUR_APP_KEY", "YOUR_APP_SECRET", ServiceSettings.Address("Dropbox.www.callback.example", "http://www.callback.example") + "/");

        public static ICloudService Create(IAuthHandler handler, string locale, string callbackLang)
        {
            return new DropboxService(handler, dropboxConfig, locale, callbackLang);
        }
    }

    internal class DropboxService : OAuthService, ICloudService
    {
        /// <summary>
        /// A null locale or callback language is passed on as null. Otherwise they become
        /// "locale=xx" and "?provider=Dropbox&amp;lang=xx".
        /// </summary>
        public DropboxService(IAuthHandler handler, OAuthConfig config, string locale, string callbackLang)
            : base(handler, config, locale == null ? null : "locale=" + locale, callbackLang == null ? null : "?provider=Dropbox&lang=" + callbackLang)
        {
        }

        protected override void ProcessRequestURL(ref Uri request)
        {
            // Every authorization request URL is routed through DropboxOAuth.FixAuthURL.
            request = DropboxOAuth.FixAuthURL(request);
        }

        public CloudCapability GetCapability()
        {
            return CloudCapability.SyncRoot | CloudCapability.QuotaInfo;
        }

        public KnownFolderKey SupportedFolders
        {
            get { return KnownFolderKey.Pictures | KnownFolderKey.Videos | KnownFolderKey.SharedFiles; }
        }

        public Task<CloudAccountInfo> GetAccountInfo()
        {
            return DropboxAPI.AccountInfo(this).ContinueWith<CloudAccountInfo>(task =>
            {
                var accountInfo = task.Result;
                var userName = accountInfo.displayName;
                var email = accountInfo.email;
                // A missing email becomes an empty string. Group name and account type are always
                // empty.
                return new CloudAccountInfo
                {
                    userName = userName,
                    email = email ?? string.Empty,
                    countryId = accountInfo.country,
                    groupName = string.Empty,
                    userId = accountInfo.uid,
                    accountType = string.Empty
                };
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
        {
            ICloudFolder folder;
            switch (key)
            {
                // Root and Music both return an unloaded root folder with an empty path and no
                // parent.
                case KnownFolderKey.Root:
                case KnownFolderKey.Music:
                    folder = new DropboxFolder(string.Empty, null, this);
                    break;
                case KnownFolderKey.Pictures:
                    throw new NotImplementedException();
                case KnownFolderKey.Videos:
                    throw new NotImplementedException();
                case KnownFolderKey.SharedFiles:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
            return Task<ICloudFolder>.Factory.CompletedTask(folder);
        }

        public ICloudFile GetFileById(string fileId, string filename = null)
        {
            // The id is used directly as the path, and filename is ignored. The parent is derived
            // when the entry is loaded.
            return new DropboxFile(fileId, null, this);
        }

        public ICloudFolder GetFolderById(string folderId, string foldername = null)
        {
            return new DropboxFolder(folderId, null, this);
        }

        public Task<CloudQuota> GetQuota()
        {
            return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.AccountInfo(this).ContinueWithTCS(tcs, info =>
                {
                    var quotaInfo = info.quotaInfo;
                    // Used space counts both normal and shared bytes. For example, quota 2000,
                    // normal 1500 and shared 700 give used 2200 and available -200, which is
                    // reported as 0.
                    var used = quotaInfo.normal + quotaInfo.shared;
                    var available = quotaInfo.quota - used;
                    tcs.SetResult(new CloudQuota
                    {
                        available = available > 0 ? available : 0,
                        total = quotaInfo.quota
                    });
                });
            });
        }

        public Task<long> GetMaxUploadSize()
        {
            throw new NotSupportedException();
        }

        Task ICloudService.Login()
        {
            // The explicit interface implementations forward to the OAuthService login and logout.
            return base.Login();
        }

        Task ICloudService.Logout()
        {
            return base.Logout();
        }

    }
}
