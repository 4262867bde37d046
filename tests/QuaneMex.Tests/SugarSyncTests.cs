/*
 * Runs the e-mail and password service through ICloudService against the shared server. Each test
 * signs in with a TestAuthHandler carrying the login form's fields, then creates a uniquely named
 * folder in the Magic Briefcase and works inside it, so tests don't see each other's files. Files
 * are created through the collection helpers (Upload, Read, Names) or CreateFile, then read back,
 * overwritten, renamed, moved and deleted. The tests also cover sign-in through a stored refresh
 * token, falling back to the dialog when that token is refused, paged listing, quota after
 * uploads, shared links, and the exception type for each kind of mistake.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.SugarSync;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // SugarSync (002) against the stand-in, created as its picker creates it and signed in with its
    // login form's fields: e-mail, password.
    [Collection("CloudServers")]
    public class SugarSyncTests
    {
        /// <summary>
        /// Given to the login dialog; Email is also expected back as the account's e-mail.
        /// </summary>
        private const string Email = "user@127.0.0.1", Password = "secret";
        private readonly TestAuthHandler handler = new TestAuthHandler(Email, Password);
        private readonly ICloudService service;
        private readonly ICloudFolder folder; // a fresh folder in the Magic Briefcase, for each test

        public SugarSyncTests(CloudServerFixture fixture)
        {
            service = ServiceFactory.Create(handler);
            Assert.Null(Failure(service.Login()));
            // The folder name is "t" plus 32 hex digits from a new Guid, which keeps each test's
            // folder apart from the others.
            folder = Await(Await(service.GetKnownFolder(KnownFolderKey.MagicBriefcase)).CreateFolder("t" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        }

        [Fact]
        public void SignInKeepsTheRefreshTokenForTheNextLogin()
        {
            // The kept refresh token holds an "/app-authorization/" path.
            Assert.Contains("/app-authorization/", handler.RefreshToken);
            // The stored token signs in without the dialog (this handler has no fields to give) ...
            Assert.Null(Failure(ServiceFactory.Create(new TestAuthHandler { RefreshToken = handler.RefreshToken }).Login()));
            // ... and a refused one falls back to the dialog, which gives a new one.
            var stale = new TestAuthHandler(Email, Password) { RefreshToken = "stale" };
            Assert.Null(Failure(ServiceFactory.Create(stale).Login()));
            // The stale token was replaced by a new one from the dialog login.
            Assert.Contains("/app-authorization/", stale.RefreshToken);
        }

        [Fact]
        public void AccountInfoAndQuotaFollowTheUploads()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("Stand-in User", info.userName);
            Assert.Equal(Email, info.email);

            var before = Await(service.GetQuota());
            Upload(folder, "q.txt", "12345");
            var after = Await(service.GetQuota());
            // 2L << 30 is 2 GiB, 2,147,483,648 bytes.
            Assert.Equal(2L << 30, after.total);
            // Uploading "12345" lowers the available space by exactly its 5 bytes.
            Assert.Equal(before.available - 5, after.available);
        }

        [Theory]
        [InlineData(KnownFolderKey.Root, "SugarSync")]
        [InlineData(KnownFolderKey.MagicBriefcase, "Magic Briefcase")]
        public void KnownFoldersAreTheAccountsCollections(KnownFolderKey key, string name)
        {
            var known = Await(service.GetKnownFolder(key));
            // The name is asserted only after Load succeeds.
            Assert.Null(Failure(known.Load()));
            Assert.Equal(name, known.Name);
        }

        [Fact]
        public void ListsTheSyncFoldersAndAFolderPageByPage()
        {
            Assert.Contains("Magic Briefcase", Names(Await(service.GetKnownFolder(KnownFolderKey.Root))));

            Upload(folder, "a.txt", "hello");
            foreach (var name in new[] { "b.txt", "c.txt", "d.txt" })
                Await(folder.CreateFile(name, CancellationToken.None));
            Await(folder.CreateFolder("sub", CancellationToken.None));
            // The stand-in gives four entries a page.
            var listed = Await(folder.List());
            // Five entries at four per page means List must follow a second page; the subfolder
            // comes first, then the files in creation order.
            Assert.Equal(new[] { "sub", "a.txt", "b.txt", "c.txt", "d.txt" }, listed.Select(entry => entry.Name));
            // The first file is a.txt, holding "hello", which is 5 bytes.
            Assert.Equal(5, listed.OfType<ICloudFile>().First().FileSize);
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            var file = Upload(folder, "u.txt", "first");
            Assert.Equal("first", Read(file));

            // Overwriting returns the same file object rather than a new one.
            Assert.Same(file, Await(((ICloudFileReadWrite)file).WriteStream(6, Bytes("second"), CancellationToken.None)));
            Assert.Equal("second", Read(file));
            // Load refreshes the size to the 6 bytes of "second".
            Assert.Null(Failure(file.Load()));
            Assert.Equal(6, file.FileSize);

            // A file made by CreateFile reads back as empty.
            Assert.Equal("", Read(Await(folder.CreateFile("empty.txt", CancellationToken.None))));
        }

        [Fact]
        public void RenamesMovesAndDeletesIntoTheDeletedFiles()
        {
            var file = Upload(folder, "old.txt", "data");
            var sub = Await(folder.CreateFolder("sub", CancellationToken.None));

            Assert.Equal("new.txt", Await(file.Rename("new.txt")).Name);
            // Moves the renamed file into sub; later checks use the returned entry.
            var moved = Await(file.Move(sub));
            Assert.Equal("data", Read((ICloudFile)moved));
            Assert.Equal("box", Await(sub.Rename("box")).Name);
            // Renaming sub to "box" shows in the parent's listing, and the file is no longer
            // there.
            Assert.Equal(new[] { "box" }, Names(folder));
            // The sub object still lists its contents after its rename.
            Assert.Equal(new[] { "new.txt" }, Names(sub));

            Assert.Null(Failure(moved.Delete()));
            Assert.Empty(Names(sub));
            // The deleted file keeps its id and shows up in the RubbishBin listing.
            Assert.Contains(moved.Id, Await(Await(service.GetKnownFolder(KnownFolderKey.RubbishBin)).List()).Select(entry => entry.Id));
        }

        [Fact]
        public void OnlyATopLevelSyncFolderIsMovedAndDeleted()
        {
            // A folder inside the Magic Briefcase refuses deletion with
            // CloudDeleteNotSupportException.
            Assert.IsType<CloudDeleteNotSupportException>(Failure(folder.Delete()));

            var root = Await(service.GetKnownFolder(KnownFolderKey.Root));
            // Rebuilds the top-level "My Documents" folder from its id alone, so it has to be
            // loaded before it is moved.
            var sync = service.GetFolderById(Await(root.List()).Single(entry => entry.Name == "My Documents").Id);
            Assert.Null(Failure(sync.Load()));
            Await(sync.Move(folder));
            Assert.Equal(new[] { "My Documents" }, Names(folder));
            // Unlike the nested folder above, this top-level folder can be deleted.
            Assert.Null(Failure(sync.Delete()));
            Assert.Empty(Names(folder));
        }

        [Fact]
        public void SharedLinkServesTheFile()
        {
            var link = Await(Upload(folder, "s.txt", "shared").GetSharedLink());
            // A plain WebClient without the handler's sign-in downloads the content from the link.
            using (var client = new WebClient())
                Assert.Equal("shared", client.DownloadString(link));
        }

        [Theory]
        [InlineData("wrong password", typeof(UnauthorizedAccessException))]
        [InlineData("missing file", typeof(CloudFileNotFoundException))]
        [InlineData("folder in the root", typeof(CloudCreateFolderNotSupportException))]
        public void MistakesFailWithTheirException(string mistake, Type expected)
        {
            // Builds a different failing task for each case: a login with the wrong password,
            // loading an id that doesn't exist, or creating a folder directly in Root.
            Task task =
                mistake == "wrong password" ? ServiceFactory.Create(new TestAuthHandler(Email, "wrong")).Login() :
                mistake == "missing file" ? service.GetFileById(":sc:1:999999", "gone.txt").Load() :
                Await(service.GetKnownFolder(KnownFolderKey.Root)).CreateFolder("x", CancellationToken.None);
            var failure = Failure(task);
            Assert.IsType(expected, failure);
            // For a missing file, the exception message is the name passed to GetFileById.
            if (mistake == "missing file")
                Assert.Equal("gone.txt", failure.Message);
        }
    }
}
