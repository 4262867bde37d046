/*
 * A CloudMe file that can only be read: ReadStream downloads it with a GET through CloudMeAPI, and
 * WriteStream throws NotSupportedException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.CloudMe
{
    class CloudMeFile : CloudMeEntry, ICloudFileReadWrite
    {
        /// <summary>
        /// Taken from the listing; GetFileById passes 0 because the size is unknown there.
        /// </summary>
        readonly long _size;

        public CloudMeFile(string id, DateTime modifiedDate, long size, CloudMeService service)
            : base(id, modifiedDate, service)
        {
            _size = size;
        }

        public long FileSize
        {
            get { return _size; }
        }

        /// <summary>
        /// Read only, which matches WriteStream throwing.
        /// </summary>
        public override EntryCapability Capability
        {
            get { return EntryCapability.Read; }
        }

        #region ICloudFileReadWrite
        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return CloudMeAPI.Download(_id, readAction, _service, cancellationToken);
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
