using CloudStorageService.OAuth2;

namespace CloudStorageService.SkyDrive
{
    public static class ServiceFactory
    {
        /// <summary>
        /// The Live Connect sign-in pages; the addresses are settings read when the class is first
        /// used. The code comes back to the callback, where the host's web step listens.
        /// </summary>
        static readonly string OAuthURL = ServiceSettings.Address("SkyDrive.login.live.com", "https://login.live.com");

        static readonly OAuth2Config skyDriveConfig = new OAuth2Config(
            OAuthURL + "/oauth20_authorize.srf",
            OAuthURL + "/oauth20_token.srf",
            null,
            ServiceSettings.Address("SkyDrive.localhost", "http://localhost") + "/",
            "YOUR_CLIENT_ID",
            "YOUR_CLIENT_SECRET",
            new[] { "wl.basic", "wl.emails", "wl.offline_access", "wl.skydrive" },
            null,
            630,
            500,
            false);

        public static ICloudService Create(IAuthHandler handler)
        {
            return new SkyDriveService(handler, skyDriveConfig);
        }
    }
}
