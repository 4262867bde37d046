/*
 * Runs the SharePoint provider against the fixture's SharePoint site at the server's
 * "sharepoint/site/" path. The constructor signs in with site, user and password, then creates a
 * fresh document library under the Documents known folder for each test. The online-site test
 * needs HTTPS under a *.sharepoint.com name. For that, HttpsFront creates a self-signed
 * certificate and opens a loopback listener that serves both as an HTTP proxy (CONNECT) and as a
 * direct TLS endpoint. The listener relays decrypted traffic to the plain-HTTP server and rewrites
 * the Host header on the way. It sets state for the whole process once and keeps it: the cached
 * port, ServicePointManager's certificate callback and WebRequest.DefaultWebProxy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.SharePoint;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // SharePoint (016) against the stand-in's site, created as its picker creates it and signed in
    // with the site address, user and password as its login form passes them.
    [Collection("CloudServers")]
    public class SharePointTests
    {
        private const string User = "STANDIN\\user", Password = "secret";
        /// <summary>
        /// Zero until HttpsFront first runs, then holds the listener's port, so only one
        /// certificate and one listener exist per process.
        /// </summary>
        private static int httpsFront;
        private readonly CloudServerFixture fixture;
        private readonly string site;
        private readonly TestAuthHandler handler;
        private readonly ICloudService service;
        private readonly ICloudFolder root;
        private readonly ICloudFolder library; // a fresh document library, for each test

        public SharePointTests(CloudServerFixture fixture)
        {
            this.fixture = fixture;
            // The site address the login form would pass, ending in '/', which the refresh-token
            // assertions below rely on.
            site = fixture.Server.Url + "sharepoint/site/";
            handler = new TestAuthHandler(site, User, Password);
            service = ServiceFactory.Create(handler);
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.Documents));
            library = Await(root.CreateFolder("t" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        }

        /// <summary>
        /// Sorted with OrderBy, so assertions do not depend on the order in which the server lists
        /// entries.
        /// </summary>
        private string[] Names(ICloudFolder folder)
        {
            return Await(folder.List()).Select(entry => entry.Name).OrderBy(name => name).ToArray();
        }

        [Fact]
        public void SignInIsKeptForTheNextLoginAndNamesTheAccount()
        {
            // The kept token is the site address, then the domain, user and password joined by ':'
            // with the backslash replaced, then the server-relative site path, with '|' between
            // the three parts.
            Assert.Equal(site + "|STANDIN:user:secret|sharepoint/site", handler.RefreshToken);

            // This handler has no site, user or password, so the login can only succeed through
            // the copied token.
            var again = ServiceFactory.Create(new TestAuthHandler { RefreshToken = handler.RefreshToken });
            Assert.Null(Failure(again.Login()));
            var info = Await(again.GetAccountInfo());
            Assert.Equal(User, info.userName);
            Assert.Equal("Site Administrator", info.accountType);
        }

        [Theory]
        [InlineData(User, "wrong")]
        [InlineData("user", Password)] // no DOMAIN\
        public void ASignInThatDoesNotFitIsRefused(string user, string password)
        {
            var refused = new TestAuthHandler(site, user, password);
            Assert.IsType<UnauthorizedAccessException>(Failure(ServiceFactory.Create(refused).Login()));
            // A refused sign-in must leave no token behind for a later login to reuse.
            Assert.Null(refused.RefreshToken);
        }

        [Fact]
        public void ListsTheLibrariesAndAFolder()
        {
            var libraries = Await(root.List());
            Assert.Contains(libraries, entry => entry.Name == "Documents");
            // Both the name and the Id must match, so the library found by listing is the one the
            // constructor created.
            Assert.Contains(libraries, entry => entry.Name == library.Name && entry.Id == library.Id);

            Upload(library, "a b.txt", "hello");
            var sub = Await(library.CreateFolder("sub", CancellationToken.None));
            // An empty file placed in the subfolder shows that nested listing works and that
            // zero-length uploads are accepted.
            Upload(sub, "c.txt", "");
            var listed = Await(library.List());
            Assert.Equal(new[] { "a b.txt", "sub" }, listed.Select(entry => entry.Name).OrderBy(name => name));
            Assert.Equal(5, listed.OfType<ICloudFile>().Single().FileSize);
            Assert.Equal(new[] { "c.txt" }, Names(sub));

            // Looked up by the library's Id and then loaded; the name only has to be right after
            // Load.
            var loaded = service.GetFolderById(library.Id);
            Assert.Null(Failure(loaded.Load()));
            Assert.Equal(library.Name, loaded.Name);
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            var file = Upload(Await(library.CreateFolder("dir", CancellationToken.None)), "u.txt", "first");
            Assert.Equal("first", Read(file));

            // Assert.Same requires WriteStream to hand back the same file object, which is then
            // read again to see the new content.
            Assert.Same(file, Await(((ICloudFileReadWrite)file).WriteStream(6, Bytes("second"), CancellationToken.None)));
            Assert.Equal("second", Read(file));

            Assert.Equal("", Read(Await(library.CreateFile("empty.txt", CancellationToken.None))));
        }

        [Fact]
        public void FindsByNameAndFindsNothingForAMissingName()
        {
            Upload(library, "f.txt", "x");
            // The search is case-insensitive: "F.TXT" finds "f.txt". A name with no match yields
            // an empty result, not a failure.
            var found = Await(((ICloudFolderFind)library).Find("F.TXT")).Single();
            Assert.Equal("f.txt", found.Name);
            Assert.Equal("x", Read((ICloudFile)found));
            Assert.Empty(Await(((ICloudFolderFind)library).Find("missing.txt")));
        }

        [Fact]
        public void RenamesAndDeletes()
        {
            var file = Upload(library, "old.txt", "data");
            var sub = Await(library.CreateFolder("sub", CancellationToken.None));
            Assert.Null(Failure(file.Load())); // an upload's item id comes with its metadata

            // The renamed entry keeps its content, which is read through the object Rename
            // returned.
            var renamed = Await(file.Rename("new.txt"));
            Assert.Equal("new.txt", renamed.Name);
            Assert.Equal("data", Read((ICloudFile)renamed));
            Assert.Equal("box", Await(sub.Rename("box")).Name);
            Assert.Equal(new[] { "box", "new.txt" }, Names(library));

            Assert.Null(Failure(renamed.Delete()));
            Assert.Equal(new[] { "box" }, Names(library));
            // Deleting the library itself must remove it from the libraries listed at the root.
            Assert.Null(Failure(library.Delete()));
            Assert.DoesNotContain(Await(root.List()), entry => entry.Name == library.Name);
        }

        [Fact]
        public void MovesAFileIntoAFolder()
        {
            var file = Upload(library, "m.txt", "moved");
            var sub = Await(library.CreateFolder("sub", CancellationToken.None));

            var moved = Await(file.Move(sub));
            Assert.Equal(new[] { "sub" }, Names(library));
            // The moved entry's Id must equal the Id under which the subfolder lists it.
            Assert.Equal(Await(sub.List()).Single().Id, moved.Id);
            Assert.Equal("moved", Read((ICloudFile)moved));
        }

        [Fact]
        public void SignsInToAnOnlineSiteThroughTheTokenService()
        {
            // A *.sharepoint.com site signs in through the token service and the site's cookies.
            // The login form's address keeps only its host (ParseSiteUrl), so the stand-in's
            // (behind a TLS front) is given as a kept sign-in.
            var front = HttpsFront(new Uri(fixture.Server.Url).Port);
            var online = "https://team.sharepoint.com/sharepoint/site/";
            // The token holds the online address and the credentials but no third part; this
            // address makes Login take the token-service path.
            var onlineService = ServiceFactory.Create(new TestAuthHandler { RefreshToken = online + "|STANDIN:user:secret" });
            Assert.Null(Failure(onlineService.Login()));
            Assert.Equal(User, Await(onlineService.GetAccountInfo()).userName);
            var libraries = Await(Await(onlineService.GetKnownFolder(KnownFolderKey.Documents)).List());
            // The constructor's library, created over plain HTTP, is reached again through the
            // online address, since both resolve to the same server.
            Assert.Equal("data", Read(Upload(libraries.OfType<ICloudFolder>().Single(entry => entry.Name == library.Name), "o.txt", "data")));

            // Any other https site is on the premises: it signs in with the user and password.
            var premises = new TestAuthHandler("https://127.0.0.1:" + front + "/sharepoint/site/", User, Password);
            Assert.Null(Failure(ServiceFactory.Create(premises).Login()));
            // StartsWith is used because the token ends with a third part after the last '|',
            // which this assertion leaves open.
            Assert.StartsWith("https://127.0.0.1:" + front + "/sharepoint/site/|STANDIN:user:secret|", premises.RefreshToken);
        }

        [Theory]
        [InlineData("name the site refuses", typeof(CloudInvaildFileNameException))]
        [InlineData("name the client refuses", typeof(CloudInvaildFileNameException))]
        [InlineData("file outside a library", typeof(CloudCreateFileNotSupportException))]
        [InlineData("missing file", typeof(CloudFileNotFoundException))]
        [InlineData("missing library", typeof(CloudFileNotFoundException))]
        public void MistakesFailWithTheirCloudException(string mistake, Type expected)
        {
            // Builds the failing call for each row. "a:b" is a name the site rejects, and
            // "page_files" is one the client rejects. A file directly under the root has no
            // library to go into. The missing file's Id is made by inserting "/nothing.txt" before
            // the '|' of the library's Id. The last choice lists a library path named "gone".
            Task task =
                mistake == "name the site refuses" ? library.CreateFolder("a:b", CancellationToken.None) :
                mistake == "name the client refuses" ? library.CreateFolder("page_files", CancellationToken.None) :
                mistake == "file outside a library" ? root.CreateFile("a.txt", CancellationToken.None) :
                mistake == "missing file" ? ((ICloudFileReadWrite)service.GetFileById(library.Id.Replace("|", "/nothing.txt|"))).ReadStream((length, stream) => Task.FromResult(0), CancellationToken.None) :
                service.GetFolderById("SharePoint/gone|{00000000-0000-0000-0000-000000000000}").List();
            Assert.IsType(expected, Failure(task));
        }

        /// <summary>
        /// The port of an https front for the stand-in's port, also reached as
        /// https://team.sharepoint.com through this process's proxy (loopback addresses bypass it),
        /// which it tunnels: TLS with a self-signed certificate made by Mono's makecert, which
        /// this process alone trusts.
        /// </summary>
        private static int HttpsFront(int port)
        {
            // A later call reuses the first front, whatever port is passed.
            if (httpsFront != 0)
                return httpsFront;
            var file = Path.Combine(Path.GetTempPath(), "sharepoint-" + Guid.NewGuid().ToString("N"));
            using (var makecert = Process.Start(new ProcessStartInfo("makecert", "-r -n CN=127.0.0.1 -p12 " + file + ".pfx pw " + file + ".cer") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                makecert.StandardOutput.ReadToEnd();
                // Fails the test if makecert takes longer than 30 seconds.
                Assert.True(makecert.WaitForExit(30000));
            }
            var pfx = File.ReadAllBytes(file + ".pfx"); // each connection gets its own copy: Mono's TLS can lose a shared one's key
            var certificate = new X509Certificate2(pfx, "pw");
            // Both files are removed once the PKCS#12 bytes are held in memory.
            File.Delete(file + ".pfx");
            File.Delete(file + ".cer");
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None || cert.GetCertHashString() == certificate.GetCertHashString();
            // Port 0 lets the system pick a free loopback port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop runs on a background thread, so it never keeps the process alive.
            // Relay is not awaited, so each connection is served while the next accept waits.
            new Thread(() =>
            {
                while (true)
                    Relay(listener.AcceptTcpClient(), new X509Certificate2(pfx, "pw"), port).IgnoreExceptions();
            }) { IsBackground = true }.Start();
            httpsFront = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The second argument turns on bypass for local addresses, so only non-local hosts
            // such as team.sharepoint.com go through this listener as a proxy.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + httpsFront + "/", true);
            return httpsFront;
        }

        private static async Task Relay(TcpClient client, X509Certificate2 certificate, int port)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            using (var server = new TcpClient())
            {
                var first = new byte[1];
                // Peeks at the first byte without consuming it, so a direct TLS handshake stays
                // intact for AuthenticateAsServerAsync.
                client.Client.Receive(first, SocketFlags.Peek);
                // If the first byte is 'C', the request line and headers are consumed one byte at
                // a time up to the blank line. For example, "CONNECT team.sharepoint.com:443
                // HTTP/1.1\r\n...\r\n\r\n" is swallowed, and TLS starts on the bytes after it.
                for (var head = ""; first[0] == 'C' && !head.EndsWith("\r\n\r\n"); ) // a proxy's CONNECT request
                    head += (char)client.GetStream().ReadByte();
                var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                if (first[0] == 'C')
                    client.GetStream().Write(established, 0, established.Length);
                await tls.AuthenticateAsServerAsync(certificate);
                // Connects to the fixture's plain-HTTP server on loopback, after the TLS handshake
                // with the client.
                await server.ConnectAsync(IPAddress.Loopback, port);
                // Requests flow through ToServer and responses are copied back into TLS. WhenAny
                // ends the relay as soon as either direction finishes, and the using blocks then
                // close all three connections.
                await Task.WhenAny(ToServer(tls, server.GetStream(), "Host: 127.0.0.1:" + port), server.GetStream().CopyToAsync(tls));
            }
        }

        /// <summary>
        /// Copies the requests, each with the stand-in's own Host (its listener serves no other).
        /// </summary>
        private static async Task ToServer(Stream from, Stream to, string host)
        {
            // Code page 28591 is ISO-8859-1, which maps each byte to one char and back, so request
            // bodies survive the string round trip.
            var latin1 = Encoding.GetEncoding(28591);
            var buffer = new byte[65536];
            int read;
            while ((read = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                // Rewrites the online host to the server's own address; all other bytes pass
                // through unchanged.
                var bytes = latin1.GetBytes(latin1.GetString(buffer, 0, read).Replace("Host: team.sharepoint.com", host));
                await to.WriteAsync(bytes, 0, bytes.Length);
            }
        }
    }
}
