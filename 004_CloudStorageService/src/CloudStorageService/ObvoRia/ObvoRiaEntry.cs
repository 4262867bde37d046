/*
 * Base class for the service's files and folders. It holds an entry's id, name, dates and parent,
 * and implements rename, move and delete by calling ObvoRiaAPI with the folder or file URL base
 * chosen from the entry's runtime type. Entries arrive either fully described from a listing item
 * or as a bare id that stays unloaded until OnLoad supplies a name. Each operation updates the
 * local fields only after the server call succeeds.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CloudStorageService.ObvoRia
{
    internal class ObvoRiaEntry : ICloudEntry
    {
        protected readonly ObvoRiaService _service;
        protected readonly string _id;
        protected string _name;
        protected DateTime _createdDate;
        protected DateTime _updatedDate;
        protected bool _loaded;
        protected ObvoRiaFolder _parentFolder;

        /// <summary>
        /// Picks the subclass from the listing item's runtime type: FileInfo yields ObvoRiaFile,
        /// SubFolderInfo yields ObvoRiaFolder, and any other item yields null, which callers need
        /// to handle.
        /// </summary>
        public static ObvoRiaEntry CreateEntry(File file, ObvoRiaFolder parentFolder, ObvoRiaService obvoRiaService)
        {
            var fileInfo = file as FileInfo;
            if (fileInfo != null)
            {
                return new ObvoRiaFile(fileInfo, parentFolder, obvoRiaService);
            }
            else if (file is SubFolderInfo)
            {
                return new ObvoRiaFolder(file, parentFolder, obvoRiaService);
            }
            return null;
        }
        private static ObvoRiaEntry create<T>(T t)
        {
            return null;
        }
        protected ObvoRiaEntry(File file, ObvoRiaFolder parentFolder, ObvoRiaService obvoRiaService)
        {
            _service = obvoRiaService;
            _id = file.id;
            _name = file.name;
            _parentFolder = parentFolder;
            _createdDate = Convert.ToDateTime(file.createdOn);
            _updatedDate = Convert.ToDateTime(file.UpdateOn);
            _loaded = true;
        }

        /// <summary>
        /// Id-only entry: the name and dates keep their defaults and Loaded stays false until a
        /// subclass calls OnLoad.
        /// </summary>
        protected ObvoRiaEntry(string id, ObvoRiaFolder parentFolder, ObvoRiaService obvoRiaService)
        {
            _service = obvoRiaService;
            _id = id;
            _loaded = false;
        }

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

        public ICloudFolder Parent
        {
            get { return _parentFolder; }
        }

        public string ParentId
        {
            // Entries without a parent, for example one created with a null parentFolder, report
            // "0" as their parent id.
            get { return (_parentFolder == null) ? "0" : _parentFolder._id; }
        }

        public DateTime CreateDate
        {
            get { return _createdDate; }
        }

        public DateTime ModifiedDate
        {
            get { return _updatedDate; }
        }

        public virtual EntryCapability Capability
        {
            get
            {
                return EntryCapability.Movable | EntryCapability.Deletable | EntryCapability.Renamable | EntryCapability.Sharing | EntryCapability.Download;
            }
        }

        protected void OnLoad(string name)
        {
            _name = name;
            _loaded = true;
        }

        public virtual Task Load()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Chooses the endpoint base by runtime type; an entry that is neither a folder nor a file
        /// gets null.
        /// </summary>
        private string GetUrl(ObvoRiaEntry entry)
        {
            string url = null;
            if (entry is ObvoRiaFolder)
            {
                url = ObvoRiaAPI.FOLDER_COMMON_URL;
            }
            else if (entry is ObvoRiaFile)
            {
                url = ObvoRiaAPI.FILE_COMMON_URL;
            }
            return url;
        }

        public Task<ICloudEntry> Rename(string name)
        {
            var url = GetUrl(this);

			return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
			{
				ObvoRiaAPI.RenameEntry(name,_id,url,_service).ContinueWithTCS(tcs,()=>
				{
					_name = name;
                    tcs.TrySetResult(this);
				});
			});
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS((tcs) =>
            {
                ObvoRiaAPI.MoveEntry(_id, folder.Id, GetUrl(this), _service).ContinueWithTCS(tcs, () =>
                {
                    // The as cast leaves the parent null when folder is not an ObvoRiaFolder,
                    // after which ParentId reports "0".
                    _parentFolder = folder as ObvoRiaFolder;
                    tcs.TrySetResult(this);
                });
            });
        }

        public Task Delete()
        {
            return Task.Factory.StartNewTCS((tcs) =>
            {
                ObvoRiaAPI.DeleteEntry(_id, GetUrl(this), _service).ContinueWithTCS(tcs, () =>
                {
                    // A deleted entry is marked unloaded; its id and name are kept.
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        public Task MoveToRecycleBin(IntPtr owner)
        {
            throw new NotSupportedException();
        }

        public virtual Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Failure callback for subclasses. A not-found error is rebuilt with this entry's name so
        /// the message identifies the entry, keeping the original cause. Any other failure is
        /// passed on with all its inner exceptions.
        /// </summary>
        protected void CloudFileNotFoundHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var innerException = exception.InnerException as CloudFileNotFoundException;
            if (innerException != null)
            {
                tcs.TrySetException(new CloudFileNotFoundException(_name, innerException.InnerException));
            }
            else
            {
                tcs.TrySetException(exception.InnerExceptions);
            }
        }
    }
}
