/*
 * Exercises the MediaFire cloud service end to end against the servers of the CloudServers
 * collection, using the credentials MediaFireRoutes defines. The constructor installs the desktop
 * extension before creating the service, signs in with the handler's email and password, opens the
 * MyFolder known folder and creates a uniquely named folder there for the test. Read downloads a
 * file's whole content into memory, and Text decodes it as UTF-8. The tests cover the kept sign-in
 * token, quota, chunked listing, plain, resumable and external transfers, entry operations, shared
 * links, and the exception type each mistake maps to.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServers;
using CloudStorageService;
using CloudStorageService.MediaFire;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // MediaFire (010) against the stand-in, created as its picker creates it, after the host's
    // DesktopExtension.Install (sign-in signs with its SHA1, resumable uploads hash with its SHA256).
    [Collection("CloudServers")]
    public class MediaFireTests
    {
        private const string Email = MediaFireRoutes.Email, Password = MediaFireRoutes.Password;
        /// <summary>
        /// The handler hands the email and password to the login dialog and keeps the refresh token
        /// the sign-in stores. Later assertions compare against this token and reuse it.
        /// </summary>
        private readonly TestAuthHandler handler = new TestAuthHandler(Email, Password);
        private readonly ICloudService service;
        private readonly ICloudFolder root;
        private readonly ICloudFolder folder; // a fresh folder under the root, for each test

        public MediaFireTests(CloudServerFixture fixture)
        {
            // Install runs in every test's constructor, each time before the service is created
            // and signed in.
            CloudStorageService.DesktopExtension.DesktopExtension.Install();
            service = ServiceFactory.Create(handler);
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.MyFolder));
            // The GUID in N format keeps each test's folder name unique, so its listings show only
            // what that test made.
            folder = Await(root.CreateFolder("t" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        }

        private static byte[] Read(ICloudFile file)
        {
            var received = new MemoryStream();
            // The whole download lands in memory before it is returned. A failed download fails
            // the assertion instead of handing back partial bytes.
            Assert.Null(Failure(((ICloudFileDownloadUpload)file).Download(received, CancellationToken.None, null)));
            return received.ToArray();
        }

        private static string Text(ICloudFile file)
        {
            return Encoding.UTF8.GetString(Read(file));
        }

        [Fact]
        public void SignInWithEmailAndPasswordIsKeptForTheNextStart()
        {
            // The kept token is email, password and signature joined by bars. The signature is the
            // SHA1 of email, password, application id and API key concatenated, written as
            // uppercase hex, so its 20 bytes give 40 characters.
            var signature = string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(Email + Password + "YOUR_APPLICATION_ID" + "YOUR_API_KEY")).Select(b => b.ToString("X2")));
            Assert.Equal(Email + "|" + Password + "|" + signature, handler.RefreshToken);

            // Without fields the login dialog would fail: the kept login signs in, at Login or at
            // the first call.
            var again = ServiceFactory.Create(new TestAuthHandler { RefreshToken = handler.RefreshToken });
            Assert.Null(Failure(again.Login()));
            // The account reached through the kept token reports the same email the token holds.
            Assert.Equal(Email, Await(again.GetAccountInfo()).email);
            Assert.True(Await(ServiceFactory.Create(new TestAuthHandler { RefreshToken = handler.RefreshToken }).GetQuota()).total > 0);
        }

        [Fact]
        public void WrongPasswordFailsTheSignIn()
        {
            var wrong = new TestAuthHandler(Email, "wrong");
            // A wrong password fails with UnauthorizedAccessException both at Login and at the
            // first call, and no token is stored.
            Assert.IsType<UnauthorizedAccessException>(Failure(ServiceFactory.Create(wrong).Login()));
            Assert.Null(wrong.RefreshToken);
            Assert.IsType<UnauthorizedAccessException>(Failure(ServiceFactory.Create(wrong).GetAccountInfo()));

            // A kept login whose password no longer holds falls back to the login dialog.
            var changed = new TestAuthHandler(Email, Password) { RefreshToken = Email + "|wrong|0" };
            // The kept login with the wrong password is refused and the dialog's correct password
            // signs in instead. The stored token then equals the one the constructor's sign-in
            // produced.
            Assert.Null(Failure(ServiceFactory.Create(changed).Login()));
            Assert.Equal(handler.RefreshToken, changed.RefreshToken);
        }

        [Fact]
        public void AccountInfoAndQuotaFollowTheUploads()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("Stand-in User", info.userName);
            Assert.Equal(Email, info.email);
            Assert.Equal("MediaFire Free", info.accountType);
            // The upload limit is 200L << 20, which is 200 MiB. The total below is 10L << 30,
            // which is 10 GiB, and five uploaded bytes lower the available space by exactly 5.
            Assert.Equal(200L << 20, Await(service.GetMaxUploadSize()));

            var before = Await(service.GetQuota());
            Upload(folder, "q.txt", "12345");
            var after = Await(service.GetQuota());
            Assert.Equal(10L << 30, after.total);
            Assert.Equal(before.available - 5, after.available);
        }

        [Fact]
        public void ListsFoldersThenFilesChunkByChunk()
        {
            Upload(folder, "x.txt", "hello");
            // y.txt is empty, so the listing also has to carry a zero-length file.
            Upload(folder, "y.txt", "");
            foreach (var name in new[] { "a", "b", "c" })
                Await(folder.CreateFolder(name, CancellationToken.None));

            // The stand-in gives two entries a chunk: three folders end on a short chunk, two
            // files on an empty one.
            var listed = Await(folder.List());
            // Folders come first and files after, each group in name order, across all the chunks
            // the listing joins.
            Assert.Equal(new[] { "a", "b", "c", "x.txt", "y.txt" }, listed.Select(entry => entry.Name));
            Assert.Equal(3, listed.OfType<ICloudFolder>().Count());
            // The first file listed is x.txt, whose five bytes of "hello" give its size.
            Assert.Equal(5, listed.OfType<ICloudFile>().First().FileSize);
            Assert.Contains(folder.Name, Names(root));
        }

        [Fact]
        public void UploadsDownloadsAndOverwritesAFile()
        {
            // The space in the name is part of what is tested.
            var file = Upload(folder, "u b.txt", "first");
            Assert.Equal(5, file.FileSize);
            Assert.Equal("first", Text(file));

            Assert.Same(file, Await(((ICloudFileReadWrite)file).WriteStream(6, Bytes("second"), CancellationToken.None)));
            Assert.Equal("second", Text(file));
            // Upload with no progress callback replaces the content again, here with two bytes.
            Await(((ICloudFileDownloadUpload)file).Upload(new MemoryStream(new byte[] { 7, 8 }), CancellationToken.None, null));
            Assert.Equal(new byte[] { 7, 8 }, Read(file));

            // CreateFileUpload creates a new file and fills it from the stream in one call.
            var uploaded = Await(((ICloudFolderCreateFileUpload)folder).CreateFileUpload("c.bin", new MemoryStream(new byte[] { 1, 2, 3 }), CancellationToken.None, null));
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(uploaded));
            // An empty file is sent as one zero byte.
            Assert.Equal(new byte[] { 0 }, Read(Await(folder.CreateFile("empty.txt", CancellationToken.None))));
        }

        [Fact]
        public void UploadsAboveFourMegabytesInUnitsAndResumes()
        {
            var data = new byte[(4 << 20) + (1 << 19)]; // five units of 1 MiB (the stand-in's)
            // A fixed seed gives the same bytes on every run, so the hash lookups and resumed
            // units see the same content each time.
            new Random(4).NextBytes(data);
            var upload = (ICloudFolderCreateFileUpload)folder;

            // The first try stops in the third unit: the server keeps the first two, and the
            // second try sends the rest only.
            var cancel = new CancellationTokenSource();
            // Cancelling starts once more than 2 << 20, which is 2097152 bytes, has been reported,
            // so the cut falls in the third unit.
            var first = upload.CreateFileUpload("big.bin", new MemoryStream(data), cancel.Token, sent => { if (sent > 2 << 20) cancel.Cancel(); });
            // A cancelled task yields no exception, only IsCanceled. No file appears in the folder
            // until all units have arrived.
            Assert.Null(Failure(first));
            Assert.True(first.IsCanceled);
            Assert.Empty(Await(folder.List()));

            long resumedAt = -1;
            var file = Await(upload.CreateFileUpload("big.bin", new MemoryStream(data), CancellationToken.None, sent => { if (resumedAt < 0) resumedAt = sent; }));
            // resumedAt holds the first progress value of the second try, which already counts the
            // two kept units. It must therefore lie between 2097153 and 3145728 bytes.
            Assert.InRange(resumedAt, (2 << 20) + 1, 3 << 20);
            Assert.Equal(data.Length, file.FileSize);
            Assert.True(data.SequenceEqual(Read(file)));

            // The same file again is found by its hash and nothing is sent.
            Assert.Equal(file.Id, Await(upload.CreateFileUpload("big.bin", new MemoryStream(data), CancellationToken.None, sent => Assert.True(false))).Id);

            // New content from another seed overwrites the same file. The upload returns the same
            // object, and the folder still holds a single entry.
            new Random(5).NextBytes(data);
            Assert.Same(file, Await(((ICloudFileDownloadUpload)file).Upload(new MemoryStream(data), CancellationToken.None, sent => { })));
            Assert.True(data.SequenceEqual(Read(file)));
            Assert.Single(Await(folder.List()));
        }

        [Fact]
        public void UploadsAndDownloadsThroughTheExternalTransfer()
        {
            var file = Await(((ICloudFolderCreateFileUploadExternal)folder).CreateFileUploadExternal("x.bin", new MemoryStream(new byte[] { 1, 2, 3 }), CancellationToken.None, null));
            // The external upload reports the created file's size of 3 bytes.
            Assert.Equal(3, file.FileSize);

            Await(((ICloudFileDownloadUploadExternal)file).UploadExternal(new MemoryStream(new byte[] { 4, 5 }), CancellationToken.None, null));
            var received = new MemoryStream();
            long progress = 0;
            // The progress callback receives a byte count, and its last value equals the 2 bytes
            // downloaded.
            Assert.Null(Failure(((ICloudFileDownloadUploadExternal)file).DownloadExternal(received, CancellationToken.None, bytes => progress = bytes)));
            Assert.Equal(new byte[] { 4, 5 }, received.ToArray());
            Assert.Equal(2, progress);
        }

        [Fact]
        public void CreatesRenamesMovesAndDeletes()
        {
            var file = Upload(folder, "old.txt", "data");
            var sub = Await(folder.CreateFolder("sub", CancellationToken.None));
            var other = Await(folder.CreateFolder("other", CancellationToken.None));

            Assert.Equal("new.txt", Await(file.Rename("new.txt")).Name);
            // The move goes through the original file object, whose rename the server already
            // holds, and the content survives it.
            var moved = (ICloudFile)Await(file.Move(sub));
            Assert.Equal("data", Text(moved));
            Assert.Equal("sub2", Await(sub.Rename("sub2")).Name);
            // sub is moved into other after its rename, yet sub still lists new.txt afterwards:
            // the object keeps working by id across rename and move.
            Await(sub.Move(other));
            Assert.Equal(new[] { "other" }, Names(folder));
            Assert.Equal(new[] { "sub2" }, Names(other));
            Assert.Equal(new[] { "new.txt" }, Names(sub));

            // Deleting the file empties sub, and deleting sub then empties other.
            Assert.Null(Failure(moved.Delete()));
            Assert.Empty(Names(sub));
            Assert.Null(Failure(sub.Delete()));
            Assert.Empty(Names(other));
        }

        [Fact]
        public void SharedLinkServesTheFile()
        {
            // The link is fetched by a plain WebClient that carries none of the service's sign-in,
            // and it still serves the file's bytes.
            var link = Await(Upload(folder, "s.txt", "shared").GetSharedLink());
            using (var client = new WebClient())
                Assert.Equal("shared", client.DownloadString(link));
            // A folder cannot be shared by link, and the call fails with
            // CloudShareFolderNotSupportException.
            Assert.IsType<CloudShareFolderNotSupportException>(Failure(folder.GetSharedLink()));
        }

        [Theory]
        [InlineData("short name", typeof(ArgumentException))]
        [InlineData("refused name", typeof(CloudInvaildFileNameException))]
        [InlineData("missing file", typeof(CloudFileNotFoundException))]
        [InlineData("missing file's links", typeof(CloudFileNotFoundException))]
        [InlineData("missing folder", typeof(CloudFileNotFoundException))]
        [InlineData("upload into a missing folder", typeof(CloudFileNotFoundException))]
        public void MistakesFailWithTheirCloudException(string mistake, Type expected)
        {
            // The id is the test folder's id with ":nothing" appended, which names no entry on the
            // server.
            var missing = service.GetFolderById(folder.Id + ":nothing");
            // Each case builds one failing task. A two-letter rename gives ArgumentException and a
            // name with a colon gives CloudInvaildFileNameException, while every missing entry
            // gives CloudFileNotFoundException. The final default branch writes into the missing
            // folder.
            Task task =
                mistake == "short name" ? Upload(folder, "abc", "").Rename("ab") :
                mistake == "refused name" ? folder.CreateFolder("a:b", CancellationToken.None) :
                mistake == "missing file" ? service.GetFileById(folder.Id + ":nothing").Load() :
                mistake == "missing file's links" ? service.GetFileById(folder.Id + ":nothing").GetSharedLink() :
                mistake == "missing folder" ? missing.List() :
                ((ICloudFolderCreateFileWrite)missing).CreateFileWriteStream("f.txt", 1, Bytes("f"), CancellationToken.None);
            // IsType matches the exact type, so a subclass of the expected exception would fail.
            Assert.IsType(expected, Failure(task));
        }
    }
}
