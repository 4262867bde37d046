/*
 * Wraps each ZipShare HTTP endpoint as a call that returns a Task. Sign-in, sign-up and
 * server-info requests are built here, with the client ids in the query string. The other calls go
 * through ZipShareService.HttpExecute with a URL prefix that ends in '?' or '&', so that an
 * access-token pair can follow. Every call completes its TaskCompletionSource with the
 * deserialized JSON, or hands the fault to HandleException. HandleException turns web, HTTP-status
 * and IO errors into the Cloud exception types. The serializers are built once and shared by all
 * calls.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZipShare
{
    internal static class ZipShareAPI
    {
        /// <summary>
        /// The server's address, read from the settings when the class is first used.
        /// </summary>
        private static readonly string Www = ServiceSettings.Address("ZipShare.www.zipshare.com", "https://www.zipshare.com");

        /// <summary>
        /// Static initializers run in textual order, so Www is already set when these URLs are
        /// concatenated. Moving them above Www would leave them without the server address.
        /// </summary>
        private static readonly string ZipShareAuthorizeURL = Www + "/api/v2/auth/authorize";
        private static readonly string ZipShareSignupURL = Www + "/api/v2/auth/signup";
        private static readonly string ZipShareGetServerInfoURL = Www + "/api/v2/server/info";
        private static readonly string ZipShareLogoutURL = Www + "/api/v2/auth/revoke";

        private static readonly string ZipShareGetUserInfoURL = Www + "/api/v2/users/me";
        private static readonly string ZiPShareUpgradeURL = Www + "/api/v2/users/upgrade";


        private static readonly string ZipShareUploadURL = Www + "/api/v2/item/upload";
        private static readonly string ZipShareGetSharedFileListURL = Www + "/api/v2/item/list";
        private static readonly string ZipShareDownLoadFileURL = Www + "/api/v2/item/content";
        private static readonly string ZipShareRenameFileURL = Www + "/api/v2/item/rename";
        private static readonly string ZipShareDeleteFileURL = Www + "/api/v2/item";

        /// <summary>
        /// This is a composite format string with two placeholders. Unlike the fields above, it
        /// does not start from Www, so the settings address does not change it.
        /// </summary>
        internal const string ZipShareShareURL = "http://zipshare.blob.core.windows.net/{0}/{1}";

        /// <summary>
        /// One DataContractJsonSerializer is built per type and reused by every request. Each
        /// GetJsonResponse call is given the one for its expected result.
        /// </summary>
        private static readonly DataContractJsonSerializer AuthInfoSerializer = new DataContractJsonSerializer(typeof(AuthorizationInfo));
        private static readonly DataContractJsonSerializer UserInfoSerializer = new DataContractJsonSerializer(typeof(UserInfo));
        private static readonly DataContractJsonSerializer ServerInfoSerializer = new DataContractJsonSerializer(typeof(ServerInfo));
        private static readonly DataContractJsonSerializer UpgradeOfferSerializer = new DataContractJsonSerializer(typeof(UpgradeOffer));

        private static readonly DataContractJsonSerializer FileInfoSerializer = new DataContractJsonSerializer(typeof(FileInfo));
        private static readonly DataContractJsonSerializer FileListSerializer=new DataContractJsonSerializer(typeof(FileList));

        /// <summary>
        /// Only HandleException uses this, to read the server's JSON error body.
        /// </summary>
        private static readonly DataContractJsonSerializer ErrorSerializer = new DataContractJsonSerializer(typeof(Error));


        /// <summary>
        /// 登录API
        /// </summary>
        /// <param name="src">源客户端id</param>
        /// <param name="srcid">应用id</param>
        /// <param name="authkey">若已有凭证（即自动登录凭证）则发起请求时提交此参数，如果时间未超过3天且凭证合法，则可获取临时授权码</param>
        /// <param name="email">请提供注册时的邮箱</param>
        /// <param name="appVersion">应用的版本</param>
        /// <returns></returns>
        public static Task<AuthorizationInfo> Login(string src,string srcid,string authkey,string email,string appVersion=null)
        {
            // Only appVersion is named; no password is sent on sign-in.
            var req = CreateAuthRequest(ZipShareAuthorizeURL, src, srcid, authkey, email,appVersion: appVersion);

            // StartNewTCS hands the lambda a completion source. The JSON continuation completes it
            // with the parsed AuthorizationInfo, and HandleException is passed as the fault
            // handler.
            return Task<AuthorizationInfo>.Factory.StartNewTCS(tcs =>
            {
                req.GetJsonResponse<AuthorizationInfo>(AuthInfoSerializer).ContinueWithExceptionHandlerTCS(tcs, authInfo =>
                {
                    tcs.TrySetResult(authInfo);
                }, HandleException);
            });
        }

        /// <summary>
        /// 注册API
        /// </summary>
        /// <param name="src">源客户端id</param>
        /// <param name="srcid">应用id</param>
        /// <param name="authkey">若已有凭证（即自动登录凭证）则发起请求时提交此参数，如果时间未超过3天且凭证合法，则可获取临时授权码</param>
        /// <param name="email">邮箱/昵称，即用户名</param>
        /// <param name="pwd">密码，6~32个字符</param>
        /// <returns></returns>
        public static Task<AuthorizationInfo> SignUp(string src,string srcid,string authkey,string email,string pwd)
        {
            // Email and authkey are query parameters, and appVersion is never sent on sign-up.
            var req = CreateAuthRequest(ZipShareSignupURL, src, srcid, authkey, email);

            return Task<AuthorizationInfo>.Factory.StartNewTCS(tcs =>
            {
                // The password goes in the form body, so it stays out of the URL.
                req.SetStringBody("password=" + EncodeQueryValue(pwd)).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    // The response is requested only after the body write has finished, because
                    // HttpWebRequest needs the body complete before it sends the request.
                    req.GetJsonResponse<AuthorizationInfo>(AuthInfoSerializer).ContinueWithExceptionHandlerTCS(tcs, authInfo =>
                    {
                        tcs.TrySetResult(authInfo);
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// 获取服务器信息API
        /// </summary>
        /// <param name="src">源客户端id</param>
        /// <param name="srcid">应用id</param>
        /// <returns></returns>
        public static Task<ServerInfo> GetServerInfo(string src,string srcid)
        {
            // Server info needs only the two client ids, so no authkey, email or version is added.
            var req = CreateAuthRequest(ZipShareGetServerInfoURL, src, srcid);

            return Task<ServerInfo>.Factory.StartNewTCS(tcs =>
            {
                req.GetJsonResponse<ServerInfo>(ServerInfoSerializer).ContinueWithExceptionHandlerTCS(tcs, serverInfo =>
                {
                    tcs.TrySetResult(serverInfo);
                }, HandleException);
            });
        }

        /// <summary>
        /// 获取用户空间登信息API.
        /// </summary>
        /// <param name="service">服务实例.</param>
        /// <returns></returns>
        public static Task<UserInfo> GetUserInfo(ZipShareService service)
        {
            // The prefix ends in '?' to match CreateHttp, which appends 'accessToken=' with no
            // separator.
            return service.HttpExecute<UserInfo>(ZipShareGetUserInfoURL+"?", (tcs, req) =>
                {
                    req.Method = "GET";
                    req.GetJsonResponse<UserInfo>(UserInfoSerializer).ContinueWithExceptionHandlerTCS(tcs, info =>
                    {
                        tcs.TrySetResult(info);
                    }, HandleException);
                });
        }

        /// <summary>
        /// Overload for when only a raw token is at hand. It builds the request itself instead of
        /// going through a service, and its failures still take the HandleException path.
        /// </summary>
        public static Task<UserInfo> GetUserInfo(string accessToken)
        {
            var req = (HttpWebRequest)WebRequest.Create(ZipShareGetUserInfoURL+"?accessToken=" + EncodeQueryValue(accessToken));
            req.Method = "GET";

            return Task<UserInfo>.Factory.StartNewTCS(tcs =>
                {
                    req.GetJsonResponse<UserInfo>(UserInfoSerializer).ContinueWithExceptionHandlerTCS(tcs, info =>
                    {
                        tcs.TrySetResult(info);
                    }, HandleException);
                });
        }



        /// <summary>
        /// 登出API.
        /// </summary>
        /// <param name="service">服务实例.</param>
        /// <returns></returns>
        public static Task Logout(ZipShareService service)
        {
            // The POST has an empty body. VoidTaskResult stands as the result type, and
            // CompleteWithExceptionHandlerTCS ends the source once the empty response arrives.
            return service.HttpExecute<VoidTaskResult>(ZipShareLogoutURL+"?", (tcs, req) =>
                {
                    req.Method = "POST";
                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }


        /// <summary>
        /// 获取用户升级信息.
        /// </summary>
        /// <returns>The upgrade info.</returns>
        /// <param name="service">服务实例.</param>
        public static Task<UpgradeOffer> GetUpgradeOffer(ZipShareService service)
        {
            // No Method is set here, so HttpWebRequest's default, GET, is used.
            return service.HttpExecute<UpgradeOffer>(ZiPShareUpgradeURL+"?", (tcs, req) =>
                {
                    req.GetJsonResponse<UpgradeOffer>(UpgradeOfferSerializer).ContinueWithExceptionHandlerTCS(tcs, upgradeOffer =>
                    {
                        tcs.TrySetResult(upgradeOffer);
                    }, HandleException);
                });
        }


        /// <summary>
        /// 文件上传API
        /// </summary>
        /// <param name="packageName">文件名称.</param>
        /// <param name="folderId">文件夹id</param>
        /// <param name="length">文件大小</param>
        /// <param name="cloudName">可选参数，若要上传到自己的云盘，请忽略，将文件上传到别人的云盘则需要提供该云盘名称,否则会返回authentication error</param>
        /// <param name="streamAction">要上传的流</param>
        /// <param name="service"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>The file upload.</returns>
        public static Task<FileInfo> UploadFile(string packageName,string folderId,long length,string cloudName, Func<long, Stream, Task> streamAction, ZipShareService service,CancellationToken cancellationToken)
        {
            // The file goes up as multipart form data. The token, the declared size and an
            // overwrite flag are plain fields, followed by a stream part named 'name' that carries
            // packageName and whose bytes streamAction writes.
            return service.HttpExecute<FileInfo>(ZipShareUploadURL+"?", (tcs, req) =>
                {
                    req.Method = "POST";
                    MultiPart.Part token = new MultiPart.ParameterPart("accessToken", service.AccessToken);
                    // Convert.ToString(length) gives the plain decimal size, for example
                    // "1048576". It is the same length that is given to the stream part below.
                    MultiPart.Part size = new MultiPart.ParameterPart("fileSize", Convert.ToString(length));
                    MultiPart.Part overwrite = new MultiPart.ParameterPart("overwrite", "true");
                    MultiPart.Part stream = new MultiPart.StreamActionPart("name", packageName, "application/octet-stream", length, streamAction);

                    // The JSON describing the stored file is read only after the multipart body
                    // has been written, and both steps take cancellationToken.
                    req.SetMultipart(new[] { token, size, overwrite, stream }, cancellationToken)
                                       .ContinueWithExceptionHandlerTCS(tcs, () =>
                                       {
                                           req.GetJsonResponse<FileInfo>(FileInfoSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, fileInfo =>
                                           {
                                               tcs.TrySetResult(fileInfo);
                                           }, HandleException);
                                       }, HandleException);
                });
        }

        /// <summary>
        /// 获取文件及文件夹列表
        /// </summary>
        /// <param name="service"></param>
        /// <param name="cloudName">目标云名称,为null则忽略</param>
        /// <param name="src">若设置为"ios"，返回的url已右转义（即http%3A%2F%2Fzipshare.blob.core.wind），方便ios的uri识别,为null则忽略</param>
        /// <returns></returns>
        public static Task<FileList> GetSharedFileList(ZipShareService service,string cloudName,string src)
        {
            // Each optional pair ends with '&', so the prefix stays ready for the access-token
            // pair. With cloudName "a b" and src null it becomes "?cloud=a%20b&". Empty strings
            // are not null, so they still add "cloud=&" and "src=&".
            var @params = new StringBuilder("?");
            if (cloudName != null)
            {
                @params.Append("cloud="+EncodeQueryValue(cloudName)+"&");
            }
            if (src != null)
            {
                @params.Append("src="+EncodeQueryValue(src)+"&");
            }

            return service.HttpExecute<FileList>(ZipShareGetSharedFileListURL + @params, (tcs, req) =>
                {
                    req.Method = "GET";
                    req.GetJsonResponse<FileList>(FileListSerializer).ContinueWithExceptionHandlerTCS(tcs, fileList =>
                    {
                        tcs.TrySetResult(fileList);
                    },HandleException);
                });
        }

        /// <summary>
        /// The item id goes in the query as Id, and GetStreamResponse passes the response to
        /// streamAction; no JSON is parsed.
        /// </summary>
        public static Task DownLoadFile(ZipShareService service,string id, Func<long, Stream, Task> streamAction, CancellationToken cancellationToken)
        {
            return service.HttpExecute<VoidTaskResult>(ZipShareDownLoadFileURL+"?Id=" + EncodeQueryValue(id) + "&", (tcs, req) =>
                {
                    req.Method = "GET";
                    req.GetStreamResponse( streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }

        /// <summary>
        /// Both the id and the new name travel in the query string of a POST with an empty body.
        /// The FileInfo the server returns for the renamed item becomes the result.
        /// </summary>
        public static Task<FileInfo> RenameFile(ZipShareService service, string fileId, string fileName)
        {
            return service.HttpExecute<FileInfo>(ZipShareRenameFileURL+"?Id=" + EncodeQueryValue(fileId) + "&name=" + EncodeQueryValue(fileName) + "&", (tcs, req) =>
                {
                    req.Method = "POST";
                    req.GetJsonResponse<FileInfo>(FileInfoSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }

        /// <summary>
        /// Uses the HTTP DELETE verb with the id in the query, and nothing is read from a
        /// successful response.
        /// </summary>
        public static Task DeleteFile(ZipShareService service, string fileId)
        {
            return service.HttpExecute<VoidTaskResult>(ZipShareDeleteFileURL+"?Id=" + EncodeQueryValue(fileId) + "&", (tcs, req) =>
                {
                    req.Method = "DELETE";
                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }


        private static HttpWebRequest CreateAuthRequest(string url,string src,string srcid,string authkey=null,string email=null,string appVersion=null)
        {
            var uriBuilder = new StringBuilder(url);
            uriBuilder.Append("?src=").Append(EncodeQueryValue(src));
            uriBuilder.Append("&srcid=").Append(EncodeQueryValue(srcid));
            if (authkey != null)
            {
                uriBuilder.Append("&authkey=").Append(EncodeQueryValue(authkey));
            }
            if (appVersion !=null)
            {
                uriBuilder.Append("&appVersion=").Append(EncodeQueryValue(appVersion));
            }
            if (email!=null)
            {
                uriBuilder.Append("&email=").Append(EncodeQueryValue(email));
            }

            var req = (HttpWebRequest)WebRequest.Create(uriBuilder.ToString());
            req.Method = "POST";
            // The body stays empty but for sign-up's password; the form content type is set
            // because the server expects it on POST.
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

            return req;
        }

        /// <summary>
        /// prefixUrlString must end in '?' or '&amp;', because the token pair is appended with no
        /// separator. For example, "…/item?Id=5&amp;" becomes "…/item?Id=5&amp;accessToken=tok".
        /// The HTTP method is left at its default.
        /// </summary>
        internal static HttpWebRequest CreateHttp(string prefixUrlString, string validAccessToken)
        {
            var urlString = prefixUrlString + "accessToken=" + EncodeQueryValue(validAccessToken);

            var request = (HttpWebRequest)HttpWebRequest.Create(urlString);
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

            return request;
        }

        /// <summary>
        /// Null becomes an empty value instead of reaching Uri.EscapeDataString. Other input is
        /// percent-encoded, so "a b&amp;c" becomes "a%20b%26c".
        /// </summary>
        private static string EncodeQueryValue(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Only the first inner exception of the fault is inspected. An HTTP error response is
        /// mapped from its JSON Error body, and a WebException without a response is mapped by its
        /// status. Anything else goes to HandleOtherException.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var webExecption = exception.InnerException as WebException;
            if (webExecption != null)
            {
                var response = webExecption.Response as HttpWebResponse;
                if (response != null)
                {
                    // A 502 is treated as lost connectivity. The response is disposed here because
                    // nothing else reads it on this path.
                    if (response.StatusCode == HttpStatusCode.BadGateway)
                    {
                        ((IDisposable)response).Dispose();
                        tcs.TrySetException(new CloudNoNetworkConnnectionException(webExecption));
                        return;
                    }
                    // The error body is parsed asynchronously. If that task does not run to
                    // completion, the original WebException is set instead, so the caller still
                    // receives a fault.
                    response.GetJsonResponse<Error>(ErrorSerializer).IgnoreExceptions()
                        .ContinueWith(task =>
                        {
                            if (task.Status == TaskStatus.RanToCompletion)
                            {
                                var error = task.Result;
                                tcs.TrySetException(HandleExceptionError(error, webExecption));
                            }
                            else
                                tcs.TrySetException(webExecption);
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                else
                {
                    tcs.TrySetException(HandleWebExceptionStatus(webExecption.Status,webExecption));
                }
                // The continuation above may complete tcs later. This return stops the line below
                // from setting a different exception first.
                return;
            }
            tcs.TrySetException(HandleOtherException(exception.InnerException));
        }

        /// <summary>
        /// Checks run from top to bottom and the first match wins. So a 403 whose code is listed
        /// earlier gets that code's exception, not CloudForbiddenException. Code and message
        /// comparisons are exact and case-sensitive. Anything unmatched becomes
        /// CloudUnknownException, which carries the code.
        /// </summary>
        private static Exception HandleExceptionError(Error error, WebException webException)
        {
            if (error.code == "invalid_item" || error.code=="not_found")
            {
                return new CloudFileNotFoundException(error.message, null, webException);
            }
            if (error.code == "item_name_too_long")
            {
                return new CloudPathTooLongException(error.message, webException);
            }
            if (error.code == "item_name_invalid" || (error.code=="BadRequest"&&error.message== "ZipShare does not yet support accented characters"))
            {
                return new CloudInvaildFileNameException(error.message, webException);
            }
            if (error.code == "item_name_in_use" || error.code == "cyclical_folder_structure")
            {
                return new CloudDuplicateFileNameException(error.message, webException);
            }
            if (error.code == "internal_server_error")
            {
                return new CloudInternalServerErrorException(webException);
            }
            if (error.code == "precondition_failed")
            {
                return new CloudPreconditionFailedException(error.message, webException);
            }
            // A failed login comes back as code "InternalServerError" with a fixed message prefix.
            // It is matched here as unauthorized; the earlier branch tests the different spelling
            // "internal_server_error".
            if (error.code == "Unauthorized" || error.code == "Expectation Failed" || (error.code=="InternalServerError"&&error.message.StartsWith("Exception occurred while login user for email:")))
            {
                return new UnauthorizedAccessException(error.message, webException);
            }
            if (error.code == "BadRequest" && error.message== "Archive file not supported")
            {
                return new CloudArchiveFileNotSupportedException(error.message, webException);
            }
            if (error.status == "403")
            {
                return new CloudForbiddenException(error.message, webException);
            }
            return new CloudUnknownException(error.message, error.code, webException);
        }

        /// <summary>
        /// Only three statuses are mapped, with a DNS failure counted as having no network. Any
        /// other status returns the WebException unchanged.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status,WebException webException)
        {
            if (status == WebExceptionStatus.NameResolutionFailure)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            if (status==WebExceptionStatus.Timeout)
            {
                return new CloudTimeOutException(webException);
            }
            return webException;
        }

        /// <summary>
        /// An IOException that reaches this point is reported as a closed connection. Every other
        /// exception passes through as it is.
        /// </summary>
        private static Exception HandleOtherException(Exception exception)
        {
            var ioException = exception as IOException;
            if (ioException != null)
                return new CloudConnectionClosedException(ioException);

            return exception;
        }

    }
}
