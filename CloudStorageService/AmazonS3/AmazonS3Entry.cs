using System;

namespace CloudStorageService.AmazonS3
{
    /// <summary>
    /// A bucket, folder or object, addressed by "bucket/key" (a folder's key without its closing
    /// "/"); the empty id is the root, which holds the buckets.
    /// </summary>
    internal class AmazonS3Entry : PathEntry
    {
        protected readonly AmazonS3Service _service;

        public AmazonS3Entry(string id, DateTime modifiedDate, AmazonS3Service service)
            : base(id, modifiedDate)
        {
            _service = service;
        }

        protected string Bucket
        {
            get { return _id.Split('/')[0]; }
        }

        /// <summary>
        /// The object key, or the empty string for a bucket.
        /// </summary>
        protected string Key
        {
            get { return _id.IndexOf('/') < 0 ? string.Empty : _id.Substring(_id.IndexOf('/') + 1); }
        }

        protected override ICloudFolder Folder(string id)
        {
            return new AmazonS3Folder(id, default(DateTime), _service);
        }
    }
}
