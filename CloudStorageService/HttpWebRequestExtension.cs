using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService
{
    /// <summary>
    /// Extension methods that wrap HttpWebRequest's Begin/End calls as tasks, with cancellation
    /// mapped to req.Abort. A failed request faults the task with the WebException itself, its
    /// Response (the error reply) still open, for the services' exception handlers to read.
    /// </summary>
    public static class HttpWebRequestExtension
    {
        #region Public functions

        public static void SetExpect100Continue(this HttpWebRequest req, bool value)
        {
            req.ServicePoint.Expect100Continue = value;
        }

        public static void SetUnsafeAuthenticatedConnectionSharing(this HttpWebRequest req, bool value)
        {
            req.UnsafeAuthenticatedConnectionSharing = value;
        }

        #region Task utilities

        /// <summary>
        /// HttpWebRequest.GetResponseAsync()
        /// </summary>
        public static Task<WebResponse> GetResponseAsync(this HttpWebRequest req, CancellationToken cancellationToken)
        {
            // A POST or PUT without a body is sent with "Content-Length: 0", as .NET does (Mono sends
            // no length, which servers refuse with 411).
            if (req.ContentLength < 0 && !req.SendChunked && (req.Method == "POST" || req.Method == "PUT"))
                req.ContentLength = 0;
            return FromAsync(req, req.BeginGetResponse, req.EndGetResponse, cancellationToken);
        }

        /// <summary>
        /// (HttpWebRequest => have response string)
        /// </summary>
        internal static Task<string> GetStringResponse(this HttpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetObjectResponse<string>(req, stream => new StreamReader(stream).ReadToEnd(), cancellationToken);
        }

        /// <summary>
        /// (HttpWebRequest => no response)
        /// </summary>
        public static Task GetVoidResponse(this HttpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs => // <= VoidTaskResult
            {
                GetResponseAsync(req, cancellationToken)
                    .ContinueWithTCS(tcs, resp =>
                    {
                        // Discard response
                        using (resp) { tcs.TrySetResult(); }
                    });
            });
        }

        /// <summary>
        /// (HttpWebRequest => callback(content length, response stream => Task))
        /// </summary>
        public static Task GetStreamResponse(this HttpWebRequest req,
            Func<long, Stream, Task> streamAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Stream and response stay open until the callback's task completes.
            return Task.Factory.StartNewTCS(tcs => // <= VoidTaskResult
            {
                GetResponseAsync(req, cancellationToken)
                    .ContinueWithTCS(tcs, resp =>
                    {
                        WebResponse respToDispose = resp;
                        try
                        {
                            var respStream = resp.GetResponseStream();
                            streamAction(resp.ContentLength, respStream)
                                .ContinueWithTCSTask(tcs, task =>
                                {
                                    respStream.Dispose();
                                    resp.Dispose();
                                    task.TransferToTCS(tcs);
                                });
                            respToDispose = null;
                        }
                        finally
                        {
                            if (respToDispose != null)
                                respToDispose.Dispose();
                        }
                    });
            });
        }

        public static Task<T> GetJsonResponse<T>(this HttpWebRequest req, DataContractJsonSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetObjectResponse<T>(req, serializer.ReadObject, cancellationToken);
        }

        public static Task<T> GetXMLResponse<T>(this HttpWebRequest req, XmlSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetObjectResponse<T>(req, serializer.Deserialize, cancellationToken);
        }

        /// <summary>
        /// Reads a (usually error) response's body; the response is disposed.
        /// </summary>
        public static Task<T> GetJsonResponse<T>(this HttpWebResponse resp, DataContractJsonSerializer serializer)
        {
            return Task<T>.Factory.StartNewTCS(tcs => tcs.TrySetResult(ReadObject<T>(resp, serializer.ReadObject)));
        }

        public static Task<T> GetXMLResponse<T>(this HttpWebResponse resp, XmlSerializer serializer)
        {
            return Task<T>.Factory.StartNewTCS(tcs => tcs.TrySetResult(ReadObject<T>(resp, serializer.Deserialize)));
        }

        #endregion

        #region Request body

        public static Task SetStringBody(this HttpWebRequest req, string body, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Buffered, so that it can be sent again after an authentication challenge.
            var bytes = Encoding.UTF8.GetBytes(body);
            return WriteBody(req, bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Sends stream from its position to its end as the body, reporting the bytes sent so far.
        /// </summary>
        public static Task SetBody(this HttpWebRequest req, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return req.SetStreamBody(stream.Length - stream.Position, Utils.UploadAction(stream, cancellationToken, progress), cancellationToken);
        }

        /// <summary>
        /// Sends parts as multipart/form-data; the length is computed before anything is sent.
        /// </summary>
        public static Task SetMultipart(this HttpWebRequest req, MultiPart.Part[] parts, CancellationToken cancellationToken)
        {
            var boundary = "--------" + Guid.NewGuid().ToString("N");
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            return req.SetStreamBody(MultiPart.GetLength(parts, boundary), (length, stream) => MultiPart.Write(parts, boundary, stream, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Sends the body unbuffered, so progress follows the network (and a request that meets an
        /// authentication challenge cannot resend it).
        /// </summary>
        public static Task SetStreamBody(this HttpWebRequest req,
            long length, Func<long, Stream, Task> requestStreamAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            req.AllowWriteStreamBuffering = false;
            return WriteBody(req, length, requestStreamAction, cancellationToken);
        }

        #endregion
        #endregion

        /// <summary>
        /// Sets ContentLength and lets requestStreamAction write the body; the request stream is
        /// closed when it is done.
        /// </summary>
        private static Task WriteBody(HttpWebRequest req, long length, Func<long, Stream, Task> requestStreamAction, CancellationToken cancellationToken)
        {
            req.ContentLength = length;

            return Task.Factory.StartNewTCS(tcs => // <= VoidTaskResult
            {
                FromAsync(req, req.BeginGetRequestStream, req.EndGetRequestStream, cancellationToken)
                    .ContinueWithTCS(tcs, reqStream =>
                    {
                        Stream streamToAbort = reqStream;
                        try
                        {
                            requestStreamAction(length, reqStream)
                                .ContinueWithTCSTask(tcs, task =>
                                {
                                    // Closing the request stream ends the body; a failed write
                                    // keeps its own fault.
                                    if (task.Status == TaskStatus.RanToCompletion)
                                        reqStream.Dispose();
                                    else
                                        req.Abort();
                                    task.TransferToTCS(tcs);
                                });
                            streamToAbort = null;
                        }
                        finally
                        {
                            if (streamToAbort != null)
                                req.Abort();
                        }
                    });
            });
        }

        internal static void SetHeader(this HttpWebRequest req, string name, string value)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                req.ContentType = value;
            else
                req.Headers[name] = value;
        }

        /// <summary>
        /// Begin/End adapted with FromAsync on a pool thread. A token already cancelled fails the
        /// task before any network call, a later one aborts the request and cancels the task; a
        /// fault carries the first inner exception (the WebException).
        /// </summary>
        private static Task<T> FromAsync<T>(HttpWebRequest req, Func<AsyncCallback, object, IAsyncResult> begin, Func<IAsyncResult, T> end, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var cancellationRegistration = cancellationToken.Register(req.Abort);

                    var task = Task<T>.Factory.FromAsync(begin, end, null)
                        .ContinueWith(task1 =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            if (task1.Status == TaskStatus.Faulted)
                                throw task1.Exception.InnerException;

                            return task1.Result;
                        }, cancellationToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    task.ContinueWith(_ => cancellationRegistration.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    return task;
                }, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default).Unwrap();
        }

        private static Task<T> GetObjectResponse<T>(HttpWebRequest req, Func<Stream, object> read, CancellationToken cancellationToken)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                GetResponseAsync(req, cancellationToken)
                    .ContinueWithTCS(tcs, resp => tcs.TrySetResult(ReadObject<T>(resp, read)));
            });
        }

        private static T ReadObject<T>(WebResponse resp, Func<Stream, object> read)
        {
            using (resp)
            using (var respStream = resp.GetResponseStream())
            {
                return (T)read(respStream);
            }
        }
    }

    /// <summary>
    /// multipart/form-data parts for HttpWebRequestExtension.SetMultipart.
    /// </summary>
    public static class MultiPart
    {
        private static readonly byte[] CrLf = { 13, 10 };

        public abstract class Part
        {
            private readonly string _header;

            protected Part(string name, string fileName, string contentType)
            {
                _header = "Content-Disposition: form-data; name=\"" + name + "\""
                    + (fileName == null ? null : "; filename=\"" + fileName + "\"")
                    + (contentType == null ? null : "\r\nContent-Type: " + contentType)
                    + "\r\n\r\n";
            }

            internal byte[] GetHead(string boundary)
            {
                return Encoding.UTF8.GetBytes("--" + boundary + "\r\n" + _header);
            }

            internal abstract long Length { get; }

            internal abstract Task WriteBody(Stream stream, CancellationToken cancellationToken);
        }

        public class ParameterPart : Part
        {
            private readonly byte[] _value;

            public ParameterPart(string name, string value) : base(name, null, null)
            {
                _value = Encoding.UTF8.GetBytes(value);
            }

            internal override long Length { get { return _value.Length; } }

            internal override Task WriteBody(Stream stream, CancellationToken cancellationToken)
            {
                return stream.WriteAsync(_value, 0, _value.Length, cancellationToken);
            }
        }

        /// <summary>
        /// A file part whose streamAction writes exactly length bytes.
        /// </summary>
        public class StreamActionPart : Part
        {
            private readonly long _length;
            private readonly Func<long, Stream, Task> _streamAction;

            public StreamActionPart(string name, string fileName, string contentType, long length, Func<long, Stream, Task> streamAction)
                : base(name, fileName, contentType)
            {
                _length = length;
                _streamAction = streamAction;
            }

            internal override long Length { get { return _length; } }

            internal override Task WriteBody(Stream stream, CancellationToken cancellationToken)
            {
                return _streamAction(_length, stream);
            }
        }

        internal static long GetLength(Part[] parts, string boundary)
        {
            return parts.Sum(part => part.GetHead(boundary).Length + part.Length + CrLf.Length) + GetTail(boundary).Length;
        }

        internal static async Task Write(Part[] parts, string boundary, Stream stream, CancellationToken cancellationToken)
        {
            foreach (var part in parts)
            {
                var head = part.GetHead(boundary);
                await stream.WriteAsync(head, 0, head.Length, cancellationToken).ConfigureAwait(false);
                await part.WriteBody(stream, cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(CrLf, 0, CrLf.Length, cancellationToken).ConfigureAwait(false);
            }
            var tail = GetTail(boundary);
            await stream.WriteAsync(tail, 0, tail.Length, cancellationToken).ConfigureAwait(false);
        }

        private static byte[] GetTail(string boundary)
        {
            return Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
        }
    }
}
