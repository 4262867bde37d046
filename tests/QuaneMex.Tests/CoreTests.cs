using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.OAuth2;
using Xunit;

namespace QuaneMex.Tests
{
    public class CoreTests
    {
        [DataContract]
        public class Echo { [DataMember] public string method, auth, filesize, error; [DataMember] public long length; }

        static readonly DataContractJsonSerializer EchoSerializer = new DataContractJsonSerializer(typeof(Echo));

        /// <summary>HttpListener on a free 127.0.0.1 port; handle gives (status, body) for a request and its body.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            public readonly string Url;
            public byte[] LastBody;
            public string LastContentType;

            public Server(Func<HttpListenerRequest, byte[], Tuple<int, string>> handle)
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start(); // a free port
                Url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
                tcp.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(() =>
                {
                    for (HttpListenerContext ctx; (ctx = _listener.GetContext()) != null;)
                    {
                        var body = new MemoryStream();
                        ctx.Request.InputStream.CopyTo(body);
                        LastBody = body.ToArray();
                        LastContentType = ctx.Request.ContentType;
                        var reply = handle(ctx.Request, LastBody);
                        ctx.Response.StatusCode = reply.Item1;
                        using (var writer = new StreamWriter(ctx.Response.OutputStream))
                            writer.Write(reply.Item2);
                    }
                }).IgnoreExceptions(); // ends when the listener is closed
            }

            public void Dispose() { _listener.Close(); }
        }

        /// <summary>Waits (bounded) for task; its fault's first inner exception, or null.</summary>
        static Exception Failure(Task task)
        {
            Assert.True(Task.WhenAny(task, Task.Delay(20000)).Result == task, "timed out");
            return task.IsFaulted ? task.Exception.InnerException : null;
        }

        static T Await<T>(Task<T> task) { Assert.Null(Failure(task)); return task.Result; }

        [Fact]
        public void FaultsAndCancellationsReachTheTcsUnwrapped()
        {
            var webException = new WebException("down");
            var faulted = Task.Factory.FaultedTask(webException);

            // Passed on twice, the fault stays the WebException itself (no nested AggregateException).
            TaskCompletionSource<int> tcs1 = new TaskCompletionSource<int>(), tcs2 = new TaskCompletionSource<int>();
            faulted.ContinueWithTCS(tcs1, () => tcs1.SetResult(1));
            tcs1.Task.ContinueWithTCS(tcs2, r => tcs2.SetResult(r));
            Assert.Same(webException, Failure(tcs2.Task));

            // The handler sees the AggregateException whose InnerException is the WebException.
            AggregateException handled = null;
            var tcs3 = new TaskCompletionSource<int>();
            tcs1.Task.ContinueWithExceptionHandlerTCS(tcs3, r => tcs3.SetResult(r), (tcs, e) => { handled = e; tcs.TrySetException(new CloudUnknownException()); });
            Assert.IsType<CloudUnknownException>(Failure(tcs3.Task));
            Assert.Same(webException, handled.InnerException);

            // A cancelled antecedent cancels without calling the handler.
            var cancelled = Task.FromCanceled<int>(new CancellationToken(true));
            var tcs4 = new TaskCompletionSource<VoidTaskResult>();
            cancelled.ContinueWithExceptionHandlerTCS(tcs4, r => { }, (tcs, e) => { throw new Exception("handler called"); });
            Assert.Null(Failure(tcs4.Task));
            Assert.True(tcs4.Task.IsCanceled);
        }

        [Fact]
        public void HttpErrorReachesHandlerWithItsResponse()
        {
            using (var server = new Server((req, body) => Tuple.Create(404, "{\"error\":\"nope\"}")))
            {
                var tcs = new TaskCompletionSource<string>();
                WebRequest.CreateHttp(server.Url + "missing").GetJsonResponse<Echo>(EchoSerializer).ContinueWithExceptionHandlerTCS(tcs, echo => tcs.SetResult("ok"), (t, e) =>
                {
                    var response = (HttpWebResponse)((WebException)e.InnerException).Response;
                    var code = response.StatusCode;
                    response.GetJsonResponse<Echo>(EchoSerializer).ContinueWithTCS(t, error => t.SetResult(code + " " + error.error));
                });
                Assert.Equal("NotFound nope", Await(tcs.Task));
            }
        }

        [Fact]
        public void MultipartSendsItsComputedLength()
        {
            using (var server = new Server((req, body) => Tuple.Create(200, "")))
            {
                var req = WebRequest.CreateHttp(server.Url);
                req.Method = "POST";
                var file = Encoding.UTF8.GetBytes("héllo");
                var parts = new MultiPart.Part[] { new MultiPart.ParameterPart("bid", "ü1"),
                    new MultiPart.StreamActionPart("fname", "ä.txt", "text/plain", file.Length, (length, stream) => stream.WriteAsync(file, 0, (int)length)) };
                // A length that differs from the bytes written makes closing or writing the request stream fail.
                Assert.Null(Failure(req.SetMultipart(parts, CancellationToken.None)));
                Assert.Null(Failure(req.GetVoidResponse()));
                var text = Encoding.UTF8.GetString(server.LastBody);
                var boundary = server.LastContentType.Split('=')[1];
                Assert.Equal(req.ContentLength, server.LastBody.Length);
                Assert.StartsWith("--" + boundary + "\r\nContent-Disposition: form-data; name=\"bid\"\r\n\r\nü1\r\n--" + boundary, text);
                Assert.Contains("filename=\"ä.txt\"\r\nContent-Type: text/plain\r\n\r\nhéllo\r\n--" + boundary + "--\r\n", text);
            }
        }

        [Fact]
        public void DefaultExternalTransferUploadsAWindowAndDownloads()
        {
            var data = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            using (var server = new Server((req, body) => req.HttpMethod == "GET"
                ? Tuple.Create(200, Convert.ToBase64String(data))
                : Tuple.Create(200, "{\"method\":\"" + req.HttpMethod + "\",\"filesize\":\"" + req.Headers["x-filesize"] + "\",\"length\":" + body.Length + "}")))
            {
                // As MediaFire does: a Substream window as body, a header set after SetStreamBody.
                var source = new MemoryStream(data) { Position = 1000 };
                var window = new Substream(source, 150000);
                // MediaFire hashes the window to its end, then rewinds it.
                var sha = System.Security.Cryptography.SHA256.Create();
                Assert.Equal(sha.ComputeHash(data, 1000, 150000), sha.ComputeHash(window));
                window.SetPosition(0);
                long uploaded = 0;
                var uploader = ExternalManager.ExternalTransfer.CreateExternalUploader(server.Url + "up");
                uploader.Method = "PUT";
                uploader.SetHeader("Content-Type", "application/octet-stream");
                Assert.Null(Failure(uploader.SetStreamBody(window, CancellationToken.None, n => uploaded = n)));
                uploader.SetHeader("x-filesize", window.Length.ToString());
                var echo = Await(uploader.GetJsonResponse<Echo>(EchoSerializer, CancellationToken.None));
                Assert.Equal("PUT 150000 150000", echo.method + " " + echo.filesize + " " + echo.length);
                Assert.Equal(data.Skip(1000).Take(150000), server.LastBody);
                Assert.Equal(150000, uploaded);
                var target = new MemoryStream();
                long downloaded = 0;
                var downloader = ExternalManager.ExternalTransfer.CreateExternalDownloader(server.Url + "down");
                Assert.Null(Failure(downloader.DownloadToStreamAsync(target, CancellationToken.None, n => downloaded = n)));
                Assert.Equal(Convert.ToBase64String(data), Encoding.UTF8.GetString(target.ToArray()));
                Assert.Equal(target.Length, downloaded);
            }
        }

        class AuthHandler : IAuthHandler
        {
            public string RefreshToken { get; set; }
            public int WebSteps;
            public WebAuthenticationMode SupportedWebAuthenticationMode { get { return WebAuthenticationMode.InternalWebView; } }
            public Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction) { throw new NotSupportedException(); }
            public Task<IShareData> AcquireShareData(bool exclusive) { return Task.Factory.CompletedTask<IShareData>(null); }
            public Task<Uri> WebAuthenticate(Uri startUri, Uri callbackUri, Uri denyUri, int width, int height, bool flag)
            {
                WebSteps++; // the redirect to the callback carries the code
                return Task.Factory.CompletedTask(new Uri(callbackUri, "?code=c%2F1"));
            }
        }

        class TestOAuth2Service : OAuth2Service
        {
            readonly string _url;
            public TestOAuth2Service(IAuthHandler handler, string url)
                : base(handler, new OAuth2Config(url + "auth", url + "token", null, "http://callback.test/", "id", "secret", new[] { "a", "b" }, "&x=y", 630, 500, false)) { _url = url; }
            public new Task Login() { return base.Login(); }
            public new Task Logout() { return base.Logout(); }
            public Task<string> Authorization() => HttpExecute<string>(_url + "api", (tcs, req) => req.GetJsonResponse<Echo>(EchoSerializer).ContinueWithTCS(tcs, echo => tcs.SetResult(echo.auth)));
        }

        [Fact]
        public void OAuth2LogsInByCodeThenByRefreshTokenAndSendsBearer()
        {
            using (var server = new Server((req, body) =>
            {
                var form = Encoding.UTF8.GetString(body);
                if (req.Url.AbsolutePath == "/api")
                    return Tuple.Create(200, "{\"auth\":\"" + req.Headers["Authorization"] + "\"}");
                if (form.StartsWith("grant_type=authorization_code&code=c%2F1&redirect_uri=http%3A%2F%2Fcallback.test%2F&client_id=id&client_secret=secret"))
                    return Tuple.Create(200, "{\"access_token\":\"a1\",\"expires_in\":3600,\"refresh_token\":\"r1\",\"token_type\":\"Bearer\"}");
                if (form.StartsWith("grant_type=refresh_token&refresh_token=r1&"))
                    return Tuple.Create(200, "{\"access_token\":\"a2\",\"expires_in\":3600,\"token_type\":\"Bearer\"}");
                return Tuple.Create(400, "{\"error\":\"invalid_grant\"}");
            }))
            {
                var handler = new AuthHandler();
                var first = new TestOAuth2Service(handler, server.Url);
                Assert.Null(Failure(first.Login()));
                Assert.Equal("r1", handler.RefreshToken);
                Assert.Equal("Bearer a1", Await(first.Authorization()));
                var second = new TestOAuth2Service(handler, server.Url);
                Assert.Null(Failure(second.Login()));
                Assert.Equal("Bearer a2", Await(second.Authorization()));
                Assert.Equal(1, handler.WebSteps);
                Assert.Null(Failure(second.Logout()));
                Assert.Null(handler.RefreshToken);
                Assert.IsType<UnauthorizedAccessException>(Failure(second.Authorization()));
                // A refused refresh token falls back to the web step.
                handler.RefreshToken = "stale";
                Assert.Null(Failure(second.Login()));
                Assert.Equal(2, handler.WebSteps);
                Assert.Equal("r1", handler.RefreshToken);
            }
        }
    }
}
