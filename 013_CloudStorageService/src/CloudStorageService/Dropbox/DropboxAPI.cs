/*
 * Wraps the Dropbox HTTP endpoints as tasks. Each method creates a request through OAuthService on
 * either the API host (account, metadata, shares, file operations) or the content host (file
 * bodies and chunked uploads), writes any form or stream body, then parses the JSON reply with one
 * of the shared serializers. Failures from either stage go to HandleException, which maps them to
 * cloud exceptions by the JSON error text, then by HTTP status, then by transport status. Chunked
 * uploads need an order: ChunkedUpload with null info, again with each returned info, then
 * CommitChunkedUpload.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth;
using System.IO;

namespace CloudStorageService.Dropbox {
    internal static class DropboxAPI {
        /// <summary>
        /// Serializers are built once and shared by every call rather than created per request.
        /// </summary>
        private static readonly DataContractJsonSerializer AccountInfoSerializer = new DataContractJsonSerializer(typeof(AccountInfo));
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
        private static readonly DataContractJsonSerializer LinkSerializer = new DataContractJsonSerializer(typeof(Link));
        private static readonly DataContractJsonSerializer ChunkedUploadInfoSerializer = new DataContractJsonSerializer(typeof(ChunkedUploadInfo));
        private static readonly DataContractJsonSerializer FileErrorSerializer = new DataContractJsonSerializer(typeof(FileError));

        /// <summary>
        /// The servers' addresses, read from the settings when the class is first used.
        /// </summary>
        private static readonly string Api = ServiceSettings.Address("Dropbox.api.dropbox.com", "https://api.dropbox.com");
        /// <summary>
        /// Content host for file bodies and chunked uploads; metadata and file operations go to
        /// Api.
        /// </summary>
        private static readonly string ApiContent = ServiceSettings.Address("Dropbox.api-content.dropbox.com", "https://api-content.dropbox.com");

        /// <summary>
        /// No Method is set, so the request goes out as HttpWebRequest's default GET, and the reply
        /// is read as AccountInfo.
        /// </summary>
        public static Task<AccountInfo> AccountInfo(OAuthService oauth) {
            var req = oauth.CreateHttp(Api + "/1/account/info");
            return Task<AccountInfo>.Factory.StartNewTCS(tcs => {
                req.GetJsonResponse<AccountInfo>(AccountInfoSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// The path is escaped as one data string, so "/a b.txt" becomes "%2Fa%20b.txt" after the
        /// fixed prefix; streamAction is handed to GetStreamResponse to consume the reply body.
        /// </summary>
        public static Task Download(string filePath, Func<long, Stream, Task> streamAction, OAuthService oauth, CancellationToken cancellationToken) {
            var req = oauth.CreateHttp(ApiContent + "/1/files/dropbox" + Uri.EscapeDataString(filePath));
            return Task.Factory.StartNewTCS(tcs => {
                req.GetStreamResponse(streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Returns the external downloader's task as is, so its failures are not mapped by
        /// HandleException.
        /// </summary>
        public static Task DownloadExternal(string filePath, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuthService oauth) {
            var downloader = oauth.CreateExternalDownloader(ApiContent + "/1/files/dropbox" + Uri.EscapeDataString(filePath));
            return downloader.DownloadToStreamAsync(stream, cancellationToken, progress);
        }

        /// <summary>
        /// Sends the file with PUT and returns the stored file's metadata; the token is passed to
        /// both the body write and the reply read.
        /// </summary>
        public static Task<File> Upload(string filePath, long length, Func<long, Stream, Task> streamAction, OAuthService oauth, CancellationToken cancellationToken) {
            var req = oauth.CreateHttp(ApiContent + "/1/files_put/dropbox" + Uri.EscapeDataString(filePath));
            req.Method = "PUT";

            return Task<File>.Factory.StartNewTCS(tcs => {
                // The JSON reply is requested only after SetStreamBody's task completes, because
                // an HttpWebRequest body must be fully written before its response can be read; a
                // failure in either stage goes to HandleException.
                req.SetStreamBody(length, streamAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Same two-stage PUT as Upload, but the body comes from an external uploader that reads
        /// stream and reports progress.
        /// </summary>
        public static Task<File> UploadExternal(string filePath, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuthService oauth) {
            var req = oauth.CreateExternalUploader(ApiContent + "/1/files_put/dropbox" + Uri.EscapeDataString(filePath));
            req.Method = "PUT";

            return Task<File>.Factory.StartNewTCS(tcs => {
                req.SetStreamBody(stream, cancellationToken, progress).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> Metadata(string filePath, string hash, OAuthService oauth) {
            HttpWebRequest req;
            // With a hash, it goes into the query string; a 304 reply then reaches
            // HandleExceptionResponseStatus as CloudNotModifiedException unless its error text
            // matches an earlier rule in HandleExceptionError.
            if (hash == null)
                req = oauth.CreateHttp(Api + "/1/metadata/dropbox" + Uri.EscapeDataString(filePath));
            else
                req = oauth.CreateHttp(Api + String.Format("/1/metadata/dropbox{0}?hash={1}", Uri.EscapeDataString(filePath), Uri.EscapeDataString(hash)));

            return Task<File>.Factory.StartNewTCS(tcs => {
                req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<Uri> Shares(string filePath, OAuthService oauth) {
            var req = oauth.CreateHttp(Api + "/1/shares/dropbox" + Uri.EscapeDataString(filePath));

            return Task<Uri>.Factory.StartNewTCS(tcs => {
                // Only the url field of the parsed reply is kept as the task's result.
                req.GetJsonResponse<Link>(LinkSerializer).ContinueWithExceptionHandlerTCS(tcs, link => {
                    tcs.TrySetResult(link.url);
                }, HandleException);
            });
        }

        public static Task<File> Copy(string srcFilePath, string dstFilePath, OAuthService oauth) {
            var req = oauth.CreateHttp(Api + "/1/fileops/copy");
            req.Method = "POST";
            // Paths go in a form-encoded body with root=dropbox, each escaped separately so an '&'
            // or '=' in a name cannot split a field.
            req.ContentType = "application/x-www-form-urlencoded";

            return Task<File>.Factory.StartNewTCS(tcs => {
                req.SetStringBody(String.Format("root=dropbox&from_path={0}&to_path={1}", Uri.EscapeDataString(srcFilePath), Uri.EscapeDataString(dstFilePath))).
                    ContinueWithExceptionHandlerTCS(tcs, () => {
                        req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
            });
        }

        public static Task<File> CreateFolder(string folderPath, OAuthService oauth, CancellationToken cancellationToken) {
            var req = oauth.CreateHttp(Api + "/1/fileops/create_folder");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            return Task<File>.Factory.StartNewTCS(tcs => {
                // Unlike Copy, Delete and Move, this one takes a cancellation token and passes it
                // to both stages.
                req.SetStringBody("root=dropbox&path=" + Uri.EscapeDataString(folderPath), cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> Delete(string filePath, OAuthService oauth) {
            var req = oauth.CreateHttp(Api + "/1/fileops/delete");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            return Task<File>.Factory.StartNewTCS(tcs => {
                req.SetStringBody("root=dropbox&path=" + Uri.EscapeDataString(filePath)).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> Move(string srcFilePath, string dstFilePath, OAuthService oauth) {
            var req = oauth.CreateHttp(Api + "/1/fileops/move");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            return Task<File>.Factory.StartNewTCS(tcs => {
                req.SetStringBody(String.Format("root=dropbox&from_path={0}&to_path={1}", Uri.EscapeDataString(srcFilePath), Uri.EscapeDataString(dstFilePath))).
                    ContinueWithExceptionHandlerTCS(tcs, () => {
                        req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
            });
        }

        /// <summary>
        /// A null uploadInfo starts a new upload with no query; otherwise the previous reply's id
        /// and offset are sent, e.g. uploadId "x" and offset 100 give ?upload_id=x&amp;offset=100.
        /// Each reply is the ChunkedUploadInfo to pass into the next call.
        /// </summary>
        public static Task<ChunkedUploadInfo> ChunkedUpload(ChunkedUploadInfo uploadInfo, long length, Func<long, Stream, Task> streamAction, OAuthService oauth) {
            HttpWebRequest req;
            if (uploadInfo == null)
                req = oauth.CreateHttp(ApiContent + "/1/chunked_upload");
            else
                req = oauth.CreateHttp(ApiContent + String.Format("/1/chunked_upload?upload_id={0}&offset={1}", Uri.EscapeDataString(uploadInfo.uploadId), uploadInfo.offset));
            req.Method = "PUT";

            return Task<ChunkedUploadInfo>.Factory.StartNewTCS(tcs => {
                // No cancellation token is passed here, so a chunk cannot be cancelled through
                // this method.
                req.SetStreamBody(length, streamAction).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<ChunkedUploadInfo>(ChunkedUploadInfoSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Finishes a chunked upload at filePath using the upload id from the last ChunkedUpload
        /// reply; the id goes in the body.
        /// </summary>
        public static Task<File> CommitChunkedUpload(string filePath, ChunkedUploadInfo uploadInfo, OAuthService oauth) {
            var req = oauth.CreateHttp(ApiContent + "/1/commit_chunked_upload/dropbox" + filePath);
            req.Method = "POST";

            return Task<File>.Factory.StartNewTCS(tcs => {
                req.SetStringBody("upload_id=" + Uri.EscapeDataString(uploadInfo.uploadId)).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Only the first inner exception is examined. A WebException with a response has its body
        /// parsed as FileError so the error text can pick the exception; if parsing fails, only the
        /// status code is used and the message is null. Without a response, the transport status
        /// decides; anything else goes to HandleOtherException.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception) {
            var webException = exception.InnerException as WebException;
            if (webException != null) {
                var response = webException.Response as HttpWebResponse;
                if (response != null) {
                    // The status code is captured before the body is read so that both branches of
                    // the continuation can use it.
                    var code = response.StatusCode;
                    // CancellationToken.None keeps the continuation from being skipped, and
                    // ExecuteSynchronously runs it on the thread that finishes parsing; both
                    // branches settle the tcs.
                    response.GetJsonResponse<FileError>(FileErrorSerializer).ContinueWith(task => {
                        if (task.Status == TaskStatus.RanToCompletion) {
                            var error = task.Result;
                            tcs.TrySetException(HandleExceptionError(code, error, webException));
                        } else {
                            var ex = task.Exception;
                            tcs.TrySetException(HandleExceptionResponseStatus(code, null, webException));
                        }                            
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                } else {
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                }
            } else {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Rules are tried top to bottom and the first match wins: a message ending in "not found"
        /// gives CloudFileNotFoundException, while an "already exists" message must end with a
        /// closing quote to match. Unmatched text falls through to the status mapping with the
        /// message kept.
        /// </summary>
        private static Exception HandleExceptionError(HttpStatusCode code, FileError error, WebException webException) {
            if(error.error.EndsWith("already exists'")) {
                return new CloudDuplicateFileNameException(error.error, webException);
            }else if(error.error.StartsWith("The following characters are not allowed") || error.error == "Path must not be empty") {
                return new CloudInvaildFileNameException(error.error, webException);
            }else if(error.error.EndsWith("not found")) {
                return new CloudFileNotFoundException(error.error, null, webException);
            }else if(error.error.StartsWith("The max filename length is 255 characters")) {
                return new CloudPathTooLongException(error.error, webException);
            }else if(error.error == "Token is disabled or invalid") {
                return new UnauthorizedAccessException(error.error, webException);
            }else if(error.error.Contains("Restricted Content")) {
                return new CloudRestrictedContentException(error.error, webException);
            }else if(error.error.Equals("Service Unavailable", StringComparison.OrdinalIgnoreCase)) {
                return new CloudServiceUnavailableException(webException);
            }else {
                return HandleExceptionResponseStatus(code, error.error, webException);
            }
        }

        /// <summary>
        /// Used both when the error body could not be parsed and when its text matched no rule; for
        /// example 404 gives CloudFileNotFoundException, 400 gives CloudNameTooLongException, and
        /// any unlisted code gives CloudUnknownException.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, string errorMessage, WebException webException) {
            switch(code) {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(errorMessage, webException);
                case HttpStatusCode.Forbidden:
                    return new CloudDuplicateFileNameException(errorMessage, webException);
                case HttpStatusCode.NotFound:
                    return new CloudFileNotFoundException(errorMessage, null, webException);
                case HttpStatusCode.NotAcceptable:
                    return new CloudUnknownException(errorMessage, webException);
                case HttpStatusCode.Unauthorized:
                    return new UnauthorizedAccessException(errorMessage, webException);
                case HttpStatusCode.BadGateway:
                    return new CloudNoNetworkConnnectionException(webException);
                case HttpStatusCode.RequestEntityTooLarge:
                    return new CloudRequestEntityTooLargeException(webException);
                case HttpStatusCode.BadRequest:
                    return new CloudNameTooLongException(errorMessage, webException);
                default:
                    return new CloudUnknownException(errorMessage, webException);
            }
        }

        /// <summary>
        /// Handles failures that carry no HTTP response; a status outside the four listed, such as
        /// Timeout, returns the original WebException unchanged.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException) {
            if(status == WebExceptionStatus.ConnectFailure) {
                return new CloudConnectFailureException(webException);
            }else if(status == WebExceptionStatus.ReceiveFailure) {
                return new CloudReceiveFailureException(webException);
            }else if(status == WebExceptionStatus.NameResolutionFailure) {
                return new CloudNoNetworkConnnectionException(webException);
            }else if(status == WebExceptionStatus.KeepAliveFailure) {
                return new CloudKeepAliveFailureException(webException);
            }
            return webException;
        }

        /// <summary>
        /// An IOException becomes CloudConnectionClosedException; other exceptions are returned
        /// unchanged.
        /// </summary>
        private static Exception HandleOtherException(Exception exception) {
            var ioException = exception as IOException;
            if (ioException != null) {
                return new CloudConnectionClosedException(ioException);
            }

            return exception;
        }
    }
}
