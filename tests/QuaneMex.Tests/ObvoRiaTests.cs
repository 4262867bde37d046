/*
 * Runs the ObvoRia cloud provider through the shared ICloudService interfaces against the
 * fixture's server. It covers sign-in and session reuse, account and quota figures, listing,
 * upload and overwrite, rename, move and delete, shared links, and the errors for deleted entries.
 * The constructor signs in once and creates a uniquely named folder under the root, so each test
 * sees only the entries it made itself. Every asynchronous call is settled through the fixture's
 * Await and Failure helpers, which come in through the static using, and each step depends on the
 * one before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.ObvoRia;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // ObvoRia (004) against the stand-in, created as its picker creates it and signed in with the
    // fields its sign-in dialog hands over: { account, password }.
    [Collection("CloudServers")]
    public class ObvoRiaTests
    {
        /// <summary>
        /// The handler's sign-in dialog answers with these two values;
        /// SignInKeepsTheSessionForTheNextLogin keeps Address but pairs it with a wrong password to
        /// prove that the dialog was never consulted.
        /// </summary>
        private const string Address = "user@example.com", Password = "secret";
        /// <summary>
        /// Shared with the constructor's Login, which leaves a refresh token in this handler; the
        /// session test copies that token into new handlers.
        /// </summary>
        private readonly TestAuthHandler handler = new TestAuthHandler(Address, Password);
        private readonly ICloudService service;
        private readonly ICloudFolder root;
        /// <summary>
        /// The name is "t" followed by the GUID's 32 hex digits (format "N" drops the hyphens), so
        /// exact-list assertions are not disturbed by other tests' entries.
        /// </summary>
        private readonly ICloudFolder folder; // a fresh folder under the root, for each test

        public ObvoRiaTests(CloudServerFixture fixture)
        {
            service = ServiceFactory.Create(handler);
            // Login has to succeed before the known-folder lookup and the folder creation that
            // follow, since both need the signed-in service.
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.MyComputer));
            folder = Await(root.CreateFolder("t" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        }

        [Fact]
        public void SignInKeepsTheSessionForTheNextLogin()
        {
            // The constructor's dialog sign-in must have stored a session token for later logins.
            Assert.NotNull(handler.RefreshToken);

            // With the session a login needs no dialog (this handler's dialog would give a wrong password).
            var again = ServiceFactory.Create(new TestAuthHandler(Address, "wrong") { RefreshToken = handler.RefreshToken });
            Assert.Null(Failure(again.Login()));
            // The e-mail returned through the reused session matches the account, even though this
            // handler only knows a wrong password.
            Assert.Equal(Address, Await(again.GetAccountInfo()).email);

            // A session the server no longer knows falls back to the dialog.
            var stale = new TestAuthHandler(Address, Password) { RefreshToken = "stale" };
            Assert.Null(Failure(ServiceFactory.Create(stale).Login()));
            // After falling back to the dialog, the handler holds a new token in place of "stale".
            Assert.NotEqual("stale", stale.RefreshToken);

            // The password's '&', '=' and '+' reach the server as typed: a prefix of it is refused.
            Assert.Null(Failure(ServiceFactory.Create(new TestAuthHandler("amp@example.com", "p&w=1+2")).Login()));
            // A refused password surfaces as UnauthorizedAccessException, the same type the
            // wrong-password row of SignInIsRefused expects.
            Assert.IsType<UnauthorizedAccessException>(Failure(ServiceFactory.Create(new TestAuthHandler("amp@example.com", "p")).Login()));
        }

        [Theory]
        [InlineData(Address, "wrong", typeof(UnauthorizedAccessException))]
        [InlineData("new@unconfirmed.example", Password, typeof(ObvoRiaUnconfirmedException))]
        public void SignInIsRefused(string account, string password, Type expected)
        {
            // Each row pairs a credential with the exception type that faults Login's task; an
            // unconfirmed account gets the provider's own exception rather than the generic
            // unauthorized one.
            Assert.IsType(expected, Failure(ServiceFactory.Create(new TestAuthHandler(account, password)).Login()));
        }

        [Fact]
        public void AccountInfoQuotaAndUploadLimit()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("Stand-in User", info.userName);
            Assert.Equal(Address, info.email);
            // 100L << 20 is 104,857,600 bytes, i.e. 100 MiB.
            Assert.Equal(100L << 20, Await(service.GetMaxUploadSize()));

            var before = Await(service.GetQuota());
            Upload(folder, "q.txt", "12345");
            var after = Await(service.GetQuota());
            // 2L << 30 is 2,147,483,648 bytes, i.e. a 2 GiB total.
            Assert.Equal(2L << 30, after.total);
            // Checked against the reading taken before the upload, not a fixed figure, because the
            // servers are shared by the whole test collection; the 5-byte "12345" lowers the
            // available space by exactly 5.
            Assert.Equal(before.available - 5, after.available);
        }

        [Fact]
        public void ListsTheRootAndAFolder()
        {
            // The root listing must include this test's folder and type it as a folder, not a
            // file.
            Assert.Contains(Await(root.List()), entry => entry.Name == folder.Name && entry is ICloudFolder);

            Upload(folder, "a b.txt", "hello");
            Await(folder.CreateFolder("sub", CancellationToken.None));
            var listed = Await(folder.List());
            // The exact order is asserted (file first, then sub), and the space in "a b.txt" must
            // come back unchanged.
            Assert.Equal(new[] { "a b.txt", "sub" }, listed.Select(entry => entry.Name));
            Assert.Equal(5, listed.OfType<ICloudFile>().Single().FileSize);

            // GetFolderById returns an object right away; its Name is only asserted after Load has
            // completed.
            var byId = service.GetFolderById(folder.Id);
            Assert.Null(Failure(byId.Load()));
            Assert.Equal(folder.Name, byId.Name);
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            var file = Upload(folder, "u.txt", "first");
            Assert.Equal(5, file.FileSize);
            Assert.Equal("first", Read(file));

            // The callback receives the declared length (6) and the upload stream, and writes the
            // six UTF-8 bytes of "second"; the returned file is the one read back.
            var written = Await(((ICloudFileReadWrite)file).WriteStream(6, (length, stream) => stream.WriteAsync(Encoding.UTF8.GetBytes("second"), 0, 6), CancellationToken.None));
            Assert.Equal("second", Read(written));
            // Only one u.txt is listed, so the write replaced the file rather than adding a second
            // one.
            Assert.Equal(new[] { "u.txt" }, Await(folder.List()).Select(entry => entry.Name));

            // A file created without content downloads as an empty string.
            Assert.Equal("", Read(Await(folder.CreateFile("empty.txt", CancellationToken.None))));
        }

        [Fact]
        public void RenamesMovesAndDeletes()
        {
            var file = Upload(folder, "old.txt", "data");
            var sub = Await(folder.CreateFolder("sub", CancellationToken.None));

            Assert.Equal("new.txt", Await(file.Rename("new.txt")).Name);
            Assert.Equal("box", Await(sub.Rename("box")).Name);
            // A name with '&', '=' and '+' must survive creation and renaming unescaped.
            var rock = Await(folder.CreateFolder("Rock & Roll=1+1", CancellationToken.None));
            Assert.Equal("Rock & Roll=1+1", rock.Name);
            Await(rock.Rename("Salt & Pepper"));
            Assert.Contains("Salt & Pepper", Await(folder.List()).Select(entry => entry.Name));
            // The folder is deleted before the move, so the listing of folder further down holds
            // only "box".
            Assert.Null(Failure(rock.Delete()));
            var moved = Await(file.Move(sub));
            // Assert.Same requires the moved entry's Parent to be the very object passed to Move,
            // not a reloaded copy.
            Assert.Same(sub, moved.Parent);
            Assert.Equal("data", Read((ICloudFile)moved));
            Assert.Equal(new[] { "box" }, Await(folder.List()).Select(entry => entry.Name));
            Assert.Equal(new[] { "new.txt" }, Await(sub.List()).Select(entry => entry.Name));

            Assert.Null(Failure(moved.Delete()));
            Assert.Empty(Await(sub.List()));
        }

        [Fact]
        public void SharedLinkServesTheFileAndFoldersHaveNone()
        {
            // The link is fetched by a plain WebClient with no sign-in and must serve the uploaded
            // text.
            var link = Await(Upload(folder, "s.txt", "shared").GetSharedLink());
            using (var client = new WebClient())
                Assert.Equal("shared", client.DownloadString(link));

            // Record.Exception wraps a synchronous call, so the exception has to be thrown by
            // GetSharedLink itself.
            Assert.IsType<CloudShareFolderNotSupportException>(Record.Exception(() => { folder.GetSharedLink(); })); // thrown, not a faulted task
        }

        [Theory]
        [InlineData("list a deleted folder")]
        [InlineData("read a deleted file")]
        [InlineData("delete a deleted file")]
        public void DeletedEntriesAreNotFound(string mistake)
        {
            var file = Upload(folder, "gone.txt", "x");
            var sub = Await(folder.CreateFolder("gone", CancellationToken.None));
            Assert.Null(Failure(file.Delete()));
            Assert.Null(Failure(sub.Delete()));
            // Picks one operation per row after both entries are gone; every choice has to fault
            // with CloudFileNotFoundException.
            Task task =
                mistake == "list a deleted folder" ? sub.List() :
                mistake == "read a deleted file" ? ((ICloudFileReadWrite)file).ReadStream((length, stream) => Task.FromResult(0), CancellationToken.None) :
                file.Delete();
            Assert.IsType<CloudFileNotFoundException>(Failure(task));
        }
    }
}
