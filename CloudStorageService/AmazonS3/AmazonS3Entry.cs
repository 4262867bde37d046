using System;
using System.Threading.Tasks;

namespace CloudStorageService.AmazonS3
{
    /// <summary>
    /// A bucket, folder or object, addressed by "bucket/key" (a folder's key without its closing
    /// "/"); the empty id is the root, which holds the buckets. Only listing and download are
    /// offered.
    /// </summary>
    internal class AmazonS3Entry : ICloudEntry
    {
        protected readonly AmazonS3Service _service;
        protected readonly string _id;
        protected string _name;
        protected DateTime _modified_date;

        public AmazonS3Entry(string id, DateTime modifiedDate, AmazonS3Service service)
        {
            _id = id;
            _name = id.Substring(id.LastIndexOf('/') + 1);
            _modified_date = modifiedDate;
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

        #region Implementation of ICloudEntry

        public string Id
        {
            get { return _id; }
        }

        public bool Loaded
        {
            get { return true; }
        }

        public string Name
        {
            get { return _name; }
        }

        public ICloudFolder Parent
        {
            get
            {
                if (_id == string.Empty)
                    return null;
                return new AmazonS3Folder(_id.Contains("/") ? _id.Substring(0, _id.LastIndexOf('/')) : string.Empty, default(DateTime), _service);
            }
        }

        public DateTime CreateDate
        {
            get { return _modified_date; }
        }

        public DateTime ModifiedDate
        {
            get { return _modified_date; }
        }

        public virtual EntryCapability Capability
        {
            get { return EntryCapability.None; }
        }

        public Task Load()
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public Task Delete()
        {
            throw new NotSupportedException();
        }

        public Task MoveToRecycleBin(IntPtr owner)
        {
            throw new NotSupportedException();
        }

        public Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
