/*
 * Holds an entry's path id, name and single timestamp, and answers navigation from the path alone.
 * The name is the part after the last '/', and Parent rebuilds the containing path and asks the
 * subclass's Folder for it, so no server call is needed. Load and every changing operation throw
 * NotSupportedException, and Capability is None unless a subclass overrides it.
 */
using System;
using System.Threading.Tasks;

namespace CloudStorageService
{
    /// <summary>
    /// An entry addressed by a "/"-separated path whose last part is its name; the empty id is the
    /// root. Only listing and download are offered (AmazonS3 and CloudMe).
    /// </summary>
    internal abstract class PathEntry : ICloudEntry
    {
        protected readonly string _id;
        protected string _name;
        protected DateTime _modified_date;

        protected PathEntry(string id, DateTime modifiedDate)
        {
            _id = id;
            // "a/b/c.txt" gives "c.txt"; with no '/', LastIndexOf is -1 so the whole id is the
            // name, and the root "" gives "".
            _name = id.Substring(id.LastIndexOf('/') + 1);
            _modified_date = modifiedDate;
        }

        /// <summary>
        /// The folder of the given path, of this entry's service.
        /// </summary>
        protected abstract ICloudFolder Folder(string id);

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
                // "a/b/c.txt" gives Folder("a/b"), while a top-level "c.txt" gives Folder(""), the
                // root.
                return Folder(_id.Contains("/") ? _id.Substring(0, _id.LastIndexOf('/')) : string.Empty);
            }
        }

        public DateTime CreateDate
        {
            // Only one time is kept per entry, so the creation date is the modified date.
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

        /// <summary>
        /// Throws at the call rather than returning a faulted task; Loaded is always true, so
        /// nothing is left to load.
        /// </summary>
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
