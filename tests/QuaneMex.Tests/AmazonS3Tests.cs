/*
 * Runs the Amazon S3 client of CloudStorageService against a local S3 server started by the nested
 * Server fixture. The server accepts one key pair and is seeded with a docs bucket holding a.txt
 * and sub/b.txt. SignIn builds a service through the factory and asserts that Login succeeds. Each
 * test signs in afresh, so tests share the server but never a service instance.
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
    /// <summary>npm's s3rver (stubs/S3Server), checking signatures against one key pair.</summary>
    [Collection("CloudServers")]
    public class AmazonS3Tests : IClassFixture<AmazonS3Tests.Server>
    {
        internal const string Key = "AKIDBURNER", Secret = "s3cret/Key+1";

        public class Server : NodeServer
        {
            /// <summary>
            /// The trailing arguments seed the server as path=content pairs, which the tests below
            /// read back: "hello" is the 5 bytes of a.txt, and "in sub" is the body of b.txt.
            /// </summary>
            public Server() : base("S3Server", "AmazonS3.s3.amazonaws.com", "{1}/s3 " + Key + " " + Secret + " {1}/files",
                "docs/a.txt=hello", "docs/sub/b.txt=in sub") { }
        }

        static ICloudService SignIn(TestAuthHandler handler = null)
        {
            // With no handler given, a new one is built from the key pair, so Login can sign in
            // without any dialog.
            var service = CloudStorageService.AmazonS3.ServiceFactory.Create(handler ?? new TestAuthHandler(Key, Secret));
            Assert.Null(Failure(service.Login()));
            return service;
        }

        [Fact]
        public void SignInKeepsTheKeyPairAndSignsInAgainSilently()
        {
            var handler = new TestAuthHandler(Key, Secret);
            SignIn(handler);
            // After a successful login the handler's refresh token is the key and the secret
            // joined by a bar.
            Assert.Equal(Key + "|" + Secret, handler.RefreshToken);
            SignIn(new TestAuthHandler { RefreshToken = handler.RefreshToken }); // no fields: no dialog
        }

        [Fact]
        public void WrongSecretIsUnauthorizedAndKeepsNoToken()
        {
            var handler = new TestAuthHandler(Key, "wrong");
            Assert.IsType<UnauthorizedAccessException>(Failure(CloudStorageService.AmazonS3.ServiceFactory.Create(handler).Login()));
            // A refused login must leave the handler's token unset, so a wrong secret is never
            // stored for the next sign-in.
            Assert.Null(handler.RefreshToken);
        }

        [Fact]
        public void ListsBucketsAndFolders()
        {
            var service = SignIn();
            // Single throws unless the root lists exactly one entry, the docs bucket.
            var bucket = (ICloudFolder)Await(Await(service.GetKnownFolder(KnownFolderKey.Root)).List()).Single();
            Assert.Equal("docs", bucket.Name);

            var entries = Await(bucket.List());
            Assert.Equal(5, ((ICloudFile)entries.Single(e => e.Name == "a.txt")).FileSize);
            var sub = (ICloudFolder)entries.Single(e => e.Name == "sub");
            // A file's Id is its full key, bucket included.
            Assert.Equal("docs/sub/b.txt", Await(sub.List()).Single().Id);
        }

        [Fact]
        public void DownloadsAFile()
        {
            var file = (ICloudFileReadWrite)SignIn().GetFileById("docs/sub/b.txt");
            var received = new MemoryStream();
            // DownloadAction copies the received bytes into the memory stream, which is then
            // decoded as UTF-8.
            Assert.Null(Failure(file.ReadStream(Utils.DownloadAction(received, CancellationToken.None, null), CancellationToken.None)));
            Assert.Equal("in sub", Encoding.UTF8.GetString(received.ToArray()));
        }
    }
}
