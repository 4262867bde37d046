/*
 * Tests the FTP client against a pyftpdlib process on a free loopback port, shared by all FtpTests
 * through a class fixture. FtpServer seeds a temporary root with a.txt and sub/b.txt and starts
 * python3 with one writable account through CloudServerFixture.StartServer. On dispose it stops
 * the process and deletes the folder. Tests sign in with TestAuthHandler dialog fields holding the
 * site, user, password and two further values. They then check both the client's ids and the real
 * files through OnDisk. Since all tests share one server, each writes under its own names: made,
 * mv, del, sub/up.bin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    /// <summary>Debian's pyftpdlib on a free 127.0.0.1 port, serving a temporary folder to one user.</summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The password holds a "|", the character that the kept token puts after the site, so
        /// sign-in runs with that separator inside a credential.
        /// </summary>
        public const string User = "burner", Password = "s3|cret";
        /// <summary>
        /// A fresh folder per fixture instance, removed in Dispose.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        public readonly string Site;
        readonly Process _process;

        public FtpServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "sub"));
            File.WriteAllText(Path.Combine(Root, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(Root, "sub", "b.txt"), "in sub");
            int port = CloudServerFixture.FreePort();
            // This URL is the first dialog field each sign-in passes.
            Site = "ftp://127.0.0.1:" + port;
            // pyftpdlib's -i and -p bind the address and port, -w allows writes, -d sets the
            // served folder, and -u and -P set the one account.
            _process = CloudServerFixture.StartServer(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {Root} -u {User} -P {Password}"), port);
        }

        public void Dispose()
        {
            // The process is stopped before its folder is deleted.
            CloudServerFixture.StopServer(_process);
            Directory.Delete(Root, true);
        }
    }

    public class FtpTests : IClassFixture<FtpServer>
    {
        readonly FtpServer _server;
        public FtpTests(FtpServer server) { _server = server; }

        /// <summary>
        /// Maps a path given in parts to the same file under the served folder, so tests can check
        /// what the client did.
        /// </summary>
        string OnDisk(params string[] path) => Path.Combine(new[] { _server.Root }.Concat(path).ToArray());

        ICloudService SignIn(TestAuthHandler handler = null)
        {
            // Five fields: site, user, password, then two empty values.
            var service = CloudStorageService.FTP.ServiceFactory.Create(handler ?? new TestAuthHandler(_server.Site, FtpServer.User, FtpServer.Password, "", ""));
            Assert.Null(Failure(service.Login()));
            return service;
        }

        ICloudFolder Root(ICloudService service) => Await(service.GetKnownFolder(KnownFolderKey.RootFolder));

        [Fact]
        public void SignInKeepsTheSiteAndCredentialsAndSignsInAgainSilently()
        {
            // With "sub" as the fourth field the TopFolder known folder lists sub. The fifth, "x",
            // is kept at the end of the token: site|user,password,x.
            var handler = new TestAuthHandler(_server.Site, FtpServer.User, FtpServer.Password, "sub", "x");
            var service = SignIn(handler);
            Assert.Equal(_server.Site + "|" + FtpServer.User + "," + FtpServer.Password + ",x", handler.RefreshToken);
            Assert.Equal("sub/b.txt", Await(Await(service.GetKnownFolder(KnownFolderKey.TopFolder)).List()).Single().Id);

            // Signing in again with the same handler uses the kept token, so Dialogs stays at 1.
            SignIn(handler); // a new start: the kept token, no dialog
            Assert.Equal(1, handler.Dialogs);
        }

        [Fact]
        public void WrongPasswordIsUnauthorizedAndKeepsNoToken()
        {
            var handler = new TestAuthHandler(_server.Site, FtpServer.User, "wrong", "", "");
            var error = Failure(CloudStorageService.FTP.ServiceFactory.Create(handler).Login());
            Assert.IsType<UnauthorizedAccessException>(error);
            // The FTP failure is kept as the inner WebException of the
            // UnauthorizedAccessException.
            Assert.IsType<WebException>(error.InnerException);
            Assert.Null(handler.RefreshToken);
        }

        [Fact]
        public void ListsTheRootAndASubfolder()
        {
            var root = Root(SignIn());
            Assert.Null(Failure(root.Load()));
            var entries = Await(root.List());
            var file = (ICloudFile)entries.Single(e => e.Name == "a.txt");
            Assert.Equal("a.txt", file.Id);
            Assert.Equal(5, file.FileSize);
            // The listed modified time is compared with the file's UTC write time on disk, within
            // one day.
            Assert.True(Math.Abs((file.ModifiedDate - File.GetLastWriteTimeUtc(OnDisk("a.txt"))).TotalDays) < 1);
            var sub = (ICloudFolder)entries.Single(e => e.Name == "sub");

            var inSub = (ICloudFile)Await(sub.List()).Single();
            // Id is the path from the root, and Name is only its last part.
            Assert.Equal(new[] { "sub/b.txt", "b.txt" }, new[] { inSub.Id, inSub.Name });
            Assert.Equal(6, inSub.FileSize);
        }

        [Fact]
        public void DownloadsAFile()
        {
            var file = (ICloudFileReadWrite)SignIn().GetFileById("sub/b.txt");
            var received = new MemoryStream();
            Assert.Null(Failure(file.ReadStream(Utils.DownloadAction(received, CancellationToken.None, null), CancellationToken.None)));
            Assert.Equal("in sub", Encoding.UTF8.GetString(received.ToArray()));
        }

        [Fact]
        public void UploadsAFile()
        {
            // Seed 9 makes the random bytes the same on every run.
            var sent = new byte[100000]; // past the 64 KB where the body length is set
            new Random(9).NextBytes(sent);
            var sub = (ICloudFolderCreateFileWrite)SignIn().GetFolderById("sub");
            var file = Await(sub.CreateFileWriteStream("up.bin", sent.Length, Utils.UploadAction(new MemoryStream(sent), CancellationToken.None, null), CancellationToken.None));
            Assert.Equal("sub/up.bin", file.Id);
            Assert.Equal(sent, File.ReadAllBytes(OnDisk("sub", "up.bin")));
        }

        [Fact]
        public void CreatesAFolder()
        {
            var folder = Await(Root(SignIn()).CreateFolder("made", CancellationToken.None));
            Assert.True(Directory.Exists(OnDisk("made")));
            // A folder returned by CreateFolder is already marked loaded.
            Assert.True(folder.Loaded);
            Assert.Equal("made", folder.Id);
        }

        [Fact]
        public void RenamesAndMovesFilesAndFolders()
        {
            Directory.CreateDirectory(OnDisk("mv", "inner"));
            File.WriteAllText(OnDisk("mv", "old.txt"), "moving");
            var service = SignIn();

            var renamed = Await(service.GetFileById("mv/old.txt").Rename("new.txt"));
            // A rename keeps the file's folder in its id.
            Assert.Equal("mv/new.txt", renamed.Id);
            Assert.Equal("moving", File.ReadAllText(OnDisk("mv", "new.txt")));

            var moved = Await(renamed.Move(service.GetFolderById("mv/inner")));
            Assert.Equal("mv/inner/new.txt", moved.Id);
            Assert.True(File.Exists(OnDisk("mv", "inner", "new.txt")));

            // Renaming a folder carries its contents along, as the checks on box/new.txt show.
            Await(service.GetFolderById("mv/inner").Rename("box"));
            Assert.True(File.Exists(OnDisk("mv", "box", "new.txt")));
            Assert.False(Directory.Exists(OnDisk("mv", "inner")));

            // Into the root, ids keep no leading slash.
            Assert.Equal("new.txt", Await(service.GetFileById("mv/box/new.txt").Move(Root(service))).Id);
            // A folder moved into the root also gets an id with no leading slash.
            Assert.Equal("box", Await(service.GetFolderById("mv/box").Move(Root(service))).Id);
            Assert.True(Directory.Exists(OnDisk("box")));
        }

        [Fact]
        public void DeletesAFileAndAFolder()
        {
            Directory.CreateDirectory(OnDisk("del"));
            File.WriteAllText(OnDisk("del", "gone.txt"), "x");
            var service = SignIn();
            // Deletes the file first, then the emptied folder.
            Assert.Null(Failure(service.GetFileById("del/gone.txt").Delete()));
            Assert.False(File.Exists(OnDisk("del", "gone.txt")));
            Assert.Null(Failure(service.GetFolderById("del").Delete()));
            Assert.False(Directory.Exists(OnDisk("del")));
        }
    }
}
