/*
 * Builds the OAuth2 configuration for Google sign-in and revokes refresh tokens. The account host
 * is read from ServiceSettings with a fallback, and the authorize, token, approval and revoke
 * endpoints are paths under it. CreateConfig requests email, profile and Drive scopes and adds
 * parameters for offline access with a forced approval prompt.
 */
using System.IO;
using System.Net;
using CloudStorageService.OAuth2;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.GoogleDrive
{
    internal static class GoogleDriveOAuth2
    {
        /// <summary>
        /// Every endpoint below, and the revoke request, is built from this host value.
        /// </summary>
        static readonly string Accounts = ServiceSettings.Address("GoogleDrive.accounts.google.com", "https://accounts.google.com");
        static readonly string AuthURL = Accounts + "/o/oauth2/auth";
        static readonly string TokenURL = Accounts + "/o/oauth2/token";
        static readonly string OOBURL = Accounts + "/o/oauth2/approval";
        const string EmailScope = "https://www.googleapis.com/auth/userinfo.email";
        const string ProfileScope = "https://www.googleapis.com/auth/userinfo.profile";
        const string DriveScope = "https://www.googleapis.com/auth/drive";
        const string ExtraAuthParam = "&access_type=offline&approval_prompt=force";

        public static OAuth2Config CreateConfig(string clientId, string secret, string callbackURL, bool oob)
        {
            // Only out-of-band mode gets a redirect URL, the approval endpoint. Otherwise null is
            // passed alongside callbackURL.
            string redirectURL = oob ? OOBURL : null;

            return new OAuth2Config(
                AuthURL,
                TokenURL,
                redirectURL,
                callbackURL,
                clientId,
                secret,
                new[] { EmailScope, ProfileScope, DriveScope },
                ExtraAuthParam,
                630,
                500,
                false);
        }

        public static Task RevokeRefreshToken(string refreshToken)
        {
            // The token is escaped into the query string. The request is created before the task
            // starts.
            HttpWebRequest req = WebRequest.Create(Accounts + "/o/oauth2/revoke?token=" + Uri.EscapeDataString(refreshToken)) as HttpWebRequest;

            return Task.Factory.StartNewTCS(tcs =>
            {				
				req.GetResponseAsync(CancellationToken.None).ContinueWithTCS(tcs, resp =>
                {
                    // Only success or failure matters, so the response is disposed without being
                    // read.
                    resp.Dispose();
                    tcs.SetResult();
                });
            });
        }
    }
}
