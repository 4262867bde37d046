/*
 * Runs the read-only cloud service through ICloudService against the server shared by the
 * "CloudServers" collection. Each test gets a fresh instance: the constructor creates the service
 * with a TestAuthHandler, requires the login to succeed, and fetches the root through
 * KnownFolderKey.None. Welcome walks root, then Documents, then that folder's single file, and the
 * quota, listing and download tests all reuse it. The handler keeps the sign-in state, so passing
 * it to a second service tests the reuse of the stored token.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using CloudStorageService.SkyDrive;
using Xunit;
using static QuaneMex.Tests.CloudServerFixture;

namespace QuaneMex.Tests
{
    // SkyDrive (015, read only) against the stand-in, created as its picker creates it. The
    // stand-in's account holds Documents/Welcome.txt, Pictures (an album) and Public.
    [Collection("CloudServers")]
    public class SkyDriveTests
    {
        /// <summary>
        /// Kept as a field so a later service can be created with the same handler and its stored
        /// token and step count.
        /// </summary>
        private readonly TestAuthHandler handler = new TestAuthHandler();
        private readonly ICloudService service;
        private readonly ICloudFolder root;

        public SkyDriveTests(CloudServerFixture fixture)
        {
            service = ServiceFactory.Create(handler);
            // Every other call here assumes a signed-in service, so the login is asserted to have
            // no failure first.
            Assert.Null(Failure(service.Login()));
            root = Await(service.GetKnownFolder(KnownFolderKey.None));
        }

        private ICloudFile Welcome()
        {
            // Single throws if Documents is missing or appears twice, and the cast throws if that
            // entry is not a folder.
            var documents = (ICloudFolder)Await(root.List()).Single(entry => entry.Name == "Documents");
            // Assumes Documents holds exactly one entry.
            return (ICloudFile)Await(documents.List()).Single();
        }

        [Fact]
        public void SignInKeepsTheRefreshTokenForTheNextLogin()
        {
            // The constructor's login needed exactly one web step.
            Assert.Equal(1, handler.WebSteps);
            Assert.NotNull(handler.RefreshToken);

            var again = ServiceFactory.Create(handler);
            Assert.Null(Failure(again.Login()));
            // The count is still 1, so the second login used the kept refresh token rather than
            // the web dialog.
            Assert.Equal(1, handler.WebSteps);
            Assert.Equal("8c8ce076ca27823f", Await(again.GetAccountInfo()).userId);
        }

        [Fact]
        public void AccountInfoAndQuota()
        {
            var info = Await(service.GetAccountInfo());
            Assert.Equal("Stand-in User", info.userName);
            Assert.Equal("user@127.0.0.1", info.email);
            Assert.Equal("en_US", info.countryId);

            var quota = Await(service.GetQuota());
            // 25L << 30 is 25 GiB, 26,843,545,600 bytes; the available figure is that total minus
            // Welcome's 21 bytes, so that file is the only space counted as used.
            Assert.Equal(25L << 30, quota.total);
            Assert.Equal(quota.total - Welcome().FileSize, quota.available);
        }

        [Fact]
        public void ListsTheRootAndAFolder()
        {
            Assert.Equal("SkyDrive", root.Name);
            var listed = Await(root.List());
            Assert.True(new[] { "Documents", "Pictures", "Public" }.All(name => listed.Any(entry => entry.Name == name && entry is ICloudFolder)));

            var file = Welcome();
            Assert.Equal("Welcome.txt", file.Name);
            // 21 is the UTF-8 length of "Welcome to SkyDrive.\n": 20 characters plus the newline.
            Assert.Equal(21, file.FileSize);
            Assert.Equal("Documents", file.Parent.Name);
            // Compares against local time; the date only has to fall within the last day.
            Assert.True(DateTime.Now - file.ModifiedDate < TimeSpan.FromDays(1));
        }

        [Fact]
        public void DownloadsAListedFileAndOneKnownByItsId()
        {
            var file = Welcome();
            Assert.Equal("Welcome to SkyDrive.\n", Read(file));

            // A file known by its id alone loads its source first.
            var byId = service.GetFileById(file.Id);
            Assert.Equal("Welcome to SkyDrive.\n", Read(byId));
            // The name is only known here after the source has loaded.
            Assert.Equal("Welcome.txt", byId.Name);
        }

        [Fact]
        public void MissingFileFailsAsNotFound()
        {
            // The reader callback ignores the stream, so the failure can only come from the
            // missing id.
            var task = ((ICloudFileReadWrite)service.GetFileById("file.999999")).ReadStream((length, stream) => Task.FromResult(0), CancellationToken.None);
            Assert.IsType<CloudFileNotFoundException>(Failure(task));
        }
    }
}
