/*
 * Represents an entry on an FTP server, identified by its slash-separated path, and works out its
 * name and parent folder from that path. Entries built from a listing's FTPFileInfo start out
 * loaded. Entries built from a bare id load later: Load lists the parent folder and picks the item
 * whose name matches. CreateFTPEntry returns an FTPFolder or an FTPFile, and the base class offers
 * no capabilities, so each editing operation here throws NotSupportedException.
 */
using CloudStorageService.Tools;

namespace CloudStorageService.FTP
{
    using System;
    using System.Threading.Tasks;

    internal class FTPEntry : ICloudEntry
    {
        protected readonly FTPService _service;
        protected string _id;
        protected string _name;
        protected DateTime _modified_date;
        protected bool _loaded;

        /// <summary>
        /// The name is the path segment after the last slash, with trailing slashes removed first:
        /// "a/b/" gives "b", and "c" gives "c". The id field is set before the trim, so it keeps
        /// any trailing slash.
        /// </summary>
        public FTPEntry(string id, FTPService service)
        {
            _id = id;
            _service = service;
            id = id.TrimEnd('/');
            var separator = id.LastIndexOf('/');
            if (separator == -1)
            {
                _name = id;
            }
            else
            {
                _name = id.Substring(separator + 1);
            }
        }

        /// <summary>
        /// The listing's name replaces the one taken from the path, and the modified date comes
        /// straight from the listing, so the entry needs no Load call.
        /// </summary>
        public FTPEntry(FTPFileInfo fileInfo, FTPService service)
            : this(fileInfo.Id, service)
        {
            _name = fileInfo.Name;
            _modified_date = fileInfo.ModifiedDate;
            _loaded = true;
        }

        /// <summary>
        /// IsDir decides the concrete type, so callers get a folder or file object that can
        /// override capability and operations.
        /// </summary>
        public static FTPEntry CreateFTPEntry(FTPFileInfo fileInfo, FTPService service)
        {
            if (fileInfo.IsDir)
            {
                return new FTPFolder(fileInfo, service);
            }
            return new FTPFile(fileInfo, service);
        }

        #region Implementation of ICloudEntry

        public string Id
        {
            get { return _id; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// An empty id marks the root, which has no parent. "a/b" gives folder "a", and "b" gives
        /// the root "". Each read builds a new FTPFolder.
        /// </summary>
        public ICloudFolder Parent
        {
            get
            {
                if (_id == string.Empty)
                    return null;
                if (_id.Contains("/"))
                    return new FTPFolder(_id.Substring(0, _id.LastIndexOf('/')), _service);
                return new FTPFolder(string.Empty, _service);
            }
        }

        /// <summary>
        /// Only one timestamp is stored, so the creation date is the same as the modified date.
        /// </summary>
        public DateTime CreateDate
        {
            get { return _modified_date; }
        }

        public DateTime ModifiedDate
        {
            get { return _modified_date; }
        }

        /// <summary>
        /// Size is passed in so a subclass override can keep it. The base version ignores it.
        /// </summary>
        protected virtual void OnLoad(string name, DateTime modifiedDate, long size)
        {
            _name = name;
            _modified_date = modifiedDate;
            _loaded = true;
        }

        public Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Only the root has a null parent. It has no listing entry of its own, so it
                // loads without a listing.
                if (Parent == null)
                {
                    _loaded = true;
                    tcs.TrySetResult();
                    return;
                }
                var parentId = ((Parent != null) ? Parent.Id : string.Empty);
                // The file name is the last path segment, so "a/b" looks for "b" in the listing of
                // "a".
                var fileName = (Parent != null)
                                   ? _id.Substring(_id.LastIndexOf('/') + 1)
                                   : _id;
                bool isFileExists = false;

                // The listing is scanned in order, and the first exact, case-sensitive name match
                // loads the entry and completes the task. If nothing matches, the task fails with
                // CloudFileNotFoundException.
                FTPAPI.ListDetails(parentId, _service).ContinueWithTCS(tcs, (list) =>
                {
                    foreach (var fileInfo in list)
                    {
                        string name = fileInfo.Name;
                        long size = fileInfo.Size;
                        DateTime modifiedDate = fileInfo.ModifiedDate;
                        if (fileName == name)
                        {
                            isFileExists = true;
                            OnLoad(name, modifiedDate, size);
                            tcs.TrySetResult();
                            break;
                        }
                    }
                    if (!isFileExists)
                    {
                        tcs.TrySetException(new CloudFileNotFoundException(fileName));
                    }
                });
            });
        }

        /// <summary>
        /// The base entry has no capabilities, and each operation below throws until a subclass
        /// overrides it.
        /// </summary>
        public virtual EntryCapability Capability
        {
            get { return EntryCapability.None; }
        }

        public virtual Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }

        public virtual Task<ICloudEntry> Copy(string destFolderId)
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
            throw new NotSupportedException();
        }

        public Task<Uri> GetSharedLink()
        {
            return FTPAPI.GetShareLink(_id, _service);
        }

        #endregion
    }
}
