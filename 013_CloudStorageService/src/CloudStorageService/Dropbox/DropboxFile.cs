/*
 * Represents a Dropbox file. It adds the size from metadata, plus streaming and external-stream
 * transfer, all run against the entry's path. Reads and external downloads return the DropboxAPI
 * task directly. Uploads are wrapped so that the resulting task yields this same instance.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth;
using Task = System.Threading.Tasks.Task;

namespace CloudStorageService.Dropbox
{
    internal class DropboxFile : DropboxEntry, ICloudFile, ICloudFileReadWrite, ICloudFileDownloadUploadExternal
    {
        private long _fileSize;

        public DropboxFile(string path, DropboxFolder parentFolder, OAuthService oauth)
            : base(path, parentFolder, oauth)
        {
        }

        public DropboxFile(File file, DropboxFolder parentFolder, OAuthService oauth)
            : base(file, parentFolder, oauth)
        {
        }

        public long FileSize
        {
            get { return _fileSize; }
        }

        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
            // The base runs first so the path, modified time and parent are set before the size is
            // recorded.
            _fileSize = file.bytes;
        }

        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return DropboxAPI.Download(_path, readAction, _oauth, cancellationToken);
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction,
            CancellationToken cancellationToken)
        {
            // Resolves to this instance and does not read the upload's result, so FileSize and
            // ModifiedDate keep their earlier values until the next Load.
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.Upload(_path, length, writeAction, _oauth, cancellationToken)
                    .ContinueWithTCS(tcs, () => tcs.SetResult(this));
            });
        }

        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return DropboxAPI.DownloadExternal(_path, stream, cancellationToken, progress, _oauth);
        }

        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            // Like WriteStream, the task yields this instance rather than a new entry built from
            // the upload response.
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.UploadExternal(_path, stream, cancellationToken, progress, _oauth)
                    .ContinueWithTCS(tcs, () => tcs.SetResult(this));
            });
        }
    }
}
