/*
 * Wraps Google Drive v2 REST calls as tasks: metadata, listing, creating, uploading, downloading,
 * deleting, trashing, renaming, moving, copying, sharing and account info. Each method builds a
 * URL and, where needed, a JSON body. It then hands OAuth2Service a callback that sets the method
 * and headers, writes any body, reads the response with one of the shared serializers and
 * completes the task source. Failures in those steps go through HandleException, which maps web
 * and I/O errors to the Cloud* exception types; DownloadExternal completes without that mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Net;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;
using ThreadPool = System.Threading.ThreadPool;

namespace CloudStorageService.GoogleDrive
{
    // Class that provides access to the Google Drive REST API
    internal static class GoogleDriveAPI
    {
        /// <summary>
        /// These are the standard Drive OAuth scopes: drive.file covers only files the app created
        /// or opened, drive grants full access, and the readonly ones forbid changes.
        /// </summary>
        public const string FileScope           = @"https://www.googleapis.com/auth/drive.file";
        public const string AllScope            = @"https://www.googleapis.com/auth/drive";
        public const string AppsScope           = @"https://www.googleapis.com/auth/drive.apps";
        public const string ReadOnlyScope       = @"https://www.googleapis.com/auth/drive.readonly";
        public const string ReadOnlyMetadataScope = @"https://www.googleapis.com/auth/drive.readonly.metadata";

        /// <summary>
        /// The API base address is looked up through ServiceSettings under this key. Every URL
        /// below except SharedReadURL is built on it, so changing it moves all API requests at
        /// once.
        /// </summary>
        private static readonly string Api = ServiceSettings.Address("GoogleDrive.www.googleapis.com", "https://www.googleapis.com");
        public static readonly string URL           = Api + @"/drive/v2/files";
        public static readonly string UploadURL     = Api + @"/upload/drive/v2/files/";
        /// <summary>
        /// This one is a constant that does not depend on Api; ShareReadLink appends the file id to
        /// it.
        /// </summary>
        public const string SharedReadURL = @"https://docs.google.com/open?id=";
        public static readonly string AboutURL      = Api + @"/drive/v2/about";
        public static readonly string UserInfoURL   = Api + @"/oauth2/v1/userinfo";

        /// <summary>
        /// Passing this as contentType to Create makes a folder instead of a file.
        /// </summary>
        public const string FolderContentType = @"application/vnd.google-apps.folder";

        /// <summary>
        /// There is one serializer per response type, created once and shared by every call in this
        /// class.
        /// </summary>
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
        private static readonly DataContractJsonSerializer FileListSerializer = new DataContractJsonSerializer(typeof(FileList));
        private static readonly DataContractJsonSerializer AboutSerializer = new DataContractJsonSerializer(typeof(About));
        private static readonly DataContractJsonSerializer UserSerializer = new DataContractJsonSerializer(typeof(User));

        // Gets the File resource object for the specified file id
        public static Task<File> Get(string fileId, OAuth2Service oauth)
        {
            // Example: fileId "abc" requests URL + "/abc". There is no body, and the response is
            // parsed as a File.
            return oauth.HttpExecute<File>(URL + '/' + fileId, 
                (tcs, req) => req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        // Creates a file or a folder
        public static Task<File> Create(string name, string parentFolderId, string contentType, 
                                        OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // Title is escaped by hand for the JSON string: backslash first, so the backslashes
            // added for quotes are not doubled again. Example: a"b becomes a\"b. A single quote
            // is left as is.
            StringBuilder json = new StringBuilder(@"{""title"":""").Append(name.Replace("\\", @"\\").Replace("\"", "\\\""))
                                                                       .Append('"');
            // When an argument is null, its key is left out entirely. Example: name Docs, parent
            // p1 and FolderContentType give
            // {"title":"Docs","parents":[{"id":"p1"}],"mimeType":"application/vnd.google-apps.folder"}.
            if (parentFolderId != null)
            {
                json.Append(@",""parents"":[{""id"":""").Append(parentFolderId).Append(@"""}]");
            }
            if (contentType != null)
            {
                json.Append(@",""mimeType"":""").Append(contentType).Append('"');
            }
            json.Append('}');

            return oauth.HttpExecute<File>(URL, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                // The response is read only in the continuation that runs after the body write
                // succeeds. A failed or cancelled write goes to HandleException without reading
                // any response.
                req.SetStringBody(json.ToString(), cancellationToken)
                   .ContinueWithExceptionHandlerTCS<File>(tcs, () => { req.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
            });
        }

        public static Task<FileList> List(string nextPageToken, string currentFolderId, string fileName, string owner, OAuth2Service oauth, KnownFolderKey key)
        {
            // The query string is appended right after URL; it starts with "?maxResults=1000".
            string query = FormatListQuery(nextPageToken, currentFolderId, fileName, owner, key);

            return oauth.HttpExecute<FileList>(URL + query, 
                (tcs, req) => req.GetJsonResponse<FileList>(FileListSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        // Download a file from a given url
        public static Task Download(string url, Func<long, Stream, Task> streamAction, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // This takes a full URL rather than an id, so a downloadUrl or export link from a File
            // can be passed in directly. The task gives no result, only completion or a mapped
            // exception.
            return oauth.HttpExecute<VoidTaskResult>(url, 
                (tcs, req) => req.GetStreamResponse(streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        // Download a file from a given url using external downloader
        public static Task DownloadExternal(string url, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            // Completion uses CompleteWithTCS; unlike the other calls, no HandleException mapping
            // is attached here.
            return oauth.ExternalDownloaderExecute<VoidTaskResult>(url,
                (tcs, downloader) => downloader.DownloadToStreamAsync(stream, cancellationToken, progress).CompleteWithTCS(tcs));
        }

        // Uploads file to the cloud
        public static Task<File> Upload(string fileId, string contentType, long length, Func<long, Stream, Task> streamAction,
                                        OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // uploadType=media sends only the raw bytes as the body, with no metadata part. The
            // PUT goes to an existing file id, so the file should first be made with Create.
            return oauth.HttpExecute<File>(UploadURL + fileId + "?uploadType=media", (tcs, req) =>
            {
                req.ContentType = contentType;
                req.Method = "PUT";
                req.SetStreamBody(length, streamAction, cancellationToken)
                   .ContinueWithExceptionHandlerTCS<File>(tcs, () => { req.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
            });
        }

        // Uploads file to the cloud using external worker
        public static Task<File> UploadExternal(string fileId, string contentType, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            // This follows the same pattern as Upload, but the external uploader takes the content
            // type through SetHeader and reports progress through the callback.
            return oauth.ExternalUploaderExecute<File>(UploadURL + fileId + "?uploadType=media", (tcs, uploader) =>
            {
                uploader.SetHeader("Content-Type", contentType);
                uploader.Method = "PUT";
                uploader.SetStreamBody(stream, cancellationToken, progress)
                        .ContinueWithExceptionHandlerTCS<File>(tcs, () => { uploader.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
            });
        }

        /// <summary>
        /// A DELETE on the file itself removes it directly, without going to the trash; MoveToTrash
        /// is the recoverable option.
        /// </summary>
        public static Task Delete(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<VoidTaskResult>(URL + '/' + fileId,
                (tcs, req) =>
                {
                    req.Method = "DELETE";
                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }

        public static Task MoveToTrash(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<VoidTaskResult>(URL + '/' + fileId + @"/trash",
                (tcs, req) =>
                {
                    req.Method = "POST";
                    // The POST has no body, so the length is set to zero explicitly rather than
                    // leaving it unset.
                    req.ContentLength = 0;
                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                });
        }

        public static Task<File> Rename(string fileId, string newTitle, OAuth2Service oauth)
        {
            // The title is escaped the same way as in Create. Example: a\b becomes a\\b, and a"b
            // becomes a\"b.
            StringBuilder json = new StringBuilder(@"{""title"":""").Append(newTitle.Replace("\\", @"\\").Replace("\"", "\\\""))
                                                                       .Append('"').Append('}');
            return oauth.HttpExecute<File>(URL + '/' + fileId,
                (tcs, req) =>
                {
                    req.Method = "PUT";
                    req.ContentType = "application/json";
                    req.SetStringBody(json.ToString()).ContinueWithExceptionHandlerTCS<File>(tcs, 
                        () => { req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
                });
        }

        public static Task<File> Move(string fileId, string destinationFolderId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(URL + '/' + fileId,
                (tcs, req) =>
                {
                    req.Method = "PUT";
                    req.ContentType = "application/json";

                    // The body lists the destination as the only parent; destinationFolderId is
                    // inserted into the JSON as it is.
                    var json = @"{""parents"":[{""id"":""" + destinationFolderId + @"""}]}";
                    req.SetStringBody(json).ContinueWithExceptionHandlerTCS<File>(tcs,
                        () => { req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
                });
        }

        public static Task<File> Copy(string fileId, string destinationFolderId, OAuth2Service oauth)
        {
            // The response describes the new copy, not the source file.
            return oauth.HttpExecute<File>(URL + '/' + fileId + @"/copy",
                (tcs, req) =>
                {
                    req.Method = "POST";
                    req.ContentType = "application/json";

                    var json = @"{""parents"":[{""id"":""" + destinationFolderId + @"""}]}";
                    req.SetStringBody(json).ContinueWithExceptionHandlerTCS<File>(tcs,
                        () => { req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
                });
        }

        public static Task<Uri> ShareReadLink(string fileId, OAuth2Service oauth)
        {
            // The returned link is built from fileId alone, for example SharedReadURL + "abc". The
            // response from the permission call only has to succeed; its content is ignored.
            return Task<Uri>.Factory.StartNewTCS<Uri>(tcs =>
                ShareWithReadLink(fileId, oauth).ContinueWithTCS(tcs, 
                    (@file) => { tcs.SetResult(new Uri(SharedReadURL + fileId)); }));

        }

        private static Task<File> ShareWithReadLink(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(URL + '/' + fileId + @"/permissions",
                (tcs, req) =>
                {
                    req.Method = "POST";
                    req.ContentType = "application/json";

                    // This grants read access to anyone who has the link.
                    var json = @"{""role"":""reader"",""type"":""anyone"",""withLink"":""True""}";
                    req.SetStringBody(json).ContinueWithExceptionHandlerTCS<File>(tcs,
                        () => { req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException); }, HandleException);
                });

        }

        public static Task<About> GetAbout(OAuth2Service oauth)
        {
            return oauth.HttpExecute<About>(AboutURL, 
                (tcs, req) => req.GetJsonResponse<About>(AboutSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        public static Task<User> GetUser(OAuth2Service oauth)
        {
            return oauth.HttpExecute<User>(UserInfoURL,
                (tcs, req) => req.GetJsonResponse<User>(UserSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        public static Task<string> GetUserEmail(string parentId, OAuth2Service oauth)
        {
            // A null parentId makes a userinfo request and returns its email. Any other value
            // completes at once with null, without a network call.
            return Task<string>.Factory.StartNewTCS<string>(tcs =>
            {
                if (parentId == null)
                {
                    GetUser(oauth).ContinueWithTCS<string, User>(tcs, (userInfo) => { tcs.SetResult(userInfo.email); });
                }
                else
                {
                    tcs.SetResult(null);
                }
            });
        }

        /// <summary>
        /// Builds the list query. Example: no token, folder "abc", no name, no owner and key Trash
        /// give ?maxResults=1000&amp;q=trashed=True and 'abc' in parents.
        /// </summary>
        private static string FormatListQuery(string nextPageToken, string currentFolderId, string fileName, string owner, KnownFolderKey key)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"?maxResults=1000");

            // Appending null adds nothing, so without a token the query goes straight on to the
            // filter.
            sb.Append(nextPageToken != null ? @"&pageToken=" + nextPageToken : null);
            // A bool is formatted as True or False, so any key other than Trash lists only items
            // that are not trashed.
            sb.AppendFormat(@"&q=trashed={0}", key == KnownFolderKey.Trash);

            if (currentFolderId != null)
            {
                sb.AppendFormat(@" and '{0}' in parents", currentFolderId);
            }

            if(fileName != null)
            {
                // Backslashes are escaped first, so the ones added for the quotes are not doubled.
                // Example: O'Neil becomes O\'Neil, and only then is it percent-encoded. Only the
                // title is percent-encoded.
                fileName = fileName.Replace("\\", @"\\").Replace("'", @"\'").Replace("\"", "\\\"");
                sb.AppendFormat(@" and title='{0}'", Uri.EscapeDataString(fileName));
            }

            if(owner != null)
            {
                // The owner filter applies only to AllDocuments (exclude the owner) and
                // MyDocuments (include only the owner); with any other key, owner is ignored.
                if(key == KnownFolderKey.AllDocuments)
                {
                    sb.AppendFormat(@" and not '{0}' in owners", owner);
                }
                else if(key == KnownFolderKey.MyDocuments)
                {
                    sb.AppendFormat(@" and '{0}' in owners", owner);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only exception.InnerException is examined. Any further inner exceptions of the aggregate
        /// are not looked at.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            if (exception.InnerException is WebException)
            {
                var webException = (WebException)exception.InnerException;

                if (webException.Response is HttpWebResponse)
                {
                    HttpWebResponse errorResponse = ((HttpWebResponse)webException.Response);
                    // The status code is copied out before the error response is disposed, because
                    // only the code is needed afterwards.
                    HttpStatusCode code = errorResponse.StatusCode;
                    ((IDisposable)errorResponse).Dispose();
                    // TrySetException does nothing, and does not throw, if the task source has
                    // already been completed.
                    tcs.TrySetException(HandleExceptionResponseStatus(code, webException));
                }
                else
                {
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                }
            }
            else
            {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// This maps HTTP status codes to Cloud* exceptions. Codes not listed here return the
        /// original WebException unchanged.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotModified: return new CloudNotModifiedException(null, webException);
                case HttpStatusCode.NotFound: return new CloudFileNotFoundException(null, webException);
                case HttpStatusCode.InternalServerError: return new CloudInternalServerErrorException(webException);
                case HttpStatusCode.ServiceUnavailable: return new CloudServiceUnavailableException(webException);
                case HttpStatusCode.Unauthorized: return new UnauthorizedAccessException(null, webException);
                // BadGateway is reported as a lost network connection, the same as a failed name
                // lookup.
                case HttpStatusCode.BadGateway: return new CloudNoNetworkConnnectionException(webException);
                case HttpStatusCode.RequestEntityTooLarge: return new CloudRequestEntityTooLargeException(webException);
                default: return webException;
            }
        }

        /// <summary>
        /// Used when no HTTP response came back, so the failure is classified by WebExceptionStatus
        /// instead.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.NameResolutionFailure)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            else if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            else if (status == WebExceptionStatus.Timeout)
            {
                return new CloudTimeOutException(webException);
            }
            else
            {
                return webException;
            }
        }

        private static Exception HandleOtherException(Exception exception)
        {
            // An IOException, such as one from a stream that breaks mid-transfer, becomes
            // CloudConnectionClosedException; anything else passes through unchanged.
            if (exception is IOException)
            {
                IOException ioException = (IOException)exception;
                return new CloudConnectionClosedException(ioException);
            }
            else
            {
                return exception;
            }
        }
    }
}
