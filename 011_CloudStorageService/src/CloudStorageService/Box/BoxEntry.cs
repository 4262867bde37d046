using System;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    /// <summary>
    /// Shared state for files and folders. An entry is built either from a File, and is loaded at
    /// once, or from an id (and maybe a name) only, and stays unloaded until Load runs.
    /// </summary>
    internal abstract class BoxEntry : ICloudEntry
    {
        protected readonly BoxService _service;
        protected readonly string _id;

        protected string _name;
        protected DateTime _modifiedDate;
        protected DateTime _createdDate;

        protected bool _loaded;

        protected BoxFolder _parentFolder;

        /// <summary>
        /// Items of type "folder" yield a folder; every other type becomes a file.
        /// </summary>
        public static BoxEntry CreateBoxEntry(File file, BoxFolder parentFolder, BoxService service)
        {
            if (file.type == "folder")
                return new BoxFolder(file, parentFolder, service);
            else
                return new BoxFile(file, parentFolder, service);
        }

        protected BoxEntry(string id, string name, BoxFolder parentFolder, BoxService service)
        {
            _id = id;
            _name = name;
            _parentFolder = parentFolder;
            _service = service;
        }

        /// <summary>
        /// The entry's address under the API: "/files/{id}" or "/folders/{id}".
        /// </summary>
        protected abstract string Item { get; }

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
                return _createdDate;
            }
        }

        public DateTime ModifiedDate
        {
            get
            {
                return _modifiedDate;
            }
        }

        public virtual EntryCapability Capability
        {
            get
            {
                // Rename, Delete, MoveToRecycleBin, ShareLink
                return EntryCapability.Rename | EntryCapability.Delete | EntryCapability.MoveToRecycleBin | EntryCapability.ShareLink;
            }
        }

        public Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                BoxAPI.Get(Item, _service).ContinueWithTCS(tcs, file =>
                {
                    OnLoad(file);
                    tcs.SetResult();
                });
            });
        }

        protected virtual void OnLoad(File file)
        {
            _name = file.name;
            _modifiedDate = Convert.ToDateTime(file.modifiedAt);
            _createdDate = Convert.ToDateTime(file.createAt);

            // An entry built from its id alone learns its parent here, as an unloaded folder;
            // the root folder has none.
            if (_parentFolder == null && file.parent != null)
                _parentFolder = new BoxFolder(file.parent.id, file.parent.name, null, _service);

            _loaded = true;
        }

        public Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                BoxAPI.Rename(Item, name, _service).ContinueWithTCS(tcs, file =>
                {
                    OnLoad(file);
                    tcs.SetResult(this);
                });
            });
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        public Task Delete()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                BoxAPI.Delete(Item, _service).ContinueWithTCS(tcs, () =>
                {
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        /// <summary>
        /// Box keeps what is deleted in its trash, so deleting is moving to the recycle bin.
        /// </summary>
        public Task MoveToRecycleBin(IntPtr owner)
        {
            return Delete();
        }

        public Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                BoxAPI.Share(Item, _service).ContinueWithTCS(tcs, file => tcs.SetResult(new Uri(file.sharedLink.url)));
            });
        }
    }
}
