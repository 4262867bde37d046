using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServers;
using CloudStorageService;
using Xunit;

namespace QuaneMex.Tests
{
    /// <summary>
    /// Cloud tests join [Collection("CloudServers")]: the stand-in runs once per test run on a free
    /// loopback port, and every appSettings value that starts with App.config's stand-in address
    /// is re-pointed to it before any service reads its settings. The collection runs alone, after
    /// the others, so that no other test reads the configuration while it is re-pointed.
    /// </summary>
    [CollectionDefinition("CloudServers", DisableParallelization = true)]
    public class CloudServersCollection : ICollectionFixture<CloudServerFixture>
    {
    }

    public class CloudServerFixture
    {
        private const string ConfigBase = "http://127.0.0.1:8790/";
        private static readonly Lazy<CloudServer> Started = new Lazy<CloudServer>(Start);

        public CloudServer Server { get { return Started.Value; } }

        public CloudServerFixture()
        {
            Assert.NotNull(Server);
        }

        private static CloudServer Start()
        {
            var server = new CloudServer(FreePort());
            // Mono builds AppSettings afresh from its cached Configuration at each read: that is
            // where the values are re-pointed. (System.Web's HttpUtility reloads that Configuration
            // on Mono and so undoes this; neither the stand-in nor the tests use it.)
            foreach (KeyValueConfigurationElement setting in AppSettings())
                if (setting.Value.StartsWith(ConfigBase))
                    setting.Value = server.Url + setting.Value.Substring(ConfigBase.Length);
            return server;
        }

        /// <summary>
        /// The cached settings that every appSettings read is built from (see Start).
        /// </summary>
        public static KeyValueConfigurationCollection AppSettings()
        {
            var system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            return config.AppSettings.Settings;
        }

        /// <summary>
        /// Waits (bounded) for task; its fault's first inner exception, or null.
        /// </summary>
        public static Exception Failure(Task task)
        {
            Assert.True(Task.WhenAny(task, Task.Delay(30000)).Result == task, "timed out");
            return task.IsFaulted ? task.Exception.InnerException : null;
        }

        public static T Await<T>(Task<T> task)
        {
            Assert.Null(Failure(task));
            return task.Result;
        }

        public static Func<long, Stream, Task> Bytes(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length);
        }

        public static string Read(ICloudFile file)
        {
            var text = new MemoryStream();
            Assert.Null(Failure(((ICloudFileReadWrite)file).ReadStream((length, stream) => stream.CopyToAsync(text), CancellationToken.None)));
            return Encoding.UTF8.GetString(text.ToArray());
        }

        /// <summary>
        /// A file of text made in the folder, in one step where the folder writes a new file itself.
        /// </summary>
        public static ICloudFile Upload(ICloudFolder into, string name, string text)
        {
            var direct = into as ICloudFolderCreateFileWrite;
            return Await(direct != null ? direct.CreateFileWriteStream(name, Encoding.UTF8.GetByteCount(text), Bytes(text), CancellationToken.None)
                : ((ICloudFileReadWrite)Await(into.CreateFile(name, CancellationToken.None))).WriteStream(Encoding.UTF8.GetByteCount(text), Bytes(text), CancellationToken.None));
        }

        public static string[] Names(ICloudFolder folder)
        {
            return Await(folder.List()).Select(entry => entry.Name).ToArray();
        }

        public static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>
        /// A served stand-in's process, its output drained, once its port takes connections (bounded).
        /// </summary>
        public static Process StartServer(ProcessStartInfo start, int port)
        {
            start.UseShellExecute = false;
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            var process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (var until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try { using (new TcpClient("127.0.0.1", port)) return process; }
                catch (SocketException) { if (DateTime.Now > until || process.HasExited) { StopServer(process); throw; } }
            }
        }

        public static void StopServer(Process process)
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit(5000);
        }
    }

    /// <summary>
    /// The host's part of sign-in: the login dialog is answered with the given fields, and the web
    /// step follows the stand-in's redirects up to the callback (or deny) page.
    /// </summary>
    public class TestAuthHandler : IAuthHandler
    {
        private readonly string[] _fields;
        public int WebSteps, Dialogs;
        public WebAuthenticationMode Mode = WebAuthenticationMode.InternalWebView;
        public Uri Started, Approval; // the last web step's start and approval (deny) pages

        public TestAuthHandler(params string[] fields)
        {
            _fields = fields;
        }

        public string RefreshToken { get; set; }

        public WebAuthenticationMode SupportedWebAuthenticationMode
        {
            get { return Mode; }
        }

        public Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            ++Dialogs;
            return loginAction(_fields, CancellationToken.None);
        }

        public Task<IShareData> AcquireShareData(bool exclusive)
        {
            return Task.FromResult<IShareData>(null);
        }

        public Task<Uri> WebAuthenticate(Uri startUri, Uri callbackUri, Uri denyUri, int width, int height, bool flag)
        {
            ++WebSteps;
            Started = startUri;
            Approval = denyUri;
            return Task.Run(() =>
            {
                var uri = startUri;
                while (!uri.AbsoluteUri.StartsWith(callbackUri.AbsoluteUri) && (denyUri == null || !uri.AbsoluteUri.StartsWith(denyUri.AbsoluteUri)))
                {
                    var req = WebRequest.CreateHttp(uri);
                    req.AllowAutoRedirect = false;
                    using (var resp = req.GetResponse())
                        uri = new Uri(uri, resp.Headers["Location"]);
                }
                return uri;
            });
        }
    }
}
