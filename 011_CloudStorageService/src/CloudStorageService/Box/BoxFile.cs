using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    internal class BoxFile : BoxEntry, ICloudFile, ICloudFileReadWrite
    {
        protected long _fileSize;

        /// <summary>
        /// Id-only file: size and dates stay unset, and _name may be null, which makes WriteStream
        /// load first.
        /// </summary>
        public BoxFile(string fileId, string filename, BoxFolder parentFolder, BoxService service)
            : base(fileId, filename, parentFolder, service)
        {
        }

        public BoxFile(File file, BoxFolder parentFolder, BoxService service)
            : base(file.id, file.name, parentFolder, service)
        {
            OnLoad(file);
        }

        protected override string Item
        {
            get
            {
                return "/files/" + _id;
            }
        }

        public long FileSize
        {
            get
            {
                return _fileSize;
            }
        }

        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
            _fileSize = file.size;
        }

        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return BoxAPI.Download(_id, readAction, _service, cancellationToken);
        }

        /// <summary>
        /// Uploads a new version of the file; the server reply refreshes this instance, which is
        /// returned.
        /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // We need the name for the upload's file part, so call Load if not loaded
                if (_name == null)
                    Load().ContinueWithTCS(tcs, () => WriteStreamTCS(tcs, length, writeAction, cancellationToken));
                else
                    WriteStreamTCS(tcs, length, writeAction, cancellationToken);
            });
        }

        private void WriteStreamTCS(TaskCompletionSource<ICloudFile> tcs, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            BoxAPI.Upload(null, _id, _name, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, file =>
            {
                OnLoad(file);
                tcs.SetResult(this);
            });
        }
    }
}
