/*
 * Chooses which of two fixed Google Drive OAuth2 configurations a new GoogleDriveService gets,
 * based on the authentication modes the handler reports.
 */
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
    public static class ServiceFactory
    {
        /// <summary>
        /// Out-of-band configuration. Its callback address comes from ServiceSettings with a
        /// fallback.
        /// </summary>
        static readonly OAuth2Config googleDriveConfigOOB = GoogleDriveOAuth2.CreateConfig(
            "YOUR_OOB_CLIENT_ID.apps.googleusercontent.com",
            "YOUR_OOB_CLIENT_SECRET",
            ServiceSettings.Address("GoogleDrive.localhost", "http://localhost"),
            true);
        /// <summary>
        /// Its callback address also comes from ServiceSettings, with a trailing slash appended.
        /// </summary>
        static readonly OAuth2Config googleDriveConfigNoOOB = GoogleDriveOAuth2.CreateConfig(
            "YOUR_WEB_CLIENT_ID.apps.googleusercontent.com",
            "YOUR_WEB_CLIENT_SECRET",
            ServiceSettings.Address("GoogleDrive.www.callback.example", "http://www.callback.example") + "/",
            false);

        public static ICloudService Create(IAuthHandler handler)
        {
            var supportedAuthenticationMode = handler.SupportedWebAuthenticationMode;

            // Out-of-band is chosen when the handler supports an external browser, or both
            // internal web view modes together. Example: a handler reporting only InternalWebView
            // gets the non-OOB configuration.
            if ((supportedAuthenticationMode & WebAuthenticationMode.ExternalBrowser) != 0 ||
                (supportedAuthenticationMode & (WebAuthenticationMode.InternalWebView | WebAuthenticationMode.InternalWebViewNoAccess)) == (WebAuthenticationMode.InternalWebView | WebAuthenticationMode.InternalWebViewNoAccess))
                return new GoogleDriveService(handler, googleDriveConfigOOB);
            else
                return new GoogleDriveService(handler, googleDriveConfigNoOOB);
        }
    }
}
