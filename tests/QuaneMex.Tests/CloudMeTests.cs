/*
 * Tests a WebDAV-backed cloud client against a local WebDAV server that serves one folder to a
 * single user over HTTP Basic, covering sign-in, listing and download. The nested Server fixture
 * seeds that folder with two files. Each test signs in afresh through a TestAuthHandler and waits
 * for every task with the collection fixture's bounded Failure and Await helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CloudStorageService;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    /// <summary>npm's webdav-server (stubs/WebDavServer), serving a folder to one user (HTTP Basic).</summary>
    [Collection("CloudServers")]
    public class CloudMeTests : IClassFixture<CloudMeTests.Server>
    {
        /// <summary>
        /// The one account the server accepts; tests hand both values to the client as the login
        /// dialog's fields.
        /// </summary>
        internal const string User = "burner", Password = "s3cret";

        public class Server : NodeServer
        {
            /// <summary>
            /// The trailing arguments seed the served folder as name=content pairs: a.txt holds the
            /// five bytes ListsTheRootAndAFolder checks, and the file under "my docs" holds the
            /// text DownloadsAFile reads.
            /// </summary>
            public Server() : base("WebDavServer", "CloudMe.webdav.cloudme.com", "{1}/files " + User + " " + Password,
                "a.txt=hello", "my docs/b c.txt=in sub") { }
        }

        /// <summary>
        /// Without a handler it answers the dialog with the valid account; either way Login must
        /// finish without fault inside the fixture's time limit.
        /// </summary>
        static ICloudService SignIn(TestAuthHandler handler = null)
        {
            var service = CloudStorageService.CloudMe.ServiceFactory.Create(handler ?? new TestAuthHandler(User, Password));
            Assert.Null(Failure(service.Login()));
            return service;
        }

        [Fact]
        public void SignInKeepsTheCredentialsAndSignsInAgainSilently()
        {
            var handler = new TestAuthHandler(User, Password);
            SignIn(handler);
            // The kept token is the credentials themselves, joined as user:password.
            Assert.Equal(User + ":" + Password, handler.RefreshToken);
            SignIn(new TestAuthHandler { RefreshToken = handler.RefreshToken }); // no fields: no dialog
        }

        [Fact]
        public void WrongPasswordIsUnauthorizedAndKeepsNoToken()
        {
            var handler = new TestAuthHandler(User, "wrong");
            // A rejected password faults Login with UnauthorizedAccessException.
            Assert.IsType<UnauthorizedAccessException>(Failure(CloudStorageService.CloudMe.ServiceFactory.Create(handler).Login()));
            Assert.Null(handler.RefreshToken);
        }

        [Fact]
        public void ListsTheRootAndAFolder()
        {
            var entries = Await(Await(SignIn().GetKnownFolder(KnownFolderKey.Root)).List());
            // Five is the byte length of "hello".
            Assert.Equal(5, ((ICloudFile)entries.Single(e => e.Name == "a.txt")).FileSize);
            var folder = (ICloudFolder)entries.Single(e => e.Name == "my docs"); // names are escaped in addresses
            // A child's Id is its path from the served root, with the space left unescaped.
            Assert.Equal("my docs/b c.txt", Await(folder.List()).Single().Id);
        }

        [Fact]
        public void DownloadsAFile()
        {
            var file = (ICloudFileReadWrite)SignIn().GetFileById("my docs/b c.txt");
            var received = new MemoryStream();
            Assert.Null(Failure(file.ReadStream(Utils.DownloadAction(received, CancellationToken.None, null), CancellationToken.None)));
            Assert.Equal("in sub", Encoding.UTF8.GetString(received.ToArray()));
        }
    }
}
