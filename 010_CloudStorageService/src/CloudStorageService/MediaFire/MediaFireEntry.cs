/*
 * Base for MediaFire files and folders, holding their shared state and a colon-separated id path.
 * Each entry's _id joins its parent's full id and its own key with ':'. ExtractId, ParentId and
 * FullParentId recover the server key, the parent key and the parent path from that id. Subclasses
 * fill the name and dates in their own load methods and override the operations, which here throw
 * NotSupportedException, except MoveToRecycleBin, which routes to Delete.
 */
using System;
using System.Threading.Tasks;
using System.IO;

namespace CloudStorageService.MediaFire
{
    internal class MediaFireEntry : ICloudEntry
    {
        // fields
        protected readonly MediaFireService _service;
        /// <summary>
        /// Full path id; for example, parent "myfiles:abc" and key "xyz" give "myfiles:abc:xyz".
        /// Subclasses rebuild it on Move.
        /// </summary>
        protected string _id;
        protected string _name;
        protected DateTime _modifiedDate;
        protected DateTime _createDate;
        /// <summary>
        /// False until a subclass load fills the name and dates; a successful Delete sets it back
        /// to false.
        /// </summary>
        protected bool _loaded;
        protected MediaFireFolder _parentFolder;
        
        // constructors
        protected MediaFireEntry(string id, MediaFireFolder parentFolder, MediaFireService service, string name = null)
        {
            // Without a parent the id is stored as given; with one it is prefixed by the parent's
            // full id.
            if (null == parentFolder)
            {
                _id = id;
            }
            else
            {
                _id = parentFolder.Id + ':' + id;
            }
            _name = name;
            _parentFolder = parentFolder;
            _service = service;
            _loaded = false;
        }

        // properties
        public string Id
        {
            get
            {
                return _id;
            }
        }
        public bool Loaded
        {
            get
            {
                return _loaded;
            }
        }
        public virtual EntryCapability Capability
        {
            get
            {
                return EntryCapability.MoveableFile | EntryCapability.RenameableFile;
            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
        }
        public ICloudFolder Parent
        {
            get
            {
                return _parentFolder;
            }
        }
        public DateTime CreateDate
        {
            get
            {
                return _createDate;
            }
        }
        public DateTime ModifiedDate
        {
            get
            {
                return _modifiedDate;
            }
        }
        protected string ParentId
        {
            get
            {
                // Returns the segment before the last, so "myfiles:abc:xyz" gives "abc"; a
                // single-segment id gives null.
                var pids = _id.Split(':');
                if (pids.Length < 2)
                {
                    return null;
                }
                else
                {
                    return pids[pids.Length - 2];
                }
            }
        }
        protected string FullParentId
        {
            get
            {
                // Everything before the last colon, so "myfiles:abc:xyz" gives "myfiles:abc"; an
                // id with no colon is returned whole.
                var lastcolon = _id.LastIndexOf(':');
                if (lastcolon != -1)
                {
                    return _id.Substring(0, lastcolon);
                }
                else
                {
                    return _id;
                }
            }
        }

        // methods
        protected string ExtractId(string id)
        {
            // Cuts the path down to its last segment, the key the API calls take; "myfiles:abc"
            // gives "abc".
            if ((-1 != id.LastIndexOf(':')))
            {
                return id.Substring(id.LastIndexOf(':') + 1);
            }
            else
            {
                return id;
            }
        }
        protected static Task OneBytePadUploadAction(long length, Stream reqStream)
        {
            // Writes one zero byte and ignores length; callers pass length 1, so an empty or new
            // file is sent as a single padding byte.
            reqStream.WriteByte(0);
            return Task.Factory.CompletedTask();
        }
        
        // overridable methods
        public virtual Task Load()
        {
            throw new NotSupportedException();
        }
        public virtual Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }
        public virtual Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }
        public virtual Task Delete()
        {
            throw new NotSupportedException();
        }
        public virtual Task MoveToRecycleBin(IntPtr owner)
        {
            // The owner handle is ignored and the entry is deleted outright.
            return Delete();
        }
        public virtual Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }
    }
}
