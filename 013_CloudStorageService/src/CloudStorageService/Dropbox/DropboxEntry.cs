/*
 * Wraps one Dropbox path as a cloud entry and carries the rename, move, delete, share and
 * metadata-refresh logic shared by DropboxFile and DropboxFolder. The root is the empty path, and
 * every other path starts with '/'. CreateDropBoxEntry picks the subclass from server metadata.
 * Load calls DropboxAPI.Metadata and feeds the result into the virtual OnLoad, which subclasses
 * extend. Each asynchronous operation is bridged into a TaskCompletionSource, so API faults,
 * cancellation and not-found cases reach the caller as task states.
 */
using System;
using System.Threading.Tasks;
using CloudStorageService.OAuth;

namespace CloudStorageService.Dropbox
{
    using Task = System.Threading.Tasks.Task;

    internal class DropboxEntry : ICloudEntry, ICloudEntryFullPath
    {
        /// <summary>
        /// Every instance built by DropboxService shares the same OAuthService, and it is passed on
        /// to each child or result entry.
        /// </summary>
        protected readonly OAuthService _oauth;
        /// <summary>
        /// Path relative to the Dropbox root: empty for the root, otherwise like "/Docs/a.txt".
        /// Name, FullPath, Id and all API calls derive from it.
        /// </summary>
        protected string _path;
        protected bool _loaded;
        /// <summary>
        /// Listing hash sent with Metadata requests. Only DropboxFolder.OnLoad assigns it, together
        /// with the cached children.
        /// </summary>
        protected string _hash;

        private DateTime _modifiedTime;
        /// <summary>
        /// Null for the root, and for entries built from a bare path until OnLoad derives a parent
        /// from the path.
        /// </summary>
        protected DropboxFolder _parentFolder;

        public static DropboxEntry CreateDropBoxEntry(File file, DropboxFolder parentFolder, OAuthService oauth)
        {
            // The server's isDir flag alone chooses between folder and file.
            if (file.isDir)
            {
                return new DropboxFolder(file, parentFolder, oauth);
            }
            return new DropboxFile(file, parentFolder, oauth);
        }

        protected DropboxEntry(string path, DropboxFolder parentFolder, OAuthService oauth)
        {
            _oauth = oauth;
            _path = path;
            _parentFolder = parentFolder;
            _loaded = false;
        }

        /// <summary>
        /// Metadata is applied at once, so entries built from a server response start out loaded.
        /// </summary>
        protected DropboxEntry(File file, DropboxFolder parentFolder, OAuthService oauth)
        {
            _oauth = oauth;
            _path = file.path;
            _parentFolder = parentFolder;
            OnLoad(file);
        }

        public string[] FullPath
        {
            get
            {
                // "/Docs/a.txt" becomes "Dropbox/Docs/a.txt" and splits to ["Dropbox", "Docs",
                // "a.txt"]. The root yields ["Dropbox"].
                var dropboxPath = "Dropbox" + _path;
                return dropboxPath.Split('/');
            }
        }

        public string Id
        {
            // Lowercased, so two entries whose paths differ only by case share an Id. This matches
            // the case-insensitive comparisons in Rename and Move.
            get { return _path.ToLowerInvariant(); }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public string Name
        {
            // "/Docs/a.txt" yields "a.txt". The root, with its empty path, is shown as "Dropbox".
            get { return _path.Length == 0 ? "Dropbox" : _path.Substring(_path.LastIndexOf('/') + 1); }
        }

        public ICloudFolder Parent
        {
            get { return _parentFolder; }
        }

        public DateTime CreateDate
        {
            get { return default(DateTime); }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedTime; }
        }

        public virtual EntryCapability Capability
        {
            get { return EntryCapability.Delete | EntryCapability.Move | EntryCapability.Rename | EntryCapability.RenameRecursively | EntryCapability.MoveToRecycleBin; }
        }

        public Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.Metadata(_path, _hash, _oauth).ContinueWith(task =>
                {
                    // The continuation runs synchronously on the default scheduler, and every
                    // outcome of the metadata task is mapped onto tcs.
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            var file = task.Result;
                            if (file != null)
                            {
                                if (file.isDeleted)
                                {
                                    tcs.SetException(new CloudFileNotFoundException(_path));
                                    return;
                                }
                                OnLoad(file);
                                tcs.SetResult();
                                return;
                            }
                            // A null result completes without calling OnLoad, so Loaded and all
                            // cached values stay as they were.
                            tcs.SetResult();
                            return;
                        case TaskStatus.Faulted:
                            var inner = task.Exception.InnerException;
                            // Not-modified counts as success, and OnLoad is skipped. A folder's
                            // earlier _children therefore stay valid for List.
                            if (inner is CloudNotModifiedException)
                            {
                                tcs.TrySetResult();
                                return;
                            }
                            if (inner is CloudFileNotFoundException)
                            {
                                // Re-raised with this entry's path, keeping the API's underlying
                                // cause as the inner exception.
                                tcs.TrySetException(new CloudFileNotFoundException(_path, inner.InnerException));
                                return;
                            }
                            tcs.TrySetException(task.Exception.InnerExceptions);
                            return;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            return;
                    }
                }, System.Threading.CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            });
        }

        protected virtual void OnLoad(File file)
        {
            _modifiedTime = Convert.ToDateTime(file.modified);
            var path = file.path;
            // A server path of "/" is not stored, so the root keeps its empty path.
            if (path.Length != 0 && path != "/")
            {
                _path = path;
            }
            // Derives a parent for entries built without one: "/Docs/a.txt" gets an unloaded
            // folder "/Docs", and "/a.txt" gets "", the root.
            if (_parentFolder == null && _path.Length != 0)
            {
                _parentFolder = new DropboxFolder(_path.Substring(0, _path.LastIndexOf('/')), null, _oauth);
            }
            _loaded = true;
        }

        public Task<ICloudEntry> Rename(string name)
        {
            // The root check throws synchronously, while an invalid name comes back as a faulted
            // task.
            if (_path.Length == 0)
            {
                throw new NotSupportedException("Can not rename root folder");
            }
            if (name.Length == 0 || name[name.Length - 1] == ' ')
            {
                return Task<ICloudEntry>.Factory.FaultedTask(new CloudInvaildFileNameException());
            }
            // "/Docs/old.txt" renamed to "new.txt" gives "/Docs/new.txt".
            var newPath = _path.Substring(0, _path.LastIndexOf('/') + 1) + name;
            if (string.Equals(_path, newPath, StringComparison.OrdinalIgnoreCase))
            {
                // A name that differs only by case returns this same instance without calling the
                // API.
                return Task<ICloudEntry>.Factory.CompletedTask(this);
            }
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.Move(_path, newPath, _oauth).ContinueWithTCS(tcs, file =>
                {
                    // The result is a new entry built from the returned metadata. This instance
                    // keeps its old path.
                    tcs.SetResult(CreateDropBoxEntry(file, _parentFolder, _oauth));
                });
            });
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            if (_path.Length == 0)
            {
                throw new NotSupportedException("Can not move root folder");
            }
            // The cast throws InvalidCastException for a folder from another service.
            var parent = (DropboxFolder)folder;
            // The target path is the folder's path plus this entry's name: moving "/Docs/a.txt"
            // into "/Archive" gives "/Archive/a.txt", and into the root ("") gives "/a.txt".
            var newPath = parent._path + '/' + _path.Substring(_path.LastIndexOf('/') + 1);
            if (string.Equals(_path, newPath, StringComparison.OrdinalIgnoreCase))
            {
                return Task<ICloudEntry>.Factory.CompletedTask<ICloudEntry>(this);
            }
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.Move(_path, newPath, _oauth).ContinueWithTCS(tcs, file =>
                {
                    tcs.SetResult(CreateDropBoxEntry(file, folder as DropboxFolder, _oauth));
                });
            });
        }

        public Task Delete()
        {
            if (_path.Length == 0)
            {
                throw new NotSupportedException("Can not delete root folder");
            }
            return Task.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.Delete(_path, _oauth).ContinueWithTCS(tcs, () =>
                {
                    // Marks the entry unloaded only after the server confirms the delete.
                    _loaded = false;
                    tcs.SetResult();
                });
            });
        }

        public Task MoveToRecycleBin(IntPtr owner)
        {
            // There is no separate recycle-bin call: this deletes the entry, and owner is not
            // used.
            return Delete();
        }

        public Task<Uri> GetSharedLink()
        {
            return DropboxAPI.Shares(_path, _oauth);
        }

    }
}
