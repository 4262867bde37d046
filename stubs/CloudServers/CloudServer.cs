// Stands in for the cloud-storage services' remote servers, which can't be reached from here: one
// HttpListener on 127.0.0.1 that hands each request to the routes registered for the first segment
// of its path (/dropbox/... to DropboxRoutes). Each service keeps its own FileTree.
// Start: mono CloudServers.exe [port] (default 8790; each service then holds a little sample
// content, see FileTree); the tests start it in-process.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace CloudServers
{
    /// <summary>
    /// One service's routes. Handle reads the call and sets its reply; calls to one service are
    /// handled one at a time.
    /// </summary>
    public interface IRoutes
    {
        void Handle(Call call);
    }

    public class CloudServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        // One line per service: its path prefix and its routes.
        private readonly Dictionary<string, IRoutes> _services = new Dictionary<string, IRoutes>(StringComparer.OrdinalIgnoreCase)
        {
            { "box", new BoxRoutes() },
            { "dropbox", new DropboxRoutes() },
            { "google", new GoogleDriveRoutes() },
            { "mediafire", new MediaFireRoutes() },
            { "sugarsync", new SugarSyncRoutes() },
            { "sharepoint", new SharePointRoutes() },
            { "zipshare", new ZipShareRoutes() },
            { "obvoria", new ObvoRiaRoutes() },
            { "skydrive", new SkyDriveRoutes() },
        };

        /// <summary>
        /// The server's address, "http://127.0.0.1:port/".
        /// </summary>
        public readonly string Url;

        public CloudServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public IEnumerable<string> Services
        {
            get { return _services.Keys; }
        }

        public static void Main(string[] args)
        {
            FileTree.WithSamples = true;
            using (var server = new CloudServer(args.Length > 0 ? int.Parse(args[0]) : 8790))
            {
                Console.WriteLine("Cloud stand-in on " + server.Url + " (" + string.Join(", ", server.Services) + "); Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        /// <summary>
        /// Reads the request whole, lets the service's routes answer it and sends the reply; an
        /// unknown service or route gets 404, a failing route 500.
        /// </summary>
        private void Serve(HttpListenerContext context)
        {
            try
            {
                var call = new Call(context.Request);
                try
                {
                    var path = call.Path;
                    var slash = path.IndexOf('/', 1);
                    var name = slash < 0 ? path.Substring(1) : path.Substring(1, slash - 1);
                    IRoutes routes;
                    if (_services.TryGetValue(name, out routes))
                    {
                        call.Path = slash < 0 ? "" : path.Substring(slash);
                        call.BaseUrl += "/" + name;
                        lock (routes)
                            routes.Handle(call);
                    }
                }
                catch (Exception e)
                {
                    call.Text(500, e.ToString());
                }
                call.Send(context.Response);
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }
    }
}
