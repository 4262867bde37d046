using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.AmazonS3
{
    class AmazonS3File : AmazonS3Entry, ICloudFileReadWrite
    {
        readonly long _size;

        public AmazonS3File(string id, DateTime modifiedDate, long size, AmazonS3Service service)
            : base(id, modifiedDate, service)
        {
            _size = size;
        }

        public long FileSize
        {
            get { return _size; }
        }

        public override EntryCapability Capability
        {
            get { return EntryCapability.Read; }
        }

        #region ICloudFileReadWrite
        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                _service.Client().ContinueWithTCS(tcs, client => client.GetObjectAsync(Bucket, Key, cancellationToken)
                    .ContinueWithTCS(tcs, response =>
                    {
                        // The response (and its stream) stays open until readAction is done.
                        readAction(response.ContentLength, response.ResponseStream)
                            .ContinueWithTCSTask(tcs, task =>
                            {
                                response.Dispose();
                                task.TransferToTCS(tcs);
                            });
                    }));
            });
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
