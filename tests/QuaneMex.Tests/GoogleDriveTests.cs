/*
 * Exercises the Google Drive cloud service end to end through ICloudService, against the servers
 * of the CloudServers collection. The constructor signs in with a TestAuthHandler, opens the My
 * known folder as the root and creates a uniquely named folder under it, so each test starts in
 * its own empty folder. The handler records web sign-in steps, the kept refresh token and the
 * approval address, which the sign-in tests inspect. Api sends raw Drive v2 requests with the
 * service's own token, to create or inspect files outside the service's methods. The tests then
 * check results by listing entries and reading content back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.GoogleDrive;
using CloudStorageService.OAuth2;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // Google Drive (014) against the stand-in, created as its picker creates it.
    [Collection("CloudServers")]
    public class GoogleDriveTests
    {
        /// <summary>
        /// Every service a test creates from this handler shares it. The refresh token kept after
        /// the first sign-in lets later services sign in without another web step, and WebSteps
        /// counts only the web sign-ins.
        /// </summary>
        private readonly TestAuthHandler handler = new TestAuthHandler();
        private readonly ICloudService service;
        private readonly ICloudFolder root;
        private readonly ICloudFolder folder; // a fresh folder under the root, for each test

        public GoogleDriveTests(CloudServerFixture fixture)
        {
            service = ServiceFactory.Create(handler);
            // Sign-in has to succeed here, because the known-folder lookup and the folder creation
            // below run under the token it obtains.
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.My));
            // A GUID in N format is 32 hex digits with no dashes. It keeps folder names from
            // colliding between tests and runs, so a listing of the folder shows only what this
            // test made.
            folder = Await(root.CreateFolder("t" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        }

        // A Drive API call as another program of the account makes it, with the service's token.
        private string Api(string method, string path, string json = null)
        {
            // The URL joins the configured googleapis address with the path. The request runs
            // through the service's own HTTP pipeline, so it carries the signed-in token, and the
            // callback completes the task with the whole response body; the cast requires an
            // OAuth2Service.
            return Await(((OAuth2Service)service).HttpExecute<string>(ServiceSettings.Address("GoogleDrive.www.googleapis.com", null) + path, (tcs, req) =>
            {
                req.Method = method;
                req.ContentType = "application/json";
                // Only calls given a JSON body write to the request stream, so GET requests send
                // none.
                if (json != null)
                    using (var body = new StreamWriter(req.GetRequestStream()))
                        body.Write(json);
                using (var reply = new StreamReader(req.GetResponse().GetResponseStream()))
                    tcs.SetResult(reply.ReadToEnd());
            }));
        }

        [Fact]
        public void SignsInOnceThenByRefreshTokenAndLogoutRevokesIt()
        {
            // The constructor's Login was the only web step so far. A second service sharing the
            // handler signs in from the kept refresh token, so the count stays at 1.
            Assert.Equal(1, handler.WebSteps);
            var token = handler.RefreshToken;
            var again = ServiceFactory.Create(handler);
            Assert.Null(Failure(again.Login()));
            Assert.Equal(1, handler.WebSteps);
            Assert.Equal("1", Await(again.GetAccountInfo()).userId);

            // Logging out the first service clears the handler's token, even though the second
            // service signed in with the same one.
            Assert.Null(Failure(service.Logout()));
            Assert.Null(handler.RefreshToken);
            // Revoked at the server: the token it gave is refused, and the old refresh token sends
            // the next login through the web step.
            Assert.IsType<UnauthorizedAccessException>(Failure(again.GetAccountInfo()));
            handler.RefreshToken = token;
            Assert.Null(Failure(again.Login()));
            Assert.Equal(2, handler.WebSteps);
            Assert.NotEqual(token, handler.RefreshToken);
        }

        [Theory]
        [InlineData(WebAuthenticationMode.ExternalBrowser, true)]
        [InlineData(WebAuthenticationMode.InternalWebView | WebAuthenticationMode.InternalWebViewNoAccess, true)]
        [InlineData(WebAuthenticationMode.InternalWebViewNoAccess, false)]
        public void PicksTheOutOfBandConfigByTheHostsBrowser(WebAuthenticationMode mode, bool outOfBand)
        {
            // Each case signs in with a fresh handler whose Mode states what browser the host
            // offers. The ExternalBrowser case and the InternalWebView case take the out-of-band
            // client, while InternalWebViewNoAccess alone takes the web client with its callback
            // redirect.
            var host = new TestAuthHandler { Mode = mode };
            Assert.Null(Failure(ServiceFactory.Create(host).Login()));
            Assert.NotNull(host.RefreshToken);
            // Started is the authorization address the handler was sent to, and its query names
            // the chosen client and redirect.
            Assert.Contains(outOfBand ? "client_id=YOUR_OOB_CLIENT_ID" : "client_id=YOUR_WEB_CLIENT_ID", host.Started.Query);
            Assert.Contains("redirect_uri=" + Uri.EscapeDataString(outOfBand ? "http://localhost" : "http://www.callback.example/"), host.Started.Query);
            // Approval is null when no out-of-band approval page took part, so the
            // null-conditional compares null to null.
            Assert.Equal(outOfBand ? ServiceSettings.Address("GoogleDrive.accounts.google.com", null) + "/o/oauth2/approval" : null, host.Approval?.AbsoluteUri);
        }

        [Fact]
        public void AccountInfoQuotaAndMaxUploadSize()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("Stand-in User", info.userName);
            Assert.Equal("user@127.0.0.1", info.email);

            var before = Await(service.GetQuota());
            Upload(folder, "q.txt", "12345");
            var after = Await(service.GetQuota());
            Assert.Equal(15L << 30, after.total);
            // Uploading five bytes lowers available space by exactly 5. The total is 15L << 30,
            // which is 15 GiB, and the upload limit is 5L << 40, which is 5 TiB.
            Assert.Equal(before.available - 5, after.available);
            Assert.Equal(5L << 40, Await(service.GetMaxUploadSize()));
        }

        // Every known folder is the root; its key decides what its folders list. The Entry and
        // Folder classes name the keys RecycleBin, Recents and MyFiles, the API Trash,
        // AllDocuments and MyDocuments.
        [Theory]
        [InlineData(KnownFolderKey.None, "a.txt")]
        [InlineData(KnownFolderKey.RecycleBin, "b.txt")]
        [InlineData(KnownFolderKey.SharedWithMe, null)]
        [InlineData(KnownFolderKey.Recents, null)]
        public void KnownFoldersListTheirView(KnownFolderKey key, string listed)
        {
            Upload(folder, "a.txt", "a");
            // b.txt is trashed right after its upload, so the test folder holds one live file and
            // one trashed file.
            Assert.Null(Failure(Upload(folder, "b.txt", "b").MoveToRecycleBin(IntPtr.Zero)));

            var known = Await(service.GetKnownFolder(key));
            // Whatever key is asked for, the known folder carries the root's id and allows only
            // CreateFolder. What differs is the view its listings give.
            Assert.Equal(root.Id, known.Id);
            Assert.Equal(EntryCapability.CreateFolder, known.Capability);
            // Single both finds the test folder in this view and asserts that it appears exactly
            // once. The cast needs it to be listed as a folder.
            var sub = (ICloudFolder)Await(known.List()).Single(entry => entry.Name == folder.Name);
            // The None view lists only the live file and RecycleBin only the trashed one, while
            // SharedWithMe and Recents list nothing inside the folder.
            Assert.Equal(listed == null ? new string[0] : new[] { listed }, Await(sub.List()).Select(entry => entry.Name));
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            var file = Upload(folder, "u.txt", "first");
            Assert.Equal(5, file.FileSize);
            Assert.Equal("first", Read(file));
            // WriteStream replaces the content with 6 bytes and returns the same object.
            // GetFileById then reads it back through a fresh object found by id.
            Assert.Same(file, Await(((ICloudFileReadWrite)file).WriteStream(6, Bytes("second"), CancellationToken.None)));
            Assert.Equal("second", Read(service.GetFileById(file.Id)));

            // The external transfer pair works on the same file: its upload replaces the content
            // with two bytes, and its download returns them unchanged.
            var external = (ICloudFileDownloadUploadExternal)file;
            Await(external.UploadExternal(new MemoryStream(new byte[] { 4, 5 }), CancellationToken.None, null));
            var received = new MemoryStream();
            Assert.Null(Failure(external.DownloadExternal(received, CancellationToken.None, null)));
            Assert.Equal(new byte[] { 4, 5 }, received.ToArray());
        }

        [Fact]
        public void DownloadsAGoogleDocumentThroughItsFirstExportLink()
        {
            // The Google document is created through the raw API, since the service has no call
            // for that type. Its title carries no extension.
            var created = Api("POST", "/drive/v2/files", "{\"title\":\"Doc\",\"mimeType\":\"application/vnd.google-apps.document\",\"parents\":[{\"id\":\"" + folder.Id + "\"}]}");
            // The id is taken from the first "id" field the regex finds in the response body.
            var id = Regex.Match(created, "\"id\":\"([^\"]*)\"").Groups[1].Value;
            // Its content, uploaded as Word, is what the stand-in can export it to.
            Await(((ICloudFileReadWrite)service.GetFileById(id, "Doc.docx")).WriteStream(4, Bytes("text"), CancellationToken.None));

            var doc = (ICloudFile)Await(folder.List()).Single();
            Assert.Equal("Doc.doc", doc.Name); // Word, the first export type of a document
            Assert.Equal("text", Read(doc));
            // Reading by id alone, with no name, gives the same exported content as reading the
            // listed entry.
            Assert.Equal("text", Read(service.GetFileById(id)));
        }

        [Fact]
        public void RenamesMovesTrashesAndDeletes()
        {
            var file = Upload(folder, "old.txt", "data");
            var sub = Await(folder.CreateFolder("sub", CancellationToken.None));
            // A folder made through the service allows rename, delete, trash, share and
            // create-folder, unlike the known folders, which allow only CreateFolder.
            Assert.Equal(EntryCapability.Rename | EntryCapability.Delete | EntryCapability.MoveToRecycleBin | EntryCapability.Share | EntryCapability.CreateFolder, sub.Capability);

            var renamed = Await(file.Rename("new.txt"));
            Assert.Equal("new.txt", renamed.Name);
            // Move returns the entry at its new place. It is read as a file to show that the
            // content moved with it.
            var moved = Await(renamed.Move(sub));
            Assert.Equal("data", Read((ICloudFile)moved));
            Assert.Equal(new[] { "sub" }, Await(folder.List()).Select(entry => entry.Name));
            Assert.Equal(new[] { "new.txt" }, Await(sub.List()).Select(entry => entry.Name));

            // Trashing removes the file from its folder's listing, and deleting the subfolder
            // leaves the test folder empty.
            Assert.Null(Failure(moved.MoveToRecycleBin(IntPtr.Zero)));
            Assert.Empty(Await(sub.List()));
            Assert.Null(Failure(sub.Delete()));
            Assert.Empty(Await(folder.List()));

            // Apostrophes in names are checked both at creation and at rename.
            var quoted = Await(folder.CreateFolder("it's", CancellationToken.None));
            Assert.Equal("Bob's", Await(quoted.Rename("Bob's")).Name);
        }

        [Fact]
        public void SharedLinkOpensTheFileForAnyoneWithTheLink()
        {
            var file = Upload(folder, "s.txt", "shared");
            // The raw file resource reports shared false before a link is requested and true after
            // it. So GetSharedLink changes the file's sharing, not only the address it returns.
            Assert.Contains("\"shared\":false", Api("GET", "/drive/v2/files/" + file.Id));
            Assert.Equal("https://docs.google.com/open?id=" + file.Id, Await(file.GetSharedLink()).AbsoluteUri);
            Assert.Contains("\"shared\":true", Api("GET", "/drive/v2/files/" + file.Id));
        }

        // The server still answers for a trashed file; the code itself reports it not found.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OpeningATrashedOrDeletedFileFailsAsNotFound(bool trashed)
        {
            var file = Upload(folder, "gone.txt", "x");
            Assert.Null(Failure(trashed ? file.MoveToRecycleBin(IntPtr.Zero) : file.Delete()));
            // The read callback consumes nothing, so the failure comes from opening the file. Both
            // a trashed file and a deleted one give CloudFileNotFoundException.
            Assert.IsType<CloudFileNotFoundException>(Failure(((ICloudFileReadWrite)service.GetFileById(file.Id)).ReadStream((length, stream) => Task.FromResult(0), CancellationToken.None)));
            // Opening the same id as a folder gives an empty listing rather than an error.
            Assert.Empty(Await(service.GetFolderById(file.Id).List()));
        }
    }
}
