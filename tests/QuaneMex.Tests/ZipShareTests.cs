/*
 * Runs the password-based service, created through ServiceFactory, against the shared server,
 * after installing the desktop extension that supplies the HMAC-MD5. The login keeps the e-mail,
 * an escaped password and the account type as a '|'-separated refresh token, and a later login can
 * run from that token alone. All tests share the one flat Workspace folder, so each file name
 * starts with a per-instance Guid tag, and listings are filtered by that tag. The tests cover
 * upload, download, overwrite, rename, delete, shared links, quota, sign-out, and reading a
 * deleted file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.DesktopExtension;
using CloudStorageService.ZipShare;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // ZipShare (003) against the stand-in, created through its ServiceFactory; its one flat folder
    // is shared by the tests, so each names its files with its own tag.
    [Collection("CloudServers")]
    public class ZipShareTests
    {
        /// <summary>
        /// The password holds a '|' and a space to test escaping in the stored token.
        /// </summary>
        private readonly TestAuthHandler handler = new TestAuthHandler("user@127.0.0.1", "p|ss w");
        private readonly ICloudService service;
        private readonly ICloudFolder root;
        /// <summary>
        /// The prefix on every file this instance creates; it keeps its files apart in the shared
        /// folder.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N");

        public ZipShareTests(CloudServerFixture fixture)
        {
            DesktopExtension.Install(); // the authkey's HMAC-MD5, as a host installs it
            service = ServiceFactory.Create(handler);
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.Workspace));
        }

        /// <summary>
        /// Writes the UTF-8 bytes with their exact length declared up front, under the tagged name,
        /// and returns the created file.
        /// </summary>
        private ICloudFile Upload(string name, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return Await(((ICloudFolderCreateFileWrite)root).CreateFileWriteStream(tag + name, bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None));
        }

        [Fact]
        public void SignInKeepsThePasswordForTheNextLogin()
        {
            var tokens = handler.RefreshToken.Split('|');
            // The '|' and space in the password are stored as %7C and %20, so splitting on '|'
            // still gives the password as one field; field 2 is not checked, and field 3 is the
            // account type.
            Assert.Equal(new[] { "user@127.0.0.1", "p%7Css%20w", "Free" }, new[] { tokens[0], tokens[1], tokens[3] });

            // No dialog fields: the login can only come from the kept password.
            var again = ServiceFactory.Create(new TestAuthHandler { RefreshToken = handler.RefreshToken });
            Assert.Null(Failure(again.Login()));
            Assert.Equal("user@127.0.0.1", Await(again.GetAccountInfo()).email);
        }

        [Fact]
        public void SignOutForgetsTheAccount()
        {
            Assert.Null(Failure(service.Logout()));
            // Logout clears the kept token, so no later login can reuse it.
            Assert.Null(handler.RefreshToken);
            // Once signed out, a listing fails with UnauthorizedAccessException.
            Assert.IsType<UnauthorizedAccessException>(Failure(root.List()));
        }

        [Fact]
        public void AccountInfoQuotaAndMaxUpload()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("user@127.0.0.1", info.email);
            Assert.Equal("Free", info.accountType);

            // The sharing storage has more room than the account's own: its figures count.
            var before = Await(service.GetQuota());
            Upload("q.txt", "12345");
            var after = Await(service.GetQuota());
            // 5L << 30 is 5 GiB, 5,368,709,120 bytes, and the 5-byte upload lowers the available
            // figure by exactly 5.
            Assert.Equal(5L << 30, after.total);
            Assert.Equal(before.available - 5, after.available);
            // The most a single upload may be is 2 GiB, 2,147,483,648 bytes.
            Assert.Equal(2L << 30, Await(service.GetMaxUploadSize()));
        }

        [Fact]
        public void ListsTheUploadedFiles()
        {
            Upload("a b.txt", "hello");
            Upload("c.txt", "");
            // Keeps only this instance's files and sorts them by name, so "a b.txt" comes before
            // "c.txt".
            var listed = Await(root.List()).Where(entry => entry.Name.StartsWith(tag)).OfType<ICloudFile>().OrderBy(entry => entry.Name).ToArray();
            Assert.Equal(new[] { tag + "a b.txt", tag + "c.txt" }, listed.Select(entry => entry.Name));
            // "hello" is 5 bytes, and the empty text gives a 0-byte file.
            Assert.Equal(new long[] { 5, 0 }, listed.Select(entry => entry.FileSize));
            Assert.True(listed[0].ModifiedDate > DateTime.Now.AddMinutes(-5));
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            var file = Upload("u.txt", "first");
            Assert.Equal(5, file.FileSize);
            Assert.Equal("first", Read(file));

            var bytes = Encoding.UTF8.GetBytes("second");
            var rewritten = Await(((ICloudFileReadWrite)file).WriteStream(bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None));
            // Overwriting keeps the file's id.
            Assert.Equal(file.Id, rewritten.Id);
            Assert.Equal("second", Read(file));

            Assert.Equal("", Read(Await(root.CreateFile(tag + "empty.txt", CancellationToken.None))));
        }

        [Fact]
        public void RenamesAndDeletes()
        {
            var renamed = Await(Upload("old.txt", "data").Rename(tag + "new.txt"));
            Assert.Equal(tag + "new.txt", renamed.Name);
            Assert.Equal("data", Read((ICloudFile)renamed));
            // Only the new name remains among this instance's files.
            Assert.Equal(new[] { tag + "new.txt" }, Await(root.List()).Select(entry => entry.Name).Where(name => name.StartsWith(tag)));

            Assert.Null(Failure(renamed.Delete()));
            // No file with this tag is left after the delete.
            Assert.DoesNotContain(Await(root.List()), entry => entry.Name.StartsWith(tag));
        }

        [Fact]
        public void SharedLinkServesTheFile()
        {
            var link = Await(Upload("s.txt", "shared").GetSharedLink());
            using (var client = new WebClient())
                Assert.Equal("shared", client.DownloadString(link));
        }

        [Fact]
        public void DownloadingADeletedFileFailsWithFileNotFound()
        {
            var file = Upload("gone.txt", "x");
            Assert.Null(Failure(file.Delete()));
            // The reader ignores the stream, so the failure comes from the file no longer
            // existing.
            Assert.IsType<CloudFileNotFoundException>(Failure(((ICloudFileReadWrite)file).ReadStream((length, stream) => Task.FromResult(0), CancellationToken.None)));
        }
    }
}
