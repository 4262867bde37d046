/*
 * Wraps one SkyDrive file for reading only. The content address and size come from a File reply,
 * either when the object is built or through OnLoad after a later Load. ReadStream hands that
 * address to SkyDriveAPI.Download together with the caller's readAction, so _source must be set
 * before any download starts. Writing is refused.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.SkyDrive
{
    internal class SkyDriveFile : SkyDriveEntry, ICloudFile, ICloudFileReadWrite
    {
        /// <summary>
        /// Zero until a File reply has been applied, so an id-only file reports a size of 0.
        /// </summary>
        protected long _fileSize;
        // The content's address, from the server's reply
        protected Uri _source;

        /// <summary>
        /// Id-only file: size, dates and source stay unset, which makes ReadStream load first.
        /// </summary>
        public SkyDriveFile(string fileId, string filename, SkyDriveFolder parentFolder, SkyDriveService service)
            : base(fileId, filename, parentFolder, service)
        {
        }

        /// <summary>
        /// Applies the reply at once, so a file listed from a folder can be downloaded without
        /// another Load.
        /// </summary>
        public SkyDriveFile(File file, SkyDriveFolder parentFolder, SkyDriveService service)
            : base(file.id, file.name, parentFolder, service)
        {
            OnLoad(file);
        }

        public override EntryCapability Capability
        {
            get
            {
                return EntryCapability.Download;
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
            _source = file.source;
        }

        /// <summary>
        /// When _source is null, the download is chained after Load's task instead of starting at
        /// once.
        /// </summary>
        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // We need the source to download from, so call Load if not loaded
                if (_source == null)
                    Load().ContinueWithTCS(tcs, () => SkyDriveAPI.Download(_source, readAction, _service, cancellationToken).CompleteWithTCS(tcs));
                else
                    SkyDriveAPI.Download(_source, readAction, _service, cancellationToken).CompleteWithTCS(tcs);
            });
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
    }
}
