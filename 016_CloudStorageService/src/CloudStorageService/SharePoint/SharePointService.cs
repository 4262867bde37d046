/*
 * Logs a user in to a SharePoint site, keeps the session in shared fields, and prepares HTTP
 * requests against that session. Login first tries the refresh token stored by the auth handler
 * and falls back to a credentials dialog. A site whose host ends in ".sharepoint.com" is treated
 * as SharePoint Online and also needs a cookie container; any other site uses the access token
 * alone. The stored token is the site URL, access token and web URL joined with "|" and read back
 * as three fields. AccessTokenTask runs a silent re-login before a request whenever the session
 * state is missing or the FedAuth cookie has expired.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CloudStoragePicker.SharePoint;
using CloudStorageService.Util;

namespace CloudStorageService.SharePoint {
    internal class SharePointService : ICloudService {
        private readonly IAuthHandler _authHandler;
        /// <summary>
        /// Site URL, web URL, access token and cookie container are written only after a successful
        /// login, and AccessTokenTask reads them on every request; Logout clears them all.
        /// </summary>
        internal string _siteUrl;
        internal string _webFullUrl;
        internal string _accessToken;
        /// <summary>
        /// Set only on the SharePoint Online paths, so it stays null for other sites.
        /// </summary>
        internal CookieContainer _cookieContainer;

        /// <summary>
        /// Recomputed from the site URL at each login attempt, before the login completes;
        /// AccessTokenTask uses it to decide whether a cookie is required.
        /// </summary>
        internal bool _isSharePointOnline;

        public SharePointService(IAuthHandler authHandler) {
            _authHandler = authHandler;
        }

        /// <summary>
        /// Uses the stored refresh token if there is one and falls back to the dialog when that
        /// login faults; a cancelled login cancels the returned task. This path does not write the
        /// refresh token back to the auth handler.
        /// </summary>
        public Task Login() {
            return Task.Factory.StartNewTCS(tcs => {
                // Built once so that both branches and the no-token case can open the same dialog
                // flow against the outer completion source.
                var showAuthAction = new Action<TaskCompletionSource<VoidTaskResult>>(ShowAuth).CreateAction();
                var refreshToken = _authHandler.RefreshToken;
                if (refreshToken != null) {
                    // Only the site URL and access token are used here; the web URL is fetched
                    // again by the login call.
                    var token = TokenFields.Split(refreshToken, 3);
                    var siteUrl = token[0];
                    var accessToken = token[1];
                    _isSharePointOnline = CheckSharePointOnlineUrl(siteUrl);

                    if (_isSharePointOnline) {
                        SharePointOnlineAuth.GetCookie(siteUrl, accessToken)
                                            .ContinueWithTCS(tcs, cookie => {
                                                                  // May change the scheme to https before the login
                                                                  // request is sent.
                                                                  siteUrl = FormatSiteUrl(siteUrl, cookie);
                                                                  SharePointAPI.Login(siteUrl, accessToken, cookie, true)
                                                                               .ContinueWithTCSTask(tcs,
                                                                                                    task => {
                                                                                                         switch (task.Status) {
                                                                                                             case TaskStatus.RanToCompletion:
                                                                                                                 // All four fields are assigned together, and only
                                                                                                                 // when the login ran to completion.
                                                                                                                 _siteUrl = siteUrl;
                                                                                                                 _webFullUrl = task.Result;
                                                                                                                 _accessToken = accessToken;
                                                                                                                 _cookieContainer = cookie;
                                                                                                                 tcs.TrySetResult();
                                                                                                                 break;
                                                                                                             case TaskStatus.Faulted:
                                                                                                                 var ex = task.Exception;
                                                                                                                 // The fault is not passed to the caller; the user
                                                                                                                 // gets the dialog instead and Login completes from
                                                                                                                 // that.
                                                                                                                 showAuthAction.Invoke(tcs);
                                                                                                                 break;
                                                                                                             case TaskStatus.Canceled:
                                                                                                                 tcs.TrySetCanceled();
                                                                                                                 break;
                                                                                                         }
                                                                                                     });
                                                              });
                    } else {
                        SharePointAPI.Login(siteUrl, accessToken)
                                     .ContinueWithTCSTask(tcs,
                                                          task => {
                                                              switch (task.Status) {
                                                                  case TaskStatus.RanToCompletion:
                                                                      // The cookie container is left as it is, because
                                                                      // this non-Online path does not use one.
                                                                      _siteUrl = siteUrl;
                                                                      _webFullUrl = task.Result;
                                                                      _accessToken = accessToken;
                                                                      tcs.TrySetResult();
                                                                      break;
                                                                  case TaskStatus.Faulted:
                                                                      var ex = task.Exception;
                                                                      showAuthAction.Invoke(tcs);
                                                                      break;
                                                                  case TaskStatus.Canceled:
                                                                      tcs.TrySetCanceled();
                                                                      break;
                                                              }
                                                          });
                    }
                } else {
                    showAuthAction.Invoke(tcs);
                }
            });
        }

        /// <summary>
        /// The dialog uses LoginWithUsernameAndPassword to check what the user enters, and the
        /// joined token it returns is handed to CompleteLogin, which stores it.
        /// </summary>
        private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs) {
            _authHandler.DialogAuthenticate(LoginWithUsernameAndPassword)
                        .ContinueWithTCS(tcs,
                                         authData => {
                                             CompleteLogin(tcs, authData);
                                         });
        }

        /// <summary>
        /// Expects three entries in this order: site URL, username and password. Any other shape
        /// throws at once rather than faulting the task.
        /// </summary>
        private Task<string> LoginWithUsernameAndPassword(string[] loginData, CancellationToken cancellationToken) {
            if (loginData == null || loginData.Length != 3) throw new ArgumentException();
            // The entered URL may be a full page address pasted from a browser, so it is cut back
            // to the site root first.
            var siteUrl = ParseSiteUrl(loginData[0]);
            var username = loginData[1];
            var password = loginData[2];
            return Task<string>.Factory.StartNewTCS(tcs => {
                _isSharePointOnline = CheckSharePointOnlineUrl(siteUrl);
                var accessToken = username.Replace("\\", ":") + ":" + password;

                if (_isSharePointOnline) {
                    SharePointOnlineAuth.GetCookie(siteUrl, accessToken)
                                        .ContinueWithTCS(tcs, cookie => {
                                                                  siteUrl = FormatSiteUrl(siteUrl, cookie);
                                                                  SharePointAPI.Login(siteUrl, accessToken, cookie, true)
                                                                               .ContinueWithTCS(tcs,
                                                                                                (webFullUrl) => {
                                                                                                    _siteUrl = siteUrl;
                                                                                                    _webFullUrl = webFullUrl;
                                                                                                    _accessToken = accessToken;
                                                                                                    _cookieContainer = cookie;
                                                                                                    // Returns "siteUrl|accessToken|webFullUrl", using
                                                                                                    // the possibly https site URL, so the stored token
                                                                                                    // matches what was used to log in.
                                                                                                    tcs.TrySetResult(siteUrl + "|" + accessToken + "|" + webFullUrl);
                                                                                                });
                                                              });
                } else {
                    SharePointAPI.Login(siteUrl, accessToken)
                                 .ContinueWithTCS(tcs,
                                                  (webFullUrl) => {
                                                      // The access token is not set in this branch;
                                                      // CompleteLogin assigns it from the returned string.
                                                      _siteUrl = siteUrl;
                                                      _webFullUrl = webFullUrl;
                                                      tcs.TrySetResult(siteUrl + "|" + accessToken + "|" + webFullUrl);
                                                  });
                }
            });
        }

        /// <summary>
        /// Matches on the host suffix only, so "team.sharepoint.com" is Online but a bare
        /// "sharepoint.com" is not. The Uri constructor throws on a relative or malformed URL.
        /// </summary>
        private static bool CheckSharePointOnlineUrl(string siteUrl) {
            var uri = new Uri(siteUrl);
            // The suffix test is case-sensitive.
            if (uri.Host.EndsWith(".sharepoint.com")) return true;
            return false;
        }

        /// <summary>
        /// Trims known page suffixes so a pasted browser address becomes a site URL. The checks run
        /// in order and the first match wins; matching ignores case.
        /// </summary>
        private static string ParseSiteUrl(string siteUrl) {
            const StringComparison comparison = StringComparison.OrdinalIgnoreCase;
            var layouts = siteUrl.IndexOf("_layouts/", comparison);
            if (layouts != -1 && siteUrl.Contains(".aspx")) return siteUrl.Substring(0, layouts);

            int length;

            length = siteUrl.IndexOf("SitePages/Home.aspx", comparison);
            if (length != -1) return siteUrl.Substring(0, length);

            length = siteUrl.IndexOf("/Forms/AllItems.aspx", comparison);
            if (length != -1) {
                length = siteUrl.Substring(0, length).LastIndexOf("/");
                return siteUrl.Substring(0, length + 1);
            }

            length = siteUrl.IndexOf("/DraftApps/AllItems.aspx", comparison);
            if (length != -1) {
                length = siteUrl.Substring(0, length).LastIndexOf("/");
                return siteUrl.Substring(0, length + 1);
            }

            // An Online URL with none of the suffixes above is reduced to the scheme and host, so
            // any subsite path is dropped.
            if (CheckSharePointOnlineUrl(siteUrl)) {
                var uri = new Uri(siteUrl);
                return uri.Scheme + "://" + uri.Host + "/";
            }

            // Other on-premises URLs are kept exactly as entered.
            return siteUrl;
        }

        private static string FormatSiteUrl(string siteUrl, CookieContainer cookie) {
            var formattedSiteUrl = siteUrl;
            var cookies = cookie.GetCookies(SharePointAPI.FixUriForCookies(siteUrl));
            if (cookies.Count == 0) {
                formattedSiteUrl = formattedSiteUrl.Replace("http://", "https://");
            }

            return formattedSiteUrl;
        }

        /// <summary>
        /// Splits the joined token, writes the three session fields, and stores the re-joined token
        /// with the auth handler, so the stored token always has the same three-field form. The
        /// cookie container and Online flag are left unchanged.
        /// </summary>
        private void CompleteLogin(TaskCompletionSource<VoidTaskResult> tcs, string refreshToken) {
            var token = TokenFields.Split(refreshToken, 3);
            _siteUrl = token[0];
            _accessToken = token[1];
            _webFullUrl = token[2];
            _authHandler.RefreshToken = _siteUrl + "|" + _accessToken + "|" + _webFullUrl;
            tcs.TrySetResult();
        }

        /// <summary>
        /// Re-logs in from the stored token without showing a dialog. With no stored token it
        /// returns an already faulted task. On Online sites it fetches a new cookie and stores a
        /// rebuilt token. On other sites it checks the credentials and then stores the old token
        /// again, ignoring the returned web URL.
        /// </summary>
        private Task LoginSilent() {
            var refreshToken = _authHandler.RefreshToken;
            if (refreshToken == null) return Task.Factory.FaultedTask(new UnauthorizedAccessException());
            return Task.Factory.StartNewTCS(tcs => {
                var token = TokenFields.Split(refreshToken, 3);
                _isSharePointOnline = CheckSharePointOnlineUrl(token[0]);

                if (_isSharePointOnline) {
                    var siteUrl = token[0];
                    var accessToken = token[1];
                    SharePointOnlineAuth.GetCookie(siteUrl, accessToken)
                                        .ContinueWithTCS(tcs, cookie => {
                                                                  siteUrl = FormatSiteUrl(siteUrl, cookie);
                                                                  SharePointAPI.Login(siteUrl, accessToken, cookie, true)
                                                                               .ContinueWithTCS(tcs,
                                                                                                webFullUrl => {
                                                                                                    // Stored before CompleteLogin, which sets the
                                                                                                    // remaining fields and completes the task.
                                                                                                    _cookieContainer = cookie;
                                                                                                    refreshToken = siteUrl + "|" +
                                                                                                                   accessToken + "|" + webFullUrl;
                                                                                                    // The rebuilt token picks up an https switch and the
                                                                                                    // fresh web URL.
                                                                                                    CompleteLogin(tcs, refreshToken);
                                                                                                });
                                                              });
                } else
                    SharePointAPI.Login(token[0], token[1])
                                 .ContinueWithTCS(tcs,
                                                  webFullUrl => { CompleteLogin(tcs, refreshToken); });
            });
        }

        /// <summary>
        /// Also clears the stored refresh token, so the next Login goes straight to the dialog.
        /// </summary>
        public Task Logout() {
            _accessToken = null;
            _cookieContainer = null;
            _siteUrl = null;
            _webFullUrl = null;
            _authHandler.RefreshToken = null;
            _isSharePointOnline = false;
            return Task.Factory.CompletedTask();
        }

        /// <summary>
        /// The given url is appended to the site URL with no separator, so it must be relative to
        /// the site root in the form the site URL expects.
        /// </summary>
        internal Task<HttpWebRequest> CreateHttp(string url) {
            return AccessTokenTask((siteUrl, accessToken, cookieContainer, isSharePointOnline) => SharePointAPI.CreateHttp(siteUrl + url, accessToken,
                                                                                                                            cookieContainer, isSharePointOnline));
        }

        /// <summary>
        /// Runs the action with the current session values, re-logging in silently first when
        /// needed. The action then reads the fields as LoginSilent left them. A failed silent login
        /// is passed on through the returned task.
        /// </summary>
        private Task<T> AccessTokenTask<T>(Func<string, string, CookieContainer, bool, T> action) {
            return Task<T>.Factory.StartNewTCS(tcs => {
                // Checked on its own first because the next condition dereferences the cookie
                // container.
                if (_isSharePointOnline && _cookieContainer == null) {
                    LoginSilent()
                        .ContinueWithTCS(tcs, () => { tcs.TrySetResult(action(_siteUrl, _accessToken, _cookieContainer, _isSharePointOnline)); });
                } else if (_isSharePointOnline && (_cookieContainer.GetCookies(SharePointAPI.FixUriForCookies(_siteUrl))["FedAuth"] == null || DateTime.Now > _cookieContainer.GetCookies(SharePointAPI.FixUriForCookies(_siteUrl))["FedAuth"].Expires) || _accessToken == null || _siteUrl == null || _webFullUrl == null) {
                    LoginSilent()
                        .ContinueWithTCS(tcs, () => { tcs.TrySetResult(action(_siteUrl, _accessToken, _cookieContainer, _isSharePointOnline)); });
                } else {
                    // Fast path: the session looks valid, so the action runs with no network round
                    // trip.
                    tcs.TrySetResult(action(_siteUrl, _accessToken, _cookieContainer, _isSharePointOnline));
                }

            });
        }

        /// <summary>
        /// Reports only Documents, even though GetKnownFolder also accepts Libraries.
        /// </summary>
        public KnownFolderKey SupportedFolders { get { return KnownFolderKey.Documents; } }

        public Task<CloudAccountInfo> GetAccountInfo() {
            return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs => {
                // Passes this service along with the call, so the request can be built from the
                // current session.
                SharePointAPI.GetAccountInfo(this)
                             .ContinueWithTCS(tcs, userInfo => {
                                                       var user = userInfo.userBody.userInfoResponse.userInfoResult.userItem.user;
                                                       // Country and group are not filled for SharePoint.
                                                       // The admin label is chosen only when isSiteAdmin is
                                                       // exactly "True", case-sensitive.
                                                       tcs.TrySetResult(new CloudAccountInfo {
                                                                                                 userName = user.loginName,
                                                                                                 email = user.email,
                                                                                                 countryId = string.Empty,
                                                                                                 groupName = string.Empty,
                                                                                                 userId = user.userId,
                                                                                                 accountType = user.isSiteAdmin == "True"
                                                                                                                   ? Resources.SHAREPOINT_ADMIN_ACCOUNT
                                                                                                                   : Resources.SHAREPOINT_USER_ACCOUNT
                                                                                             });
                                                   });
            });
        }

        /// <summary>
        /// Documents and Libraries both map to the same root folder with a null id. Any other key
        /// throws synchronously instead of returning a faulted task.
        /// </summary>
        public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key) {
            ICloudFolder folder;
            switch (key) {
                case KnownFolderKey.Documents:
                case KnownFolderKey.Libraries:
                    folder = new SharePointFolder("SharePoint", (string)null, null, this);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
            }
            return Task<ICloudFolder>.Factory.CompletedTask(folder);
        }

        /// <summary>
        /// Only wraps the id; nothing is fetched here, so an unknown id fails only when the file is
        /// used.
        /// </summary>
        public ICloudFile GetFileById(string fileId, string filename = null) {
            return new SharePointFile(fileId, filename, null, this);
        }

        /// <summary>
        /// Same as GetFileById: no request is made and there is no parent folder.
        /// </summary>
        public ICloudFolder GetFolderById(string folderId, string foldername = null) {
            return new SharePointFolder(folderId, foldername, null, this);
        }

        /// <summary>
        /// Throws directly rather than returning a faulted task, so callers need a synchronous
        /// catch.
        /// </summary>
        public Task<CloudQuota> GetQuota() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Advertises read-write access and resumable downloads.
        /// </summary>
        public CloudCapability GetCapability() {
            return CloudCapability.ReadWrite | CloudCapability.ResumeDownload;
        }

        /// <summary>
        /// Throws synchronously, the same as GetQuota.
        /// </summary>
        public Task<long> GetMaxUploadSize() {
            throw new NotSupportedException();
        }
    }
}
