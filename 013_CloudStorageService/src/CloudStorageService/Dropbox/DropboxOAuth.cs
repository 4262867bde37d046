/*
 * Builds the OAuth configuration for Dropbox from five endpoint addresses that are resolved once,
 * when the type initializes. It also rewrites the authorization URL so that it is passed, escaped,
 * as the continuation of the logout address.
 */
using System;
using CloudStorageService.OAuth;

namespace CloudStorageService.Dropbox
{
    internal static class DropboxOAuth
    {
        private static readonly string RequestURL = ServiceSettings.Address("Dropbox.api.dropbox.com", "https://api.dropbox.com") + "/1/oauth/request_token";
        private static readonly string AuthURL = ServiceSettings.Address("Dropbox.www.dropbox.com", "https://www.dropbox.com") + "/1/oauth/authorize";
        private static readonly string AccessURL = ServiceSettings.Address("Dropbox.api.dropbox.com", "https://api.dropbox.com") + "/1/oauth/access_token";
        private static readonly string DenyURL = ServiceSettings.Address("Dropbox.www.dropbox.com", "https://www.dropbox.com") + "/home";
        private static readonly string LogoutURL = ServiceSettings.Address("Dropbox.www.dropbox.com", "https://www.dropbox.com") + "/logout?cont=";

        public static OAuthConfig CreateConfig(string key, string secret, string callbackURL)
        {
            // The numeric arguments and the final flag go to the OAuthConfig constructor
            // unchanged.
            return new OAuthConfig(RequestURL, AuthURL, AccessURL, callbackURL, DenyURL, key, secret, 1000, 920, true);
        }

        public static Uri FixAuthURL(Uri uri)
        {
            // The whole original URL is escaped and becomes the value of the cont query parameter.
            return new Uri(LogoutURL + Uri.EscapeDataString(uri.AbsoluteUri));
        }
    }
}
