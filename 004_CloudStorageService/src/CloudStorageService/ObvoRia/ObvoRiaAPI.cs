/*
 * Wraps the storage service's HTTP endpoints as tasks: login and session check-in, folder listing
 * and creation, rename, move, delete, file info, user info, upload and download. Most calls pass a
 * URL and a callback to ObvoRiaService.HttpExecute; the callback receives a completion source and
 * a request, sets the method and body, parses the XML or JSON reply with one of the shared
 * serializers and completes the source. Login, check-in and the upload POST build their own
 * requests instead. Transport failures go through HandleException, which maps HTTP status codes,
 * WebException statuses and IOExceptions to Cloud* exception types. Errors reported inside a
 * successful reply go through HandleErrorMessage or become CloudFileNotFoundException.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;

namespace CloudStorageService.ObvoRia
{
    internal class ObvoRiaAPI
    {
        /// <summary>
        /// The servers' addresses, read from the settings when the class is first used.
        /// </summary>
        private static readonly string Auth = ServiceSettings.Address("ObvoRia.obvoria.com", "https://obvoria.com");
        private static readonly string Dpi = ServiceSettings.Address("ObvoRia.dpi.yousendit.com", "https://dpi.yousendit.com");

        /// <summary>
        /// The endpoint strings are concatenated once, during static initialization, so they always
        /// use the base addresses read at that moment.
        /// </summary>
        private static readonly string AUTH_URL = Auth + "/cgi-bin/login.cgi";
        private static readonly string CHECKIN_URL = Auth + "/cgi-bin/checkin.cgi";
        public static readonly string FOLDER_COMMON_URL = Dpi + "/dpi/v1/folder";
        public static readonly string FILE_COMMON_URL = Dpi + "/dpi/v1/folder/file";
        private static readonly string USER_INFO_URL = Dpi + "/dpi/v2/user";

        /// <summary>
        /// Serializers are built once and shared by every call. The XmlRootAttribute arguments make
        /// each XML serializer expect a root element such as folder or file instead of the type
        /// name, so a FolderIF is read from a folder element.
        /// </summary>
        private static readonly DataContractJsonSerializer UserDCSerializer = new DataContractJsonSerializer(typeof(UserInfo));
        private static readonly XmlSerializer FolderXmlSerializer = new XmlSerializer(typeof(FolderIF), new XmlRootAttribute("folder"));
        private static readonly XmlSerializer FileXmlSerializer = new XmlSerializer(typeof(FileInfo), new XmlRootAttribute("file"));
        private static readonly XmlSerializer UserXmlSerializer = new XmlSerializer(typeof(User), new XmlRootAttribute("user"));
        private static readonly XmlSerializer PreUploadXmlSerializer = new XmlSerializer(typeof(PreUploadInfo), new XmlRootAttribute("upload"));
        private static readonly DataContractJsonSerializer JsonErrorSerializer = new DataContractJsonSerializer(typeof(JsonError));

        /// <summary>
        /// Builds an XML-accepting request that carries the given auth token and API key as
        /// headers; nothing is sent until a caller writes to it or reads from it.
        /// </summary>
        public static HttpWebRequest CreateHttp(Uri url, string authToken, string ysiApiKey)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Accept = "text/xml";
            req.Headers["X-Auth-Token"] = authToken;
            req.Headers["X-Api-Key"] = ysiApiKey;
            req.Headers["X-Original-User-Agent"] = "Version1";
            return req;
        }

        /// <summary>
        /// Logs in with a form-encoded POST and parses the JSON reply into UserInfo. Both fields
        /// are percent-escaped, so a username such as a@b is sent as addr=a%40b. The response is
        /// read only after the body has been written; write failures are passed to HandleException.
        /// </summary>
        public static Task<UserInfo> GetRefreshToken(string username, string password)
        {
            var req = (HttpWebRequest)WebRequest.Create(AUTH_URL);
            req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            req.Method = "POST";
            req.Headers["ObvoRia-Client"] = "long-session";
            req.Accept = "application/json";

            var body = string.Format("addr={0}&pass={1}",Uri.EscapeDataString(username),Uri.EscapeDataString(password));

            return Task<UserInfo>.Factory.StartNewTCS(tcs =>
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                req.GetJsonResponse<UserInfo>(UserDCSerializer).ContinueWithTCS(tcs,
                        (userInfo) => { tcs.TrySetResult(userInfo); }), HandleException));
        }

        /// <summary>
        /// Checks an existing session by sending its id as the zssid cookie. A fresh
        /// CookieContainer is needed because HttpWebRequest handles no cookies without one, and the
        /// cookie is scoped to the check-in URL so it is attached to this request.
        /// </summary>
        public static Task<UserInfo> CheckInLoginStatus(string ssid)
        {
            var req = (HttpWebRequest)WebRequest.Create(CHECKIN_URL);
            req.Accept = "application/json";
            req.Method = "GET";
            var cookieColl = new CookieContainer();
            req.CookieContainer = cookieColl;
            req.CookieContainer.SetCookies(new Uri(CHECKIN_URL), "zssid=" + ssid);

            return Task<UserInfo>.Factory.StartNewTCS(tcs =>
                req.GetJsonResponse<UserInfo>(UserDCSerializer)
                   .CompleteWithExceptionHandlerTCS(tcs, HandleException)
            );
        }

        /// <summary>
        /// Fetches a folder's XML description by id. A reply that parses but carries an error
        /// element becomes CloudFileNotFoundException with no message, so callers see the same type
        /// as for an HTTP 404.
        /// </summary>
        public static Task<FolderIF> ListSubItems(string parentId, ObvoRiaService obvoRiaService)
        {
            return obvoRiaService.HttpExecute<FolderIF>(FOLDER_COMMON_URL + "/" + parentId, (tcs, req) =>
            {
                req.Method = "GET";
                req.GetXMLResponse<FolderIF>(FolderXmlSerializer).ContinueWithExceptionHandlerTCS(tcs, (folder) =>
                {
                    if (folder.error == null)
                    {
                        tcs.TrySetResult(folder);
                    }
                    else
                    {
                        tcs.TrySetException(new CloudFileNotFoundException((string)null));
                    }
                }, HandleException);
            });
        }

        public static Task<FolderIF> CreateFolder(string name, string parentId, ObvoRiaService obvoRiaService, CancellationToken cancellationToken)
        {
            string body;
            // A null or empty parentId leaves the parameter out; for example, the name "a b" gives
            // the body name=a%20b. Otherwise parentId is appended as given.
            if (parentId == null || parentId.Length == 0)
            {
                body = string.Format("name={0}", Uri.EscapeDataString(name));
            }
            else
            {
                body = string.Format("name={0}&parentId={1}", Uri.EscapeDataString(name), parentId);
            }

            return obvoRiaService.HttpExecute<FolderIF>(FOLDER_COMMON_URL, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";

                // The body must be fully written before the response is requested; the
                // cancellation token is passed to both steps.
                req.SetStringBody(body, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetXMLResponse<FolderIF>(FolderXmlSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Rename, move and delete share one shape: a PUT or DELETE on the url base plus the entry
        /// id, then a JSON reply whose status field must equal "OK", with HandleErrorMessage for
        /// any other status. url is FOLDER_COMMON_URL or FILE_COMMON_URL, so the same method serves
        /// both folders and files.
        /// </summary>
        public static Task RenameEntry(string name, string folderId, string url, ObvoRiaService obvoRiaService)
        {
            // The new name is escaped, so "a&b" becomes a%26b and cannot split the query string.
            return obvoRiaService.HttpExecute<VoidTaskResult>(url + "/" + folderId + "/rename?name=" + Uri.EscapeDataString(name), (tcs, req) =>
            {
                req.Accept = "application/json";
                req.Method = "PUT";

                req.GetJsonResponse<JsonError>(JsonErrorSerializer).ContinueWithExceptionHandlerTCS(tcs, resp =>
                {
                    if (resp.status == "OK")
                    {
                        tcs.TrySetResult();
                    }
                    else
                    {
                        tcs.TrySetException(HandleErrorMessage(resp.errorMessage));
                    }
                }, HandleException);
            });
        }

        public static Task MoveEntry(string currentFolderId, string newParentId, string url, ObvoRiaService obvoRiaService)
        {
            return obvoRiaService.HttpExecute<VoidTaskResult>(url + "/" + currentFolderId + "/move?parentId=" + newParentId, (tcs, req) =>
            {
                req.Accept = "application/json";
                req.Method = "PUT";

                req.GetJsonResponse<JsonError>(JsonErrorSerializer).ContinueWithExceptionHandlerTCS(tcs, resp =>
                {
                    if (resp.status == "OK")
                    {
                        tcs.TrySetResult();
                    }
                    else
                    {
                        tcs.TrySetException(HandleErrorMessage(resp.errorMessage));
                    }
                }, HandleException);
            });
        }

        public static Task DeleteEntry(string folderId, string url, ObvoRiaService obvoRiaService)
        {
            return obvoRiaService.HttpExecute<VoidTaskResult>(url + "/" + folderId, (tcs, req) =>
            {
                req.Accept = "application/json";
                req.Method = "DELETE";

                req.GetJsonResponse<JsonError>(JsonErrorSerializer).ContinueWithExceptionHandlerTCS(tcs, resp =>
                {
                    if (resp.status == "OK")
                    {
                        tcs.TrySetResult();
                    }
                    else
                    {
                        tcs.TrySetException(HandleErrorMessage(resp.errorMessage));
                    }
                }, HandleException);
            });
        }

		/// <summary>
		/// Works like ListSubItems, but the error element's message is kept as the inner exception
		/// of CloudFileNotFoundException.
		/// </summary>
		public static Task<FileInfo> GetFileInfo(string fileId, ObvoRiaService obvoRiaService)
        {
            return obvoRiaService.HttpExecute<FileInfo>(FILE_COMMON_URL + "/" + fileId, (tcs, req) =>
            {
                req.Method = "GET";
                req.GetXMLResponse<FileInfo>(FileXmlSerializer).ContinueWithExceptionHandlerTCS(tcs, (fileInfo) =>
                {
                    if (fileInfo.error == null)
                    {
                        tcs.TrySetResult(fileInfo);
                    }
                    else
                    {
                        tcs.TrySetException(new CloudFileNotFoundException(new Exception(fileInfo.error.message)));
                    }
                }, HandleException);
            });
        }

        public static Task<User> GetUserInfo(ObvoRiaService obvoRiaService)
        {
            // Goes through UserInfoHttpExecute rather than HttpExecute and reads the reply as a
            // user XML element.
            return obvoRiaService.UserInfoHttpExecute<User>(USER_INFO_URL + "?email=", (tcs, req) =>
            {
                req.Method = "GET";
                req.GetXMLResponse<User>(UserXmlSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Uploads in three dependent steps. InitUpload obtains an upload URL and a file id. The
        /// content is then POSTed as multipart to that URL, with the id as the bid part. Finally,
        /// CommitUpload attaches that id to folderId and returns the stored file's FileInfo. Each
        /// step starts only when the previous one succeeds, because the later steps need the id and
        /// the sent bytes.
        /// </summary>
        public static Task<FileInfo> Upload(string fileName, string folderId, long length, Func<long, Stream, Task> streamAction, ObvoRiaService obvoRiaService, CancellationToken cancellationToken)
        {
            return Task<FileInfo>.Factory.StartNewTCS(tcs =>
            {
                InitUpload(obvoRiaService).ContinueWithTCS(tcs, (PreUploadInfo preSend) =>
                {
                    var req = (HttpWebRequest)WebRequest.Create(preSend.uploadURL);
                    req.Method = "POST";

                    var param = new MultiPart.ParameterPart("bid", preSend.fileId);
                    // The file part gets its MIME type from the file name; length and streamAction
                    // are passed through to supply the content.
                    var file = new MultiPart.StreamActionPart("fname", fileName, CloudMimeTypeMapping.GetMimeType(fileName), length, streamAction);

                    req.SetMultipart(new MultiPart.Part[] { param, file }, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        // The upload reply has no body to parse; only its success matters before
                        // committing.
                        req.GetVoidResponse(cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                        {
                            CommitUpload(preSend.fileId, fileName, folderId, obvoRiaService).ContinueWithTCS(tcs, (fileInfo) =>
                            {
                                tcs.TrySetResult(fileInfo);
                            });
                        }, HandleException);
                    }, HandleException);

                });
            });
        }

        /// <summary>
        /// Asks the server for a pre-upload record whose uploadURL and fileId drive the rest of
        /// Upload.
        /// </summary>
        private static Task<PreUploadInfo> InitUpload(ObvoRiaService obvoRiaService)
        {
            return obvoRiaService.HttpExecute<PreUploadInfo>(
                Dpi + "/dpi/v1/folder/file/initUpload",
                (tcs, req) =>
                {
                    req.Method = "POST";
                    req.GetXMLResponse<PreUploadInfo>(PreUploadXmlSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }

        /// <summary>
        /// Registers the uploaded bytes under parentId; the returned FileInfo describes the
        /// finished file.
        /// </summary>
        private static Task<FileInfo> CommitUpload(string fileId, string fileName, string parentId, ObvoRiaService obvoRiaService)
        {
            return obvoRiaService.HttpExecute<FileInfo>(
                Dpi + "/dpi/v1/folder/file/commitUpload",
                (tcs, req) =>
                {
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";

                    req.SetStringBody(string.Format("fileId={0}&parentId={1}", fileId, parentId)).ContinueWithTCS(tcs, 
                        () => { req.GetXMLResponse<FileInfo>(FileXmlSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException); });
                });
        }

        /// <summary>
        /// url is a path appended to the Dpi base address, not a full URL. GetStreamResponse hands
        /// the response to readAction.
        /// </summary>
        public static Task DownloadFile(string url, Func<long, Stream, Task> readAction, ObvoRiaService obvoRiaService, CancellationToken cancellationToken)
        {
            return obvoRiaService.HttpExecute<VoidTaskResult>(
                Dpi + url,
                (tcs, req) =>
                {
                    req.Method = "GET";
                    req.GetStreamResponse(readAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
       }

       /// <summary>
       /// Maps a reported error by its exact message text. The two deleted-file messages become
       /// CloudFileNotFoundException, and "Internal Server Error" becomes
       /// CloudInternalServerErrorException. Any other text, including a slightly different
       /// wording, becomes CloudUnknownException with the server's code.
       /// </summary>
       private static Exception HandleErrorMessage(ErrorMessage errorMessage)
        {
            var message = errorMessage.message;
            if (message == "This file has been deleted." || message == "File has already been marked as deleted.")
            {
                return new CloudFileNotFoundException(new Exception(message));
            }
            else if (message == "Internal Server Error")
            {
                return new CloudInternalServerErrorException(new Exception(message));
            }

            return new CloudUnknownException(message, errorMessage.code);
        }

        /// <summary>
        /// Shared failure callback that inspects only the first inner exception of the
        /// AggregateException. A WebException with a response is mapped by its HTTP status, and one
        /// without a response by its transport status. Anything else goes through
        /// HandleOtherException.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var WebException = exception.InnerException as WebException;
            if (WebException != null)
            {
                var response = WebException.Response as HttpWebResponse;
                if (response != null)
                {
                    // The status code is read before the error response is disposed, which closes
                    // its stream; the WebException stays attached as the inner cause.
                    var code = response.StatusCode;
                    response.Dispose();
                    tcs.TrySetException(HandleExceptionResponseStatus(code, WebException));
                }
                else
                {
                    tcs.TrySetException(HandleWebExceptionStatus(WebException.Status, WebException));
                }
            }
            else
            {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Unlisted codes, such as 403, fall through, and the original WebException is returned
        /// unchanged. A 401 becomes the framework's UnauthorizedAccessException rather than a Cloud
        /// type, and a 502 is treated as no network connection.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(webException: webException);
                case HttpStatusCode.NotFound:
                    return new CloudFileNotFoundException(webException: webException);
                case HttpStatusCode.InternalServerError:
                    return new CloudInternalServerErrorException(webException: webException);
                case HttpStatusCode.ServiceUnavailable:
                    return new CloudServiceUnavailableException(webException:webException);
                case HttpStatusCode.Unauthorized:
                    return new UnauthorizedAccessException(null, webException);
                case HttpStatusCode.BadGateway:
                    return new CloudNoNetworkConnnectionException(webException:webException);
                case HttpStatusCode.RequestEntityTooLarge: // 413
                    return new CloudRequestEntityTooLargeException(webException:webException);
            }
            return webException;
        }

        /// <summary>
        /// Covers failures where no HTTP response arrived. Any status other than the three checked
        /// is returned as the plain WebException.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.NameResolutionFailure) ///名前解決できなかった→へんなurl
            {
                return new CloudNoNetworkConnnectionException(webException:webException);
            }
            if (status == WebExceptionStatus.ConnectFailure) //リモートサーバーに接続できず
            {
                return new CloudConnectFailureException(webException: webException);
            }
            if (status == WebExceptionStatus.Timeout)
            {
                return new CloudTimeOutException(webException:webException);
            }
            return webException;
        }

        /// <summary>
        /// An IOException becomes CloudConnectionClosedException; other exceptions pass through
        /// unchanged.
        /// </summary>
        private static Exception HandleOtherException(Exception exception)
        {
            var ioexception = exception as IOException;
            if (ioexception != null)
            {
                return new CloudConnectionClosedException(ioexception);
            }
            return exception;
        }
    }
}
