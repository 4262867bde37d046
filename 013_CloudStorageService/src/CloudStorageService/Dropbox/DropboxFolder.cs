/*
 * Represents a Dropbox folder. It caches its children from the last metadata response and creates
 * files, subfolders and lookups under its own path. List runs Load and returns the cached array,
 * so a not-modified response hands back the previous listing. Each new child path is built as the
 * folder path plus '/' plus the name, so the root ("") produces "/name".
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth;

namespace CloudStorageService.Dropbox
{
    using Task = System.Threading.Tasks.Task;

    internal class DropboxFolder : DropboxEntry, ICloudFolder,
        ICloudFolderCreateFileWrite, ICloudFolderFind, ICloudFolderCreateFileUploadExternal
    {
        /// <summary>
        /// Stays null until a metadata response carries contents. Each child gets this folder as
        /// its parent.
        /// </summary>
        private DropboxEntry[] _children;

        public DropboxFolder(string folderPath, DropboxFolder parentFolder, OAuthService oauth)
            : base(folderPath, parentFolder, oauth)
        {
        }

        public DropboxFolder(File file, DropboxFolder parentFolder, OAuthService oauth)
            : base(file, parentFolder, oauth)
        {
        }

        public override EntryCapability Capability
        {
            get
            {
                // Only folders without a parent, such as the root, lose delete, move and rename,
                // leaving just CreateFolder.
                return _parentFolder != null
                    ? base.Capability | EntryCapability.CreateFolder
                    : EntryCapability.CreateFolder;
            }
        }

        public Task<ICloudEntry[]> List()
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                // Resolves with _children after Load. If no listing has arrived yet, the result is
                // null.
                Load().ContinueWithTCS(tcs, () => tcs.SetResult(_children));
            });
        }

        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
            // The children and the hash are replaced together, so the hash sent on the next Load
            // always matches the cached listing.
            if (file.contents != null)
            {
                var childern = new DropboxEntry[file.contents.Length];
                for (var i = 0; i < childern.Length; ++i)
                {
                    childern[i] = CreateDropBoxEntry(file.contents[i], this, _oauth);
                }
                _children = childern;
                _hash = file.hash;
            }
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // An empty file is created through the upload path with length 0 and an action that
            // writes nothing.
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            // Same name rule as Rename: the name must not be empty and must not end in a space. A
            // bad name gives a faulted task, not a throw.
            if (name.Length == 0 || name[name.Length - 1] == ' ')
            {
                return Task<ICloudFolder>.Factory.FaultedTask(new CloudInvaildFileNameException());
            }
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.CreateFolder(_path + '/' + name, _oauth, cancellationToken)
                    .ContinueWithTCS(tcs, file => tcs.SetResult(new DropboxFolder(file, this, _oauth)));
            });
        }

        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.Upload(_path + '/' + name, length, writeAction, _oauth, cancellationToken)
                    .ContinueWithTCS(tcs, file => tcs.SetResult(new DropboxFile(file, this, _oauth)));
            });
        }

        public Task<ICloudEntry[]> Find(string name)
        {
            // Argument errors throw synchronously, before any task exists. A name containing '/'
            // is rejected, so only direct children are searched.
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (name.Length == 0 || name.IndexOf('/') >= 0)
            {
                throw new ArgumentException("Invalid file name", "name");
            }
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                // No hash is passed, so the server is never asked for a conditional response about
                // this path.
                DropboxAPI.Metadata(_path + '/' + name, null, _oauth).ContinueWith(task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            var file = task.Result;
                            if (file.isDeleted)
                            {
                                // Deleted, not-found and not-modified outcomes all yield an empty
                                // array. Otherwise the array holds exactly one entry.
                                tcs.TrySetResult(new ICloudEntry[0]);
                                return;
                            }
                            tcs.TrySetResult(new DropboxEntry[] { CreateDropBoxEntry(file, this, _oauth) });
                            return;
                        case TaskStatus.Faulted:
                            var exception = task.Exception.InnerException;
                            if (exception is CloudFileNotFoundException || exception is CloudNotModifiedException)
                            {
                                tcs.TrySetResult(new ICloudEntry[0]);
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

        public Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                DropboxAPI.UploadExternal(_path + '/' + name, stream, cancellationToken, progress, _oauth)
                    .ContinueWithTCS(tcs, file => tcs.SetResult(new DropboxFile(file, this, _oauth)));
            });
        }
    }
}
