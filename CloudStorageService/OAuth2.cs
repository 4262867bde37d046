/*
 * Authorizes calls with OAuth 2.0 bearer tokens got by the authorization-code grant and renewed by
 * the refresh-token grant. Login tries the stored refresh token first and falls back to WebLogin,
 * which shows the authorize URL through the handler on the caller's context and trades the
 * returned code for tokens. RequestToken alone writes the access token and its validity window,
 * under _lock, and saves any new refresh token in the handler. The Execute methods go through
 * AccessTokenTask, which starts or joins a refresh when the token is missing or stale before
 * running the caller's action.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using CloudStorageService.Tools;

namespace CloudStorageService.OAuth2
{
    public class OAuth2Config
    {
        /// <summary>
        /// extraAuthParam is concatenated to the authorize URL without escaping, so it must already
        /// be encoded and begin with '&amp;'.
        /// </summary>
        internal readonly string authURL, tokenURL, redirectURL, callbackURL, clientId, clientSecret, extraAuthParam;
        /// <summary>
        /// Joined with single spaces into one scope parameter, e.g. {"a","b"} gives scope=a%20b.
        /// </summary>
        internal readonly string[] scopes;
        /// <summary>
        /// Passed unchanged to the handler's WebAuthenticate along with the authorize and callback
        /// URLs.
        /// </summary>
        internal readonly int width, height;
        internal readonly bool flag;

        /// <param name="redirectURL">the out-of-band approval page the code is read from, or null</param>
        /// <param name="callbackURL">the redirect_uri; the code arrives as its ?code=</param>
        /// <param name="extraAuthParam">appended as is to the authorize URL ("&amp;a=b")</param>
        public OAuth2Config(string authURL, string tokenURL, string redirectURL, string callbackURL, string clientId,
                            string clientSecret, string[] scopes, string extraAuthParam, int width, int height, bool flag)
        {
            this.authURL = authURL;
            this.tokenURL = tokenURL;
            this.redirectURL = redirectURL;
            this.callbackURL = callbackURL;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.scopes = scopes;
            this.extraAuthParam = extraAuthParam;
            this.width = width;
            this.height = height;
            this.flag = flag;
        }
    }

    /// <summary>
    /// OAuth 2.0 (authorization code) client base. The refresh token is kept in the handler's
    /// RefreshToken; the access token is kept for 90% of its lifetime and then refreshed.
    /// </summary>
    public abstract class OAuth2Service
    {
        /// <summary>
        /// Shape of the token endpoint's JSON reply, using the standard field names; expires_in is
        /// in seconds and stays 0 if absent, and refresh_token is null when the reply omits it.
        /// </summary>
        [DataContract]
        class TokenResponse
        {
            [DataMember] public string access_token;
            [DataMember] public int expires_in;
            [DataMember] public string refresh_token;
        }

        /// <summary>
        /// Built once and shared by every RequestToken call.
        /// </summary>
        private static readonly DataContractJsonSerializer TokenSerializer = new DataContractJsonSerializer(typeof(TokenResponse));

        private readonly IAuthHandler _authHandler;
        private readonly OAuth2Config _config;
        /// <summary>
        /// Guards _accessToken, the validity window and _refreshTask between concurrent requests
        /// and the arriving token reply.
        /// </summary>
        private readonly object _lock = new object();

        private string _accessToken;
        /// <summary>
        /// Environment.TickCount milliseconds at which the current access token was received and
        /// after which it counts as stale.
        /// </summary>
        private int _tokenValidStart;
        private int _tokenValidEnd;
        /// <summary>
        /// The most recent refresh started by AccessTokenTask, reused by later requests while it is
        /// still running.
        /// </summary>
        private Task _refreshTask;

        protected OAuth2Service(IAuthHandler authHandler, OAuth2Config config)
        {
            _authHandler = authHandler;
            _config = config;
        }

        /// <summary>
        /// Logs in with the stored refresh token; without one, or if it is refused, through the
        /// handler's web step and the code it yields. No code in the reached URL cancels.
        /// </summary>
        protected Task Login()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // The web step runs on the context that called Login.
                var webLoginAction = SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(WebLogin);

                // A stored refresh token is tried first, so the user sees the web step only when
                // there is none or using it fails.
                var refreshToken = _authHandler.RefreshToken;
                if (refreshToken == null)
                {
                    webLoginAction(tcs);
                    return;
                }

                RequestToken("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken)).ContinueWithTCSTask(tcs, task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            tcs.TrySetResult();
                            break;
                        // Any fault, not only a refusal, falls back to the web step; a cancelled
                        // refresh cancels the login without showing it.
                        case TaskStatus.Faulted:
                            var exception = task.Exception;
                            webLoginAction(tcs);
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                });
            });
        }

        /// <summary>
        /// Revokes the refresh token (best effort), then forgets both tokens.
        /// </summary>
        protected Task Logout()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var refreshToken = _authHandler.RefreshToken;
                // The access token is dropped before revoking; the stored refresh token stays
                // until the revoke has finished.
                _accessToken = null;
                (refreshToken == null ? Task.Factory.CompletedTask() : RevokeRefreshToken(refreshToken)).ContinueWithTCSTask(tcs, task =>
                {
                    // Runs whatever the revoke's outcome, so a failed or cancelled revoke still
                    // clears the stored token and the logout succeeds.
                    _authHandler.RefreshToken = null;
                    tcs.TrySetResult();
                });
            });
        }

        /// <summary>
        /// Does nothing by default; an override returns a task for the service's revoke call, and
        /// Logout ignores how that task ends.
        /// </summary>
        protected virtual Task RevokeRefreshToken(string refreshToken)
        {
            return Task.Factory.CompletedTask();
        }

        /// <summary>
        /// Runs action with a request to url carrying "Authorization: Bearer" and a valid access token.
        /// </summary>
        public Task<T> HttpExecute<T>(string url, Action<TaskCompletionSource<T>, HttpWebRequest> action)
        {
            // The action must complete tcs itself; the token is read only after AccessTokenTask
            // has made sure it is current.
            return AccessTokenTask<T>(tcs =>
            {
                var req = WebRequest.CreateHttp(url);
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + _accessToken;
                action(tcs, req);
            });
        }

        public Task<T> ExternalDownloaderExecute<T>(string url, Action<TaskCompletionSource<T>, IExternalDownloader> action)
        {
            return AccessTokenTask<T>(tcs =>
            {
                var downloader = ExternalManager.ExternalTransfer.CreateExternalDownloader(url);
                downloader.SetHeader("Authorization", "Bearer " + _accessToken);
                action(tcs, downloader);
            });
        }

        public Task<T> ExternalUploaderExecute<T>(string url, Action<TaskCompletionSource<T>, IExternalUploader> action)
        {
            return AccessTokenTask<T>(tcs =>
            {
                var uploader = ExternalManager.ExternalTransfer.CreateExternalUploader(url);
                uploader.SetHeader("Authorization", "Bearer " + _accessToken);
                action(tcs, uploader);
            });
        }

        private Task<T> AccessTokenTask<T>(Action<TaskCompletionSource<T>> action)
        {
            return Task<T>.Factory.StartNewTCS<T>(tcs =>
            {
                Task refreshTask = null;
                lock (_lock)
                {
                    var tickCount = Environment.TickCount; //for overflow
                    // Stale when missing, before its start tick, or at or past its end tick.
                    // Subtracting before comparing stays right when TickCount wraps: with start
                    // 2147482647 and end wrapped to -2144244649, at tick 2147483000 tick - end
                    // wraps to -3239647, so the token is still valid, whereas tick >= end would
                    // call it stale.
                    if (_accessToken == null || tickCount - _tokenValidStart < 0 || tickCount - _tokenValidEnd >= 0)
                    {
                        var refreshToken = _authHandler.RefreshToken;
                        // No refresh token means Login never succeeded or Logout has run; the
                        // request fails without contacting the server.
                        if (refreshToken == null)
                        {
                            tcs.TrySetException(new UnauthorizedAccessException());
                            return;
                        }

                        // One refresh serves every request waiting for it.
                        if (_refreshTask == null || _refreshTask.IsCompleted)
                            _refreshTask = RequestToken("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken));
                        // Copied out so the wait for the refresh happens after the lock is
                        // released.
                        refreshTask = _refreshTask;
                    }
                }

                // If the refresh fails or is cancelled, ContinueWithTCS passes that outcome to tcs
                // and action never runs.
                if (refreshTask == null)
                    action(tcs);
                else
                    refreshTask.ContinueWithTCS(tcs, () => action(tcs));
            });
        }

        /// <summary>
        /// Reached through the dispatcher made in Login, so it runs on the caller's context; tcs is
        /// the login's completion source.
        /// </summary>
        private void WebLogin(TaskCompletionSource<VoidTaskResult> tcs)
        {
            Task.Factory.StartNewTCS<Uri>(tcsUri =>
            {
                var authUri = new Uri(_config.authURL + "?response_type=code&client_id=" + Uri.EscapeDataString(_config.clientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(_config.callbackURL)
                    + "&scope=" + Uri.EscapeDataString(string.Join(" ", _config.scopes)) + _config.extraAuthParam);
                // Without a redirectURL no approval page is handed to WebAuthenticate; with one,
                // the code may be read from that page's URL.
                var approvalUri = _config.redirectURL == null ? null : new Uri(_config.redirectURL);
                _authHandler.WebAuthenticate(authUri, new Uri(_config.callbackURL), approvalUri, _config.width, _config.height, _config.flag).CompleteWithTCS(tcsUri);
            }).ContinueWithTCS(tcs, result =>
            {
                // The approval page may carry the code escaped inside another parameter.
                var code = FormValues.Get(Uri.UnescapeDataString(result.Query), "code");
                // A reached URL without a code cancels the login rather than faulting it.
                if (code == null)
                {
                    tcs.TrySetCanceled();
                    return;
                }

                // The code is sent with the same redirect_uri used in the authorize URL; the login
                // completes once RequestToken has stored the tokens.
                RequestToken("grant_type=authorization_code&code=" + Uri.EscapeDataString(code) + "&redirect_uri=" + Uri.EscapeDataString(_config.callbackURL))
                    .ContinueWithTCS(tcs, () => tcs.TrySetResult());
            });
        }

        /// <summary>
        /// POSTs a grant to the token URL and keeps the tokens it answers. A refusal (an HTTP
        /// error reply) becomes UnauthorizedAccessException.
        /// </summary>
        private Task RequestToken(string grant)
        {
            // Created outside the guarded action, so an invalid tokenURL throws from RequestToken
            // itself; each caller here runs it inside a StartNewTCS or ContinueWithTCS action
            // whose guard turns that into a fault.
            var req = WebRequest.CreateHttp(_config.tokenURL);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            return Task.Factory.StartNewTCS(tcs =>
            {
                // Client credentials go in the form body after the grant, e.g.
                // "grant_type=refresh_token&refresh_token=r&client_id=c&client_secret=s".
                var body = grant + "&client_id=" + Uri.EscapeDataString(_config.clientId) + "&client_secret=" + Uri.EscapeDataString(_config.clientSecret);
                req.SetStringBody(body).ContinueWithTCS(tcs, () =>
                {
                    req.GetJsonResponse<TokenResponse>(TokenSerializer).ContinueWithExceptionHandlerTCS(tcs, token =>
                    {
                        lock (_lock)
                        {
                            _accessToken = token.access_token;
                            _tokenValidStart = Environment.TickCount;
                            // expires_in seconds times 900 ms keeps the token for 90% of its life,
                            // e.g. 3600 s gives 3,240,000 ms (54 minutes); the int sum may wrap
                            // like TickCount, which the staleness check tolerates.
                            _tokenValidEnd = _tokenValidStart + token.expires_in * 900;
                        }
                        // A reply without a refresh token keeps the stored one.
                        if (token.refresh_token != null)
                            _authHandler.RefreshToken = token.refresh_token;
                        tcs.TrySetResult();
                    }, (tcs1, exception) =>
                    {
                        var webException = exception.InnerException as WebException;
                        // A WebException carrying a response means the server answered with an
                        // HTTP error, taken as a refusal; network, parse and other faults pass on
                        // as their original exceptions.
                        if (webException != null && webException.Response is HttpWebResponse)
                            tcs1.TrySetException(new UnauthorizedAccessException(webException.Message, webException));
                        else
                            tcs1.TrySetException(exception.InnerExceptions);
                    });
                });
            });
        }
    }
}
