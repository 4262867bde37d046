/*
 * Tests the Dropbox client against the local server that the CloudServers collection runs once for
 * the whole test run. Each test's constructor signs in through its own TestAuthHandler, reads the
 * root and makes a uniquely named folder under it. Tests therefore work in separate folders while
 * sharing one server. Uploads go through the class's own Upload, which uses the folder's one-step
 * write, and every task is awaited through the fixture's bounded helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.Dropbox;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // Dropbox (013) against the stand-in, created as its picker creates it.
    [Collection("CloudServers")]
    public class DropboxTests
    {
        /// <summary>
        /// Shared by the constructor's login and the test body, so WebSteps and RefreshToken show
        /// what that login did.
        /// </summary>
        private readonly TestAuthHandler handler = new TestAuthHandler();
        private readonly ICloudService service;
        private readonly ICloudFolder root;
        private readonly ICloudFolder folder; // a fresh folder under the root, for each test

        public DropboxTests(CloudServerFixture fixture)
        {
            service = ServiceFactory.Create(handler, "en", "en");
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.Root));
            // Guid format "N" gives 32 hex digits with no hyphens, so no two tests pick the same
            // folder name.
            folder = Await(root.CreateFolder("t" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        }

        /// <summary>
        /// Unlike the fixture's Upload, there is no fallback to CreateFile then WriteStream: a
        /// folder without one-step write throws InvalidCastException here.
        /// </summary>
        private ICloudFile Upload(ICloudFolder into, string name, string text)
        {
            return Await(((ICloudFolderCreateFileWrite)into).CreateFileWriteStream(name, Encoding.UTF8.GetByteCount(text), Bytes(text), CancellationToken.None));
        }

        [Fact]
        public void SignInKeepsTheAccessTokenForTheNextLogin()
        {
            // The constructor's login took exactly one web step.
            Assert.Equal(1, handler.WebSteps);
            Assert.Contains("oauth_token=", handler.RefreshToken);

            // A second service on the same handler must sign in from the kept token; WebSteps
            // staying at 1 shows no new web step ran.
            var again = ServiceFactory.Create(handler, "en", "en");
            Assert.Null(Failure(again.Login()));
            Assert.Equal(1, handler.WebSteps);
            Assert.Equal("1", Await(again.GetAccountInfo()).userId);
        }

        [Fact]
        public void AccountInfoAndQuotaFollowTheUploads()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("Stand-in User", info.userName);
            Assert.Equal("user@127.0.0.1", info.email);

            var before = Await(service.GetQuota());
            Upload(folder, "q.txt", "12345");
            var after = Await(service.GetQuota());
            // 2L << 30 is 2,147,483,648 bytes, a 2 GiB total.
            Assert.Equal(2L << 30, after.total);
            // The five bytes of "12345" come off the available space.
            Assert.Equal(before.available - 5, after.available);
        }

        [Fact]
        public void ListsTheRootAndASubfolder()
        {
            Assert.Contains(Await(root.List()), entry => entry.Name == folder.Name && entry is ICloudFolder);

            Upload(folder, "a b.txt", "hello");
            Await(folder.CreateFolder("sub", CancellationToken.None));
            var listed = Await(folder.List());
            // Names are sorted first, since the listing's order is not part of what is checked.
            Assert.Equal(new[] { "a b.txt", "sub" }, listed.Select(entry => entry.Name).OrderBy(name => name));
            Assert.Equal(5, listed.OfType<ICloudFile>().Single().FileSize);

            // Unchanged, the folder answers 304 and keeps its children; a change is listed.
            Assert.Equal(2, Await(folder.List()).Length);
            // Even an empty file counts as a change, so the next listing returns three entries.
            Upload(folder, "c.txt", "");
            Assert.Equal(3, Await(folder.List()).Length);
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            var file = Upload(folder, "u.txt", "first");
            Assert.Equal(5, file.FileSize);
            Assert.Equal("first", Read(file));

            // An overwrite returns the same file object rather than a new one.
            Assert.Same(file, Await(((ICloudFileReadWrite)file).WriteStream(6, Bytes("second"), CancellationToken.None)));
            Assert.Equal("second", Read(file));

            // CreateFile alone makes a file with no content.
            var empty = Await(folder.CreateFile("empty.txt", CancellationToken.None));
            Assert.Equal("", Read(empty));
        }

        [Fact]
        public void UploadsAndDownloadsThroughTheExternalTransfer()
        {
            var file = Await(((ICloudFolderCreateFileUploadExternal)folder).CreateFileUploadExternal("x.bin", new MemoryStream(new byte[] { 1, 2, 3 }), CancellationToken.None, null));
            Assert.Equal(3, file.FileSize);

            // Overwrites the three bytes with two; the download's progress callback then reports 2
            // as its final byte count.
            Await(((ICloudFileDownloadUploadExternal)file).UploadExternal(new MemoryStream(new byte[] { 4, 5 }), CancellationToken.None, null));
            var received = new MemoryStream();
            long progress = 0;
            Assert.Null(Failure(((ICloudFileDownloadUploadExternal)file).DownloadExternal(received, CancellationToken.None, bytes => progress = bytes)));
            Assert.Equal(new byte[] { 4, 5 }, received.ToArray());
            Assert.Equal(2, progress);
        }

        [Fact]
        public void RenamesMovesAndDeletes()
        {
            var file = Upload(folder, "old.txt", "data");
            var sub = Await(folder.CreateFolder("sub", CancellationToken.None));

            var renamed = Await(file.Rename("new.txt"));
            Assert.Equal("new.txt", renamed.Name);
            // The move takes the renamed object, so the new name carries over into sub.
            var moved = Await(renamed.Move(sub));
            Assert.Equal("data", Read((ICloudFile)moved));
            Assert.Equal(new[] { "sub" }, Await(folder.List()).Select(entry => entry.Name));
            Assert.Equal(new[] { "new.txt" }, Await(sub.List()).Select(entry => entry.Name));

            Assert.Null(Failure(moved.Delete()));
            Assert.Empty(Await(sub.List()));
        }

        [Fact]
        public void SharedLinkServesTheFile()
        {
            // The link must be absolute and must serve the content to a plain WebClient that is
            // not signed in.
            var link = Await(Upload(folder, "s.txt", "shared").GetSharedLink());
            Assert.True(link.IsAbsoluteUri);
            using (var client = new WebClient())
                Assert.Equal("shared", client.DownloadString(link));
        }

        [Fact]
        public void FindsByNameAndFindsNothingForAMissingName()
        {
            Upload(folder, "f.txt", "x");
            // Find matches names without regard to case: "F.TXT" finds "f.txt".
            Assert.Equal("f.txt", Await(((ICloudFolderFind)folder).Find("F.TXT")).Single().Name);
            Assert.Empty(Await(((ICloudFolderFind)folder).Find("missing.txt")));
        }

        [Theory]
        [InlineData("refused name", typeof(CloudInvaildFileNameException))]
        [InlineData("name ending in a space", typeof(CloudInvaildFileNameException))]
        [InlineData("existing name", typeof(CloudDuplicateFileNameException))]
        [InlineData("missing file", typeof(CloudFileNotFoundException))]
        [InlineData("missing folder", typeof(CloudFileNotFoundException))]
        public void MistakesFailWithTheirCloudException(string mistake, Type expected)
        {
            // Uploaded so that the "existing name" case has a clash to hit.
            Upload(folder, "taken", "");
            // A path under the root; GetFileById and GetFolderById take it with a leading slash.
            var missing = folder.Name + "/nothing";
            Task task =
                mistake == "refused name" ? folder.CreateFolder("a:b", CancellationToken.None) :
                mistake == "name ending in a space" ? folder.CreateFolder("a ", CancellationToken.None) :
                mistake == "existing name" ? folder.CreateFolder("taken", CancellationToken.None) :
                mistake == "missing file" ? ((ICloudFileReadWrite)service.GetFileById("/" + missing)).ReadStream((length, stream) => Task.FromResult(0), CancellationToken.None) :
                service.GetFolderById("/" + missing).List();
            // IsType needs the exact exception type, so a subclass or a wrapping exception fails
            // the case.
            Assert.IsType(expected, Failure(task));
        }
    }
}
