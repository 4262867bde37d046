using System;
using System.Threading.Tasks;

namespace CloudStorageService.CloudMe
{
    /// <summary>
    /// A WebDAV collection or file, addressed by its path (see CloudMeAPI). Only listing and
    /// download are offered.
    /// </summary>
    internal class CloudMeEntry : ICloudEntry
    {
        protected readonly CloudMeService _service;
        protected readonly string _id;
        protected string _name;
        protected DateTime _modified_date;

        public CloudMeEntry(string id, DateTime modifiedDate, CloudMeService service)
        {
            _id = id;
            _name = id.Substring(id.LastIndexOf('/') + 1);
            _modified_date = modifiedDate;
            _service = service;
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
                return new CloudMeFolder(_id.Contains("/") ? _id.Substring(0, _id.LastIndexOf('/')) : string.Empty, default(DateTime), _service);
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
