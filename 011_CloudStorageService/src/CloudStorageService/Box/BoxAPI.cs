using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    // Class that provides access to the Box Content API 2.0
    internal static class BoxAPI
    {
        /// <summary>
        /// The servers' addresses, read from the settings when the class is first used. Entries
        /// are addressed as URL + "/files/{id}" or URL + "/folders/{id}".
        /// </summary>
        private static readonly string URL = ServiceSettings.Address("Box.api.box.com", "https://api.box.com") + "/2.0";
        private static readonly string UploadURL = ServiceSettings.Address("Box.upload.box.com", "https://upload.box.com") + "/api/2.0/files";

        /// <summary>
        /// A listing asks for up to 1000 items a page, with the fields the entries read.
        /// </summary>
        const int PageSize = 1000;
        const string ListFields = "type,id,name,size,created_at,modified_at";

        private static readonly DataContractJsonSerializer UserStatusSerializer = new DataContractJsonSerializer(typeof(UserStatus));
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
        private static readonly DataContractJsonSerializer FileCollectionSerializer = new DataContractJsonSerializer(typeof(FileCollection));
        private static readonly DataContractJsonSerializer ErrorSerializer = new DataContractJsonSerializer(typeof(Error));

        public static Task<UserStatus> GetAccountInfo(BoxService service)
        {
            return service.HttpExecute<UserStatus>(URL + "/users/me",
                (tcs, req) => req.GetJsonResponse<UserStatus>(UserStatusSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        // Gets the file or folder at item ("/files/{id}" or "/folders/{id}")
        public static Task<File> Get(string item, BoxService service)
        {
            return service.HttpExecute<File>(URL + item,
                (tcs, req) => req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        /// <summary>
        /// Lists one page of a folder's items, from offset on.
        /// </summary>
        public static Task<FileCollection> List(string folderId, int offset, BoxService service)
        {
            return service.HttpExecute<FileCollection>(URL + "/folders/" + folderId + "/items?limit=" + PageSize + "&offset=" + offset + "&fields=" + ListFields,
                (tcs, req) => req.GetJsonResponse<FileCollection>(FileCollectionSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        public static Task Download(string fileId, Func<long, Stream, Task> streamAction, BoxService service, CancellationToken cancellationToken)
        {
            // The content address redirects to the download server, which the request follows.
            return service.HttpExecute<VoidTaskResult>(URL + "/files/" + fileId + "/content",
                (tcs, req) => req.GetStreamResponse(streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        /// <summary>
        /// Uploads a new file named name into folderId (fileId null), or a new version of fileId
        /// (folderId null). The reply lists the uploaded file.
        /// </summary>
        public static Task<File> Upload(string folderId, string fileId, string name, long length, Func<long, Stream, Task> streamAction,
                                        BoxService service, CancellationToken cancellationToken)
        {
            var file = new MultiPart.StreamActionPart("file", name, CloudMimeTypeMapping.GetMimeType(name), length, streamAction);
            // The attributes part comes before the file part.
            var parts = folderId == null ? new MultiPart.Part[] { file } :
                new MultiPart.Part[] { new MultiPart.ParameterPart("attributes", @"{""name"":" + Quote(name) + @",""parent"":{""id"":""" + folderId + @"""}}"), file };

            return service.HttpExecute<File>(UploadURL + (fileId == null ? "" : "/" + fileId) + "/content", (tcs, req) =>
            {
                req.Method = "POST";
                req.SetMultipart(parts, cancellationToken)
                   .ContinueWithExceptionHandlerTCS<File>(tcs, () =>
                   {
                       req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken)
                          .ContinueWithExceptionHandlerTCS(tcs, files => tcs.TrySetResult(files.files[0]), HandleException);
                   }, HandleException);
            });
        }

        public static Task<File> CreateFolder(string name, string parentFolderId, BoxService service, CancellationToken cancellationToken)
        {
            var json = @"{""name"":" + Quote(name) + @",""parent"":{""id"":""" + parentFolderId + @"""}}";
            return service.HttpExecute<File>(URL + "/folders", (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                req.SetStringBody(json, cancellationToken)
                   .ContinueWithExceptionHandlerTCS<File>(tcs, () => { req.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
            });
        }

        public static Task<File> Rename(string item, string name, BoxService service)
        {
            return Update(item, @"{""name"":" + Quote(name) + "}", service);
        }

        /// <summary>
        /// Opens a shared link that anyone holding it can use; the reply carries the link.
        /// </summary>
        public static Task<File> Share(string item, BoxService service)
        {
            return Update(item, @"{""shared_link"":{""access"":""open""}}", service);
        }

        /// <summary>
        /// Deletes item; a folder goes with its contents.
        /// </summary>
        public static Task Delete(string item, BoxService service)
        {
            return service.HttpExecute<VoidTaskResult>(URL + item + (item.StartsWith("/folders/") ? "?recursive=true" : ""),
                (tcs, req) =>
                {
                    req.Method = "DELETE";
                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }

        private static Task<File> Update(string item, string json, BoxService service)
        {
            return service.HttpExecute<File>(URL + item, (tcs, req) =>
            {
                req.Method = "PUT";
                req.ContentType = "application/json";
                req.SetStringBody(json).ContinueWithExceptionHandlerTCS<File>(tcs,
                    () => { req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
            });
        }

        /// <summary>
        /// text as a JSON string: backslashes first, so the ones added for quotes are not doubled.
        /// </summary>
        private static string Quote(string text)
        {
            return '"' + text.Replace("\\", @"\\").Replace("\"", "\\\"") + '"';
        }

        /// <summary>
        /// Turns a failed task's first inner exception into a storage exception; an error reply's
        /// body (Error) is read for its code.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var webException = exception.InnerException as WebException;
            if (webException == null)
            {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
                return;
            }

            var response = webException.Response as HttpWebResponse;
            if (response == null)
            {
                tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                return;
            }

            // An empty or unreadable body (e.g. a 401) leaves the status code alone to decide.
            var code = response.StatusCode;
            response.GetJsonResponse<Error>(ErrorSerializer).ContinueWith(task =>
                tcs.TrySetException(HandleExceptionResponse(code, task.Status == TaskStatus.RanToCompletion ? task.Result : null, webException)),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Maps Box's error codes, then the HTTP status codes, to storage exceptions.
        /// </summary>
        private static Exception HandleExceptionResponse(HttpStatusCode code, Error error, WebException webException)
        {
            string message = error == null ? null : error.message;
            switch (error == null ? null : error.code)
            {
                case "item_name_in_use": return new CloudDuplicateFileNameException(message, webException);
                case "item_name_invalid": return new CloudInvaildFileNameException(message, webException);
                case "item_name_too_long": return new CloudNameTooLongException(message, webException);
            }
            switch (code)
            {
                case HttpStatusCode.NotFound: return new CloudFileNotFoundException(message, null, webException);
                case HttpStatusCode.Unauthorized: return new UnauthorizedAccessException(message, webException);
                case HttpStatusCode.InternalServerError: return new CloudInternalServerErrorException(webException);
                case HttpStatusCode.ServiceUnavailable: return new CloudServiceUnavailableException(webException);
                case HttpStatusCode.RequestEntityTooLarge: return new CloudRequestEntityTooLargeException(webException);
                default: return new CloudUnknownException(message, error == null ? null : error.code, webException);
            }
        }

        /// <summary>
        /// Failures with no HTTP response: DNS failure means no network; connect failure and
        /// timeout get their own types.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure: return new CloudNoNetworkConnnectionException(webException);
                case WebExceptionStatus.ConnectFailure: return new CloudConnectFailureException(webException);
                case WebExceptionStatus.Timeout: return new CloudTimeOutException(webException);
                default: return webException;
            }
        }

        private static Exception HandleOtherException(Exception exception)
        {
            // An IOException here means the connection was closed partway through.
            return exception is IOException ? new CloudConnectionClosedException(exception) : exception;
        }
    }
}
