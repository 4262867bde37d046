/*
 * Represents a directory on an FTP server, where the empty id stands for the server root, which
 * gets the fixed name "FTP" and is never loaded from the server. Child paths are built by joining
 * this id and a name with "/", or by using the bare name at the root. Listing turns each server
 * record into a file or folder object through FTPEntry.CreateFTPEntry. Copy is recursive: it
 * creates the destination folder, lists the children, copies files on the server and folders by
 * calling Copy again, then joins the outcomes. File creation runs through CreateFileWriteStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.FTP
{
    class FTPFolder : FTPEntry, ICloudFolder, ICloudFolderCreateFileWrite
    {
        #region Constructor

        /// <summary>
        /// Only an exact empty string counts as the root; a null id does not take this branch.
        /// </summary>
        public FTPFolder(string id, FTPService service)
            : base(id, service)
        {
            if (id == string.Empty)
            {
                _name = "FTP";
                _loaded = true;
            }
        }

        public FTPFolder(FTPFileInfo fileInfo, FTPService service)
            : base(fileInfo, service)
        {
        }

        #endregion

        #region ICloudFolder Members

        /// <summary>
        /// Builds one entry per record, in server order, so an empty listing yields an empty array.
        /// </summary>
        public Task<ICloudEntry[]> List()
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.ListDetails(_id, _service)
                    .ContinueWithTCS(tcs, records =>
                    {
                        ICloudEntry[] results = new ICloudEntry[records.Length];
                        for (int i = 0; i < results.Length; ++i)
                        {
                            results[i] = FTPEntry.CreateFTPEntry(records[i], _service);
                        }

                        tcs.TrySetResult(results);
                    });
            });
        }

        #endregion

        #region CloudFile and CloudFolder implementations

        /// <summary>
        /// The root (empty id) can only be written into; it cannot be moved, renamed, deleted or
        /// copied.
        /// </summary>
        public override EntryCapability Capability
        {
            get
            {
                if (_id.Length > 0)
                    return EntryCapability.Move |
                        EntryCapability.Rename |
                        EntryCapability.Delete |
                        EntryCapability.Copy |
                        EntryCapability.Write;
                else
                    return EntryCapability.Write;
            }
        }

        /// <summary>
        /// An empty file is a zero-length upload whose write callback is a no-op from Utils.
        /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        /// <summary>
        /// For example, this id "docs" and name "img" give "docs/img", and at the root just "img".
        /// The new folder is loaded before the task completes, so a failed load faults the task
        /// even though the directory was already created.
        /// </summary>
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                var subId = _id.Length > 0 ? _id + "/" + name : name;
                FTPAPI.Createfolder(subId, _service)
                    .ContinueWithTCS(tcs, () =>
                    {
                        ICloudFolder subFolder = new FTPFolder(subId, _service);

                        subFolder.Load()
                            .ContinueWithTCS(tcs, () =>
                            {
                                tcs.TrySetResult(subFolder);
                            });
                    });
            });
        }

        public override Task Delete()
        {
            return FTPAPI.RemoveDirectory(_id, _service);
        }

        /// <summary>
        /// Works like file rename: only the bare name is sent, and the new id is rebuilt from the
        /// parent's id. The returned folder copies the name and date and is marked loaded.
        /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.Rename(_id, name, _service)
                    .ContinueWithTCS(tcs, () =>
                    {
                        var parent = Parent;

                        var path = name;
                        if (parent != null && parent.Id.Length > 0)
                            path = parent.Id + "/" + name;

                        tcs.TrySetResult(new FTPFolder(path, _service)
                        {
                            _name = name,
                            _modified_date = _modified_date,
                            _loaded = true
                        });
                    });
            });
        }

        /// <summary>
        /// Works like file move: the server target has a leading slash, and the returned id has
        /// none. For example, moving "a" into "b" renames to "/b/a" and returns a folder with id
        /// "b/a".
        /// </summary>
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                string newfolderid = (folder as ICloudEntry).Id.Length > 0 ? (folder as ICloudEntry).Id + "/" + _name : _name;
                FTPAPI.Rename(_id, "/" + newfolderid, _service)
                    .ContinueWithTCS(tcs, () =>
                    {
                        _loaded = false;

                        tcs.TrySetResult(new FTPFolder(newfolderid, _service));
                    });
            });
        }

        /// <summary>
        /// Copying "a", which holds file x and folder s, into "b" first creates "b/a". It then
        /// copies "a/x" to "b/a/x" on the server, and s.Copy("b/a") creates "b/a/s" and recurses.
        /// If no folder is resolved for destFolderId, it fails with CloudFileNotFoundException. No
        /// cancellation token is passed along.
        /// </summary>
        public override Task<ICloudEntry> Copy(string destFolderId)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                ICloudFolder dest_folder = _service.GetFolderById(destFolderId) as ICloudFolder;
                if (dest_folder != null)
                {
                    dest_folder.CreateFolder(Name, default(CancellationToken))
                        .ContinueWithTCS(tcs, dFolder =>
                        {
                            // Collects one task per child: a server-side file copy or a nested
                            // folder copy.
                            List<Task> copyTasks = new List<Task>();
                            List().ContinueWithTCS(tcs, childEntries =>
                                    {
                                        for (int i = 0; i < childEntries.Length; i++)
                                        {
                                            if (childEntries[i] is ICloudFile)
                                                copyTasks.Add(FTPAPI.CopyFile(childEntries[i].Id, dFolder.Id + "/" + childEntries[i].Name, _service));
                                            else
                                                copyTasks.Add((childEntries[i] as FTPFolder).Copy(dFolder.Id));
                                        }

                                        // ContinueWhenAll waits for every child, even after one
                                        // fails. A fault wins over cancellation, and it reports
                                        // the first faulted task's inner exceptions. With neither,
                                        // the result is a fresh, unloaded folder at the new id.
                                        if (copyTasks.Count > 0)
                                            Task.Factory.ContinueWhenAll(copyTasks.ToArray(), (Task[] tasks) =>
                                                    {
                                                        Task failed = Array.Find(tasks, t => t.IsFaulted);
                                                        if (failed != null)
                                                            tcs.TrySetException(failed.Exception.InnerExceptions);
                                                        else if (Array.Exists(tasks, t => t.IsCanceled))
                                                            tcs.TrySetCanceled();
                                                        else
                                                            tcs.TrySetResult(new FTPFolder(dFolder.Id, _service));
                                                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                                        else// if no subfolders - copy is finished
                                            tcs.TrySetResult(new FTPFolder(dFolder.Id, _service));
                                    });
                        });
                }
                else
                    tcs.TrySetException(new CloudFileNotFoundException(destFolderId));
            });
        }

        /// <summary>
        /// For example, this id "docs" and name "a.txt" upload to "docs/a.txt", and at the root
        /// just "a.txt". The result is a new unloaded FTPFile, so its FileSize reads 0 until
        /// loaded.
        /// </summary>
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                string fileID = _id.Length > 0 ? _id + "/" + name : name;
                FTPAPI.Upload(fileID, length, writeAction, _service, cancellationToken)
                    .ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(new FTPFile(fileID, _service));
                    });
            });
        }
        #endregion
    }
}
