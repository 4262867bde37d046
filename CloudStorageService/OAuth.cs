using System;
using System.Net;
using System.Threading.Tasks;
using CloudStorageService.Tools;

namespace CloudStorageService.OAuth
{
    public class OAuthConfig
    {
        internal readonly string requestURL, authURL, accessURL, callbackURL, denyURL, consumerKey, consumerSecret;
        internal readonly int width, height;
        internal readonly bool flag;

        public OAuthConfig(string requestURL, string authURL, string accessURL, string callbackURL, string denyURL,
                           string consumerKey, string consumerSecret, int width, int height, bool flag)
        {
            this.requestURL = requestURL;
            this.authURL = authURL;
            this.accessURL = accessURL;
            this.callbackURL = callbackURL;
            this.denyURL = denyURL;
            this.consumerKey = consumerKey;
            this.consumerSecret = consumerSecret;
            this.width = width;
            this.height = height;
            this.flag = flag;
        }
    }

    /// <summary>
    /// OAuth 1.0 client base. Requests are signed with PLAINTEXT (over HTTPS), because callers
    /// change the method and write the body after CreateHttp. The access token and secret are
    /// kept in the handler's RefreshToken as the access-token reply
    /// ("oauth_token=..&amp;oauth_token_secret=..").
    /// </summary>
    public abstract class OAuthService
    {
        private readonly IAuthHandler _authHandler;
        private readonly OAuthConfig _config;
        private readonly string _authQuery;
        private readonly string _callbackQuery;

        private string _token;
        private string _tokenSecret;

        /// <param name="authQuery">appended to the authorize URL's query, or null</param>
        /// <param name="callbackQuery">appended to the callback URL, or null</param>
        protected OAuthService(IAuthHandler authHandler, OAuthConfig config, string authQuery, string callbackQuery)
        {
            _authHandler = authHandler;
            _config = config;
            _authQuery = authQuery;
            _callbackQuery = callbackQuery;
        }

        /// <summary>
        /// Loads the stored token, or gets a request token, has the user authorize it in the
        /// handler's web step and trades it for an access token. Reaching the deny page cancels.
        /// </summary>
        protected Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                if (LoadToken(_authHandler.RefreshToken))
                {
                    tcs.TrySetResult();
                    return;
                }

                // The web step runs on the context that called Login.
                var authorizeAction = SynchronizationContextDispatcher.CreateAction<string>(requestToken => Authorize(tcs, requestToken));
                GetToken(_config.requestURL, null, null).ContinueWithTCS(tcs, authorizeAction);
            });
        }

        protected Task Logout()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                _token = null;
                _tokenSecret = null;
                _authHandler.RefreshToken = null;
                tcs.TrySetResult();
            });
        }

        /// <summary>
        /// Dropbox wraps the authorize URL here.
        /// </summary>
        protected virtual void ProcessRequestURL(ref Uri request)
        {
        }

        /// <summary>
        /// A GET request to url signed with the access token; UnauthorizedAccessException before Login.
        /// </summary>
        public HttpWebRequest CreateHttp(string url)
        {
            var req = WebRequest.CreateHttp(url);
            req.Headers[HttpRequestHeader.Authorization] = GetAuthorization();
            return req;
        }

        public IExternalDownloader CreateExternalDownloader(string url)
        {
            var downloader = ExternalManager.ExternalTransfer.CreateExternalDownloader(url);
            downloader.SetHeader("Authorization", GetAuthorization());
            return downloader;
        }

        public IExternalUploader CreateExternalUploader(string url)
        {
            var uploader = ExternalManager.ExternalTransfer.CreateExternalUploader(url);
            uploader.SetHeader("Authorization", GetAuthorization());
            return uploader;
        }

        private void Authorize(TaskCompletionSource<VoidTaskResult> tcs, string requestToken)
        {
            var token = FormValues.Get(requestToken, "oauth_token");
            var tokenSecret = FormValues.Get(requestToken, "oauth_token_secret");

            // Inside the tcs's guard: this runs posted to the caller's context.
            Task.Factory.StartNewTCS<Uri>(tcsUri =>
            {
                var uri = new Uri(_config.authURL + "?oauth_token=" + Uri.EscapeDataString(token)
                    + "&oauth_callback=" + Uri.EscapeDataString(_config.callbackURL + _callbackQuery)
                    + (_authQuery == null ? null : "&" + _authQuery));
                ProcessRequestURL(ref uri);
                _authHandler.WebAuthenticate(uri, new Uri(_config.callbackURL), new Uri(_config.denyURL), _config.width, _config.height, _config.flag).CompleteWithTCS(tcsUri);
            }).ContinueWithTCS(tcs, result =>
            {
                if (result.AbsoluteUri.StartsWith(new Uri(_config.denyURL).AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                {
                    tcs.TrySetCanceled();
                    return;
                }

                GetToken(_config.accessURL, token, tokenSecret).ContinueWithTCS(tcs, accessToken =>
                {
                    if (!LoadToken(accessToken))
                        throw new UnauthorizedAccessException(accessToken);
                    _authHandler.RefreshToken = accessToken;
                    tcs.TrySetResult();
                });
            });
        }

        /// <summary>
        /// POSTs to a token URL and completes with the form-encoded reply.
        /// </summary>
        private Task<string> GetToken(string url, string token, string tokenSecret)
        {
            var req = WebRequest.CreateHttp(url);
            req.Method = "POST";
            req.ContentLength = 0;
            req.Headers[HttpRequestHeader.Authorization] = GetAuthorization(token, tokenSecret);
            return req.GetStringResponse();
        }

        private bool LoadToken(string accessToken)
        {
            if (accessToken == null)
                return false;
            _token = FormValues.Get(accessToken, "oauth_token");
            _tokenSecret = FormValues.Get(accessToken, "oauth_token_secret");
            return _token != null && _tokenSecret != null;
        }

        private string GetAuthorization()
        {
            if (_token == null)
                throw new UnauthorizedAccessException();
            return GetAuthorization(_token, _tokenSecret);
        }

        private string GetAuthorization(string token, string tokenSecret)
        {
            var signature = Uri.EscapeDataString(_config.consumerSecret) + "&" + (tokenSecret == null ? null : Uri.EscapeDataString(tokenSecret));
            return "OAuth oauth_version=\"1.0\", oauth_signature_method=\"PLAINTEXT\""
                + ", oauth_consumer_key=\"" + Uri.EscapeDataString(_config.consumerKey) + "\""
                + (token == null ? null : ", oauth_token=\"" + Uri.EscapeDataString(token) + "\"")
                + ", oauth_signature=\"" + Uri.EscapeDataString(signature) + "\"";
        }
    }
}
