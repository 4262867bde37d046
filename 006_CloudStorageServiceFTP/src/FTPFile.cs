/*
 * Represents one file on an FTP server, identified by its path relative to the service's site, and
 * turns each operation into an FTPAPI call made with the owning FTPService. Rename, move, copy and
 * write wrap the FTPAPI task in a TaskCompletionSource through StartNewTCS and ContinueWithTCS.
 * Rename, move and copy finish with a new FTPFile for the resulting path rather than updating this
 * instance; write returns this instance. The size comes either from an FTPFileInfo at construction
 * or later through OnLoad. Reading and writing pass the content through caller-supplied stream
 * callbacks.
 */
using System;
using System.IO;
using System.Threading.Tasks;
    

namespace CloudStorageService.FTP
{
    class FTPFile : FTPEntry, ICloudFile, ICloudFileReadWrite
    {
        #region Fields
        /// <summary>
        /// Byte count of the file; it stays 0 for an object built from an id alone until OnLoad
        /// supplies it.
        /// </summary>
        long _size;
        #endregion

        #region Constructor

        public FTPFile(string id, FTPService service)
            : base(id, service)
        {
        }

        /// <summary>
        /// A listing record already carries name, date and size, so the entry is flagged as loaded
        /// right away.
        /// </summary>
        public FTPFile(FTPFileInfo fileInfo, FTPService service)
            : base(fileInfo, service)
        {
            _size = fileInfo.Size;

            _loaded = true;
        }

        #endregion

        #region ICloudFile

        /// <summary>
        /// Returns the cached value, so it reads 0 on an id-only or newly created file that has not
        /// been loaded.
        /// </summary>
        public long FileSize
        {
            get
            {
                return _size;
            }
        }
        #endregion

        #region FTPEntry abstract implementation

        /// <summary>
        /// Name and date go to the base entry; only the size is kept here.
        /// </summary>
        protected override void OnLoad(string name, DateTime modifiedDate, long size)
        {
            base.OnLoad(name, modifiedDate, size);
            _size = size;
        }

        /// <summary>
        /// Files report no Write flag, unlike a non-root folder.
        /// </summary>
        public override EntryCapability Capability
        {
            get
            {
                return EntryCapability.Delete |
                    EntryCapability.Rename |
                    EntryCapability.Move |
                    EntryCapability.Copy;
            }
        }

        public override Task Delete()
        {
            return FTPAPI.DeleteFile(_id, _service);
        }

        /// <summary>
        /// FTPAPI.Rename gets only the bare new name, and the new id is rebuilt from the parent's
        /// id. For example, parent "docs" and name "b.txt" give "docs/b.txt", while a root parent
        /// (empty id) or no parent gives just "b.txt". The returned object copies this file's date
        /// and size and is marked loaded; this instance keeps its old id.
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

                        tcs.TrySetResult(new FTPFile(path, _service)
                        {
                            _name = name,
                            _modified_date = _modified_date,
                            _size = _size,
                            _loaded = true
                        });
                    });
            });
        }

        /// <summary>
        /// The server target gets a leading slash, but the returned id does not. For example,
        /// folder "docs" and _name "a.txt" rename to "/docs/a.txt" and return a file with id
        /// "docs/a.txt". This instance is flagged unloaded, and the returned file holds no size
        /// until it is loaded.
        /// </summary>
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                string folderId = (folder as ICloudEntry).Id;
                string fileid = string.IsNullOrEmpty(folderId) ? _name : folderId + "/" + _name;
                FTPAPI.Rename(_id, "/" + fileid, _service)
                    .ContinueWithTCS(tcs, () =>
                    {
                        _loaded = false;

                        tcs.TrySetResult(new FTPFile(fileid, _service));
                    });
            });
        }

        /// <summary>
        /// Unlike Move, the target has no leading slash. For example, destFolderId "backup" and
        /// Name "a.txt" copy to "backup/a.txt", and a null or empty destination copies to "a.txt".
        /// The result is an unloaded file at the target path.
        /// </summary>
        public override Task<ICloudEntry> Copy(string destFolderId)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                string target = string.IsNullOrEmpty(destFolderId) ? Name : destFolderId + "/" + Name;
                FTPAPI.CopyFile(_id, target, _service)
                    .ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(new FTPFile(target, _service));
                    });
            });
        }
        #endregion

        #region ICloudFileReadWrite
        public Task ReadStream(Func<long, Stream, Task> readAction, System.Threading.CancellationToken cancellationToken)
        {
            return FTPAPI.Download(_id, readAction, _service, cancellationToken);
        }

        /// <summary>
        /// Uploads over the same id and completes with this same instance; _size is not changed by
        /// the upload.
        /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, System.Threading.CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.Upload(_id, length, writeAction, _service, cancellationToken)
                    .ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(this);
                    });
            });
        }
        #endregion
    }
}
