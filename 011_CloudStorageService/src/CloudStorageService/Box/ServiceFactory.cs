using CloudStorageService.OAuth2;

namespace CloudStorageService.Box
{
    public static class ServiceFactory
    {
        /// <summary>
        /// Box's OAuth 2.0 pages; the address is a setting read when the class is first used.
        /// </summary>
        static readonly string OAuthURL = ServiceSettings.Address("Box.www.box.com", "https://www.box.com") + "/api/oauth2";

        static readonly OAuth2Config boxConfig = new OAuth2Config(
            OAuthURL + "/authorize",
            OAuthURL + "/token",
            null,
            ServiceSettings.Address("Box.localhost", "http://localhost") + "/",
            "YOUR_CLIENT_ID",
            "YOUR_CLIENT_SECRET",
            new[] { "root_readwrite" },
            null,
            630,
            500,
            false);

        public static ICloudService Create(IAuthHandler handler)
        {
            return new BoxService(handler, boxConfig);
        }
    }
}
