/*
 * Exercises the Box client against a local server shared through the CloudServers collection.
 * xUnit makes a new instance for each test, so the constructor signs in with a fresh
 * TestAuthHandler, takes the root folder and creates a uniquely named folder beneath it. Every
 * test works inside that folder, so tests do not see one another's files. Write and Upload send
 * text as UTF-8 through WriteStream, and results go through the fixture's Await, Read and Failure
 * helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.Box;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // Box (011) against the stand-in, created as its picker creates it.
    [Collection("CloudServers")]
    public class BoxTests
    {
        /// <summary>
        /// One handler for each test. It counts the web sign-in steps and keeps the refresh token
        /// that later logins reuse.
        /// </summary>
        private readonly TestAuthHandler handler = new TestAuthHandler();
        private readonly ICloudService service;
        private readonly ICloudFolder root;
        private readonly ICloudFolder folder; // a fresh folder under the root, for each test

        public BoxTests(CloudServerFixture fixture)
        {
            service = ServiceFactory.Create(handler);
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.None));
            // "t" plus the 32 hex digits of a new Guid, so folder names do not collide across
            // tests or runs.
            folder = Await(root.CreateFolder("t" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        }

        private static ICloudFile Write(ICloudFile file, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // WriteStream is told the byte count first and then calls back to write the bytes. It
            // returns the resulting file, which the upload test checks is the same object.
            return Await(((ICloudFileReadWrite)file).WriteStream(bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None));
        }

        private ICloudFile Upload(ICloudFolder into, string name, string text)
        {
            return Write(Await(into.CreateFile(name, CancellationToken.None)), text);
        }

        [Fact]
        public void SignInKeepsTheRefreshTokenForTheNextLogin()
        {
            // The constructor's Login needed one web step. A second Login with the same handler
            // must not add another, because it signs in with the stored refresh token.
            Assert.Equal(1, handler.WebSteps);
            var first = handler.RefreshToken;
            Assert.NotNull(first);

            var again = ServiceFactory.Create(handler);
            Assert.Null(Failure(again.Login()));
            Assert.Equal(1, handler.WebSteps);
            Assert.NotEqual(first, handler.RefreshToken); // Box hands out a new one at each refresh
            Assert.Equal("1", Await(again.GetAccountInfo()).userId);
        }

        [Fact]
        public void AccountInfoAndQuotaFollowTheUploads()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("Stand-in User", info.userName);
            Assert.Equal("user@127.0.0.1", info.email);
            Assert.Equal("user", info.accountType);
            // 250 << 20 is 262,144,000 bytes, that is, 250 MB.
            Assert.Equal(250L << 20, Await(service.GetMaxUploadSize()));

            var before = Await(service.GetQuota());
            Upload(folder, "q.txt", "12345");
            var after = Await(service.GetQuota());
            // 10 << 30 is 10 GB in total. The available space drops by exactly 5, the byte count
            // of "12345".
            Assert.Equal(10L << 30, after.total);
            Assert.Equal(before.available - 5, after.available);
        }

        [Fact]
        public void ListsTheRootAndASubfolder()
        {
            Assert.Equal(EntryCapability.CreateFolder, root.Capability);
            Assert.Contains(Await(root.List()), entry => entry.Name == folder.Name && entry is ICloudFolder);

            Upload(folder, "a b.txt", "hello");
            Await(folder.CreateFolder("sub", CancellationToken.None));
            var listed = Await(folder.List());
            // Sorting makes the check independent of listing order. The space in "a b.txt" checks
            // that such names survive the round trip.
            Assert.Equal(new[] { "a b.txt", "sub" }, listed.Select(entry => entry.Name).OrderBy(name => name));
            Assert.Equal(5, listed.OfType<ICloudFile>().Single().FileSize);
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            var file = Await(folder.CreateFile("u.txt", CancellationToken.None));
            // A newly created file reads back as empty.
            Assert.Equal("", Read(file));

            Assert.Same(file, Write(file, "first"));
            Assert.Equal(5, file.FileSize);
            Assert.Equal("first", Read(file));

            // A file known by its id alone learns its name before its new version is sent.
            var byId = service.GetFileById(file.Id);
            Write(byId, "second");
            Assert.Equal("u.txt", byId.Name);
            // Reading through the first object returns the new text, so the write replaced the
            // content under the same id.
            Assert.Equal("second", Read(file));
        }

        [Fact]
        public void RenamesAndDeletes()
        {
            var file = Upload(folder, "old.txt", "data");
            var sub = Await(folder.CreateFolder("sub", CancellationToken.None));
            Upload(sub, "inner.txt", "x");

            Assert.Equal("new.txt", Await(file.Rename("new.txt")).Name);
            Assert.Equal(new[] { "new.txt", "sub" }, Await(folder.List()).Select(entry => entry.Name).OrderBy(name => name));

            Assert.Null(Failure(file.Delete()));
            Assert.Null(Failure(sub.Delete())); // with what it holds
            Assert.Empty(Await(folder.List()));
        }

        [Fact]
        public void SharedLinkServesTheFile()
        {
            var link = Await(Upload(folder, "s.txt", "shared").GetSharedLink());
            Assert.True(link.IsAbsoluteUri);
            // A plain WebClient with no sign-in fetches the content through the link.
            using (var client = new WebClient())
                Assert.Equal("shared", client.DownloadString(link));
        }

        [Theory]
        [InlineData("existing name", typeof(CloudDuplicateFileNameException))]
        [InlineData("refused name", typeof(CloudInvaildFileNameException))]
        [InlineData("missing file", typeof(CloudFileNotFoundException))]
        public void MistakesFailWithTheirCloudException(string mistake, Type expected)
        {
            // This empty file makes the name "taken" exist, so creating a folder under that name
            // must collide.
            Upload(folder, "taken", "");
            // Each case picks a failing call: a folder named like the existing file, a name
            // containing a slash, or a read of id 999999, which no test creates.
            Task task =
                mistake == "existing name" ? folder.CreateFolder("taken", CancellationToken.None) :
                mistake == "refused name" ? folder.CreateFolder("a/b", CancellationToken.None) :
                ((ICloudFileReadWrite)service.GetFileById("999999")).ReadStream((length, stream) => Task.FromResult(0), CancellationToken.None);
            Assert.IsType(expected, Failure(task));
        }
    }
}
