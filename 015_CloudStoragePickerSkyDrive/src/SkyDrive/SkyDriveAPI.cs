using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.SkyDrive
{
    // Class that provides access to the Live Connect REST API 5.0 (read only)
    internal static class SkyDriveAPI
    {
        /// <summary>
        /// The server's address, read from the settings when the class is first used. Entries are
        /// addressed as URL + id ("me/skydrive" is the root folder).
        /// </summary>
        private static readonly string URL = ServiceSettings.Address("SkyDrive.apis.live.net", "https://apis.live.net") + "/v5.0/";

        private static readonly DataContractJsonSerializer UserSerializer = new DataContractJsonSerializer(typeof(User));
        private static readonly DataContractJsonSerializer QuotaSerializer = new DataContractJsonSerializer(typeof(Quota));
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
        private static readonly DataContractJsonSerializer FileListSerializer = new DataContractJsonSerializer(typeof(FileList));

        public static Task<User> GetUser(SkyDriveService service)
        {
            return Get<User>("me", UserSerializer, service);
        }

        public static Task<Quota> GetQuota(SkyDriveService service)
        {
            return Get<Quota>("me/skydrive/quota", QuotaSerializer, service);
        }

        // Gets the file or folder with id
        public static Task<File> Get(string id, SkyDriveService service)
        {
            return Get<File>(id, FileSerializer, service);
        }

        /// <summary>
        /// Lists a folder's files and folders, all in one reply.
        /// </summary>
        public static Task<FileList> List(string folderId, SkyDriveService service)
        {
            return Get<FileList>(folderId + "/files", FileListSerializer, service);
        }

        /// <summary>
        /// Reads a file's content from its source address.
        /// </summary>
        public static Task Download(Uri source, Func<long, Stream, Task> streamAction, SkyDriveService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<VoidTaskResult>(source.AbsoluteUri,
                (tcs, req) => req.GetStreamResponse(streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        private static Task<T> Get<T>(string path, DataContractJsonSerializer serializer, SkyDriveService service)
        {
            return service.HttpExecute<T>(URL + path,
                (tcs, req) => req.GetJsonResponse<T>(serializer).CompleteWithExceptionHandlerTCS(tcs, HandleException));
        }

        /// <summary>
        /// Turns a failed task's first inner exception into a storage exception by the reply's
        /// status code, or by the failure when no reply came.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var webException = exception.InnerException as WebException;
            var response = webException == null ? null : webException.Response as HttpWebResponse;
            if (response != null)
                tcs.TrySetException(HandleExceptionResponse(response.StatusCode, webException));
            else if (webException != null)
                tcs.TrySetException(webException.Status == WebExceptionStatus.NameResolutionFailure ? new CloudNoNetworkConnnectionException(webException) :
                    webException.Status == WebExceptionStatus.ConnectFailure ? new CloudConnectFailureException(webException) :
                    webException.Status == WebExceptionStatus.Timeout ? new CloudTimeOutException(webException) : (Exception)webException);
            else
                // An IOException here means the connection was closed partway through.
                tcs.TrySetException(exception.InnerException is IOException ? new CloudConnectionClosedException(exception.InnerException) : exception.InnerException);
        }

        private static Exception HandleExceptionResponse(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotFound: return new CloudFileNotFoundException(webException.Message, null, webException);
                case HttpStatusCode.Unauthorized: return new UnauthorizedAccessException(webException.Message, webException);
                case HttpStatusCode.InternalServerError: return new CloudInternalServerErrorException(webException);
                case HttpStatusCode.ServiceUnavailable: return new CloudServiceUnavailableException(webException);
                default: return new CloudUnknownException(webException.Message, webException);
            }
        }
    }

    /// <summary>
    /// The reply of me/skydrive/quota: the storage's size and what is free of it, in bytes.
    /// </summary>
    [DataContract]
    class Quota
    {
        [DataMember(Name = "quota")]
        public long quota;
        [DataMember(Name = "available")]
        public long available;
    }
}
