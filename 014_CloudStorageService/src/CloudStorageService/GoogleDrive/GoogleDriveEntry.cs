/*
 * Wraps one Google Drive item behind ICloudEntry. It keeps the item's id, name, dates and parent,
 * and runs rename, move, delete, trash and share-link calls through GoogleDriveAPI with the
 * entry's OAuth2Service. An entry is built either from a File metadata object, which marks it
 * loaded, or from a bare id, which leaves it unloaded until Load fetches metadata and hands it to
 * OnLoad. Each asynchronous method wraps an API task in a TaskCompletionSource through
 * StartNewTCS, so results and failures reach the caller through the returned task. Subclasses
 * override OnLoad and Capability to add file or folder state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using CloudStorageService;
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
    internal class GoogleDriveEntry : ICloudEntry
    {
        protected readonly OAuth2Service _oauth;
        protected readonly string _id;

        /// <summary>
        /// Last metadata received. It stays null for an entry built from an id until Load succeeds,
        /// and Parent reads its labels and shared date.
        /// </summary>
        protected File _file;
        protected DateTime _modifiedDate;
        protected DateTime _createdDate;
        protected string _name;

        /// <summary>
        /// True once metadata has been applied. Rename, Delete and MoveToRecycleBin reset it to
        /// false after they succeed.
        /// </summary>
        protected bool _loaded;

        /// <summary>
        /// Null for a root-level entry. OnLoad fills it from the first listed parent only when it
        /// is still null.
        /// </summary>
        protected GoogleDriveFolder _parentFolder;

		public static GoogleDriveEntry CreateGoogleDriveEntry(File file, GoogleDriveFolder parentFolder, OAuth2Service oauth)
		{
			// The folder MIME type is the only test, so every other type, Google Docs included,
			// becomes a GoogleDriveFile.
			if (file.mimeType == "application/vnd.google-apps.folder")
				return new GoogleDriveFolder(file, parentFolder, oauth);
			else
				return new GoogleDriveFile(file, parentFolder, oauth);
		}

        protected GoogleDriveEntry(File file, GoogleDriveFolder parentFolder, OAuth2Service oauth)
            : this(file, oauth)
        {
            _parentFolder = parentFolder;
        }

        /// <summary>
        /// Reads id, title and both dates straight from the metadata and marks the entry loaded. No
        /// parent is set here; the overload above adds it afterwards.
        /// </summary>
        protected GoogleDriveEntry(File file, OAuth2Service oauth)
        {
            _file = file;
            _oauth = oauth;

            _id = file.id;
            _modifiedDate = Convert.ToDateTime(_file.modifiedDate);
            _createdDate = Convert.ToDateTime(_file.createdDate);
            _name = file.title;
            _loaded = true;
        }

        /// <summary>
        /// Leaves _file, the name and the dates unset and _loaded false. Load must succeed before
        /// Parent or any other member that reads _file is used.
        /// </summary>
        protected GoogleDriveEntry(string fileId, GoogleDriveFolder parentFolder, OAuth2Service oauth)
        {
            _id = fileId;
            _parentFolder = parentFolder;
            _oauth = oauth;

            _loaded = false;
        }

        protected string ParentId
        {
            get
            {
                // Null for a root entry. GoogleDriveFolder.Find passes this to GetUserEmail.
                return (_parentFolder != null) ? _parentFolder._id : null;
            }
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

        // If this entry is a root-level entry, parent is assumed to be a virtual root
        public ICloudFolder Parent
        {
            get
            {
                // The checks run in this order, so a trashed item that was also shared with the
                // user is still put under RecycleBin. The key is written onto the parent object
                // itself, so it reflects whichever child last read Parent.
                if (_parentFolder == null)
                    return null;

                // Determine whether it below to the Recycle Bin, Recents, or My Files
                if (_file.labels.trashed)
                    _parentFolder.FolderKey = KnownFolderKey.RecycleBin;
                else if (_file.sharedWithMeDate != null)
                    _parentFolder.FolderKey = KnownFolderKey.Recents;
                else
                    _parentFolder.FolderKey = KnownFolderKey.MyFiles;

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
                    // Fetches fresh metadata by id. The continuation runs synchronously on the
                    // default scheduler and maps each task outcome onto tcs.
                    GoogleDriveAPI.Get(_id, _oauth)
                        .ContinueWith(task =>
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    File file = task.Result;

                                    // The caller gets a not-found error carrying the entry's name,
                                    // the same as for a missing item.
                                    if (file.labels.trashed) // NOTE: Trashed item will return OK, so we need to do this additional check
                                        tcs.TrySetException(new CloudFileNotFoundException(_name));
                                    else
                                    {
                                        OnLoad(file);
                                        tcs.TrySetResult();
                                    }
                                    break;
                                case TaskStatus.Faulted:
                                    var exception = task.Exception.InnerException;
                                    // A not-modified reply counts as success without calling
                                    // OnLoad, so the existing fields stay as they were.
                                    if (exception is CloudNotModifiedException)
                                        tcs.TrySetResult();
                                    else if (exception is CloudFileNotFoundException)
                                        tcs.TrySetException(new CloudFileNotFoundException(_name, exception.InnerException));
                                    else
                                        tcs.TrySetException(task.Exception.InnerExceptions);
                                    break;
                                case TaskStatus.Canceled:
                                    tcs.TrySetCanceled();
                                    break;
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                });
        }

        protected virtual void OnLoad(File file)
        {
            _file = file;
            _name = file.title;
            _modifiedDate = Convert.ToDateTime(file.modifiedDate);
            _createdDate = Convert.ToDateTime(file.createdDate);

            // The new parent is built from its id only, with a null name, so it is unloaded until
            // it is loaded itself.
            if (_parentFolder == null && file.parents.Length > 0)
                _parentFolder = new GoogleDriveFolder(file.parents[0].id, null, null, _oauth);

            _loaded = true;
        }

        /// <summary>
        /// The result is a new entry built from the renamed metadata with the same parent. This
        /// object is marked unloaded, so its cached name is stale.
        /// </summary>
        public Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                GoogleDriveAPI.Rename(_id, name, _oauth).ContinueWithTCS(tcs, file =>
                {
                    _loaded = false;
					tcs.SetResult(CreateGoogleDriveEntry(file, _parentFolder, _oauth));
                });
            });
        }

        /// <summary>
        /// The cast requires the target to be a GoogleDriveFolder. The same object is returned with
        /// only its parent changed.
        /// </summary>
        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                GoogleDriveAPI.Move(_id, folder.Id, _oauth)
                    .ContinueWithTCS(tcs, file =>
                    {
                        _parentFolder = (GoogleDriveFolder)folder;
                        tcs.SetResult(this);
                    });
            });
        }

        public Task Delete()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var deleteTask = GoogleDriveAPI.Delete(_id, _oauth);
                deleteTask.ContinueWithTCS(
                    tcs,
                    () =>
                    {
                        _loaded = false;
                        tcs.SetResult();
                    });
            });
        }
        
        /// <summary>
        /// Virtual so subclasses can replace trashing. On success the entry is marked unloaded, the
        /// same as Delete.
        /// </summary>
        public virtual Task MoveToRecycleBin(IntPtr owner) 
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var deleteTask = GoogleDriveAPI.MoveToTrash(_id, _oauth);
                deleteTask.ContinueWithTCS(
                    tcs,
                    () =>
                    {
                        _loaded = false;
                        tcs.SetResult();
                    });
            });
        }

        public System.Threading.Tasks.Task<Uri> GetSharedLink()
        {
            // The API task is returned directly, without a TaskCompletionSource wrapper.
            return GoogleDriveAPI.ShareReadLink(_id, _oauth);
        }

    }
}
