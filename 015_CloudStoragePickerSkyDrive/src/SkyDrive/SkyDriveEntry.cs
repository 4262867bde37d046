using System;
using System.Threading.Tasks;

namespace CloudStorageService.SkyDrive
{
    /// <summary>
    /// Shared state for files and folders. An entry is built either from a File, and is loaded at
    /// once, or from an id (and maybe a name) only, and stays unloaded until Load runs. Entries
    /// are read only: the write jobs are not offered.
    /// </summary>
    internal abstract class SkyDriveEntry : ICloudEntry
    {
        protected readonly SkyDriveService _service;
        protected readonly string _id;

        protected string _name;
        protected DateTime _modifiedDate;
        protected DateTime _createdDate;

        protected bool _loaded;

        protected SkyDriveFolder _parentFolder;

        /// <summary>
        /// Folders and albums (photo folders) yield a folder; every other type becomes a file.
        /// </summary>
        public static SkyDriveEntry CreateSkyDriveEntry(File file, SkyDriveFolder parentFolder, SkyDriveService service)
        {
            if (file.type == "folder" || file.type == "album")
                return new SkyDriveFolder(file, parentFolder, service);
            else
                return new SkyDriveFile(file, parentFolder, service);
        }

        protected SkyDriveEntry(string id, string name, SkyDriveFolder parentFolder, SkyDriveService service)
        {
            _id = id;
            _name = name;
            _parentFolder = parentFolder;
            _service = service;
        }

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

        public abstract EntryCapability Capability { get; }

        public Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                SkyDriveAPI.Get(_id, _service).ContinueWithTCS(tcs, file =>
                {
                    OnLoad(file);
                    tcs.SetResult();
                });
            });
        }

        protected virtual void OnLoad(File file)
        {
            _name = file.name;
            _modifiedDate = Convert.ToDateTime(file.updatedTime);
            _createdDate = Convert.ToDateTime(file.createdTime);

            // An entry built from its id alone learns its parent here, as an unloaded folder;
            // the root folder has none.
            if (_parentFolder == null && file.parentId != null)
                _parentFolder = new SkyDriveFolder(file.parentId, null, null, _service);

            _loaded = true;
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
    }
}
