/*
 * File entry that adds a byte size and stream access to the shared entry behaviour. Size is set
 * only through the OnLoad override. A file built from a listing item has its size at once, while
 * one built from a path keeps 0 until Load fetches its metadata. Rename returns a fresh entry
 * built from the item the API sends back, whereas upload returns this same object.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace CloudStorageService.SharePoint
{
    internal class SharePointFile : SharePointEntry, ICloudFile, ICloudFileReadWrite
    {
        private long _size;
        /// <summary>
        /// Path-built file: unloaded, with the caller's name, and no size or dates yet.
        /// </summary>
        public SharePointFile(string path,string filename, SharePointFolder parentFolder, SharePointService service):base(path, parentFolder, service)
        {
        _name = filename;
        }
        /// <summary>
        /// construct method
        /// </summary>
        public SharePointFile(FileItem file, string listId,SharePointFolder parentFolder, SharePointService service)
            : base(file,listId, parentFolder, service)
        {
        
        }
        /// <summary>
        /// get the value of file size
        /// </summary>
        public long FileSize
        {
            get
            {
                return _size;
            }
        }
    /// <summary>
    /// edit the capability of file
    /// </summary>
        public override EntryCapability Capability {
            get {
                // Adds stream reading to the read, rename, recycle and move rights every entry
                // has.
                return base.Capability | EntryCapability.ReadStream;
            }
        }
        protected override void OnLoad(FileItem file,string listId)
        {
            base.OnLoad(file,listId);
            _size = file.size;
        }
    /// <summary>
    /// rename the file item
    /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {
            if (!SharePointAPI.IsLegalFileName(name))
            {
                return TaskFactoryExtension.FaultedTask<ICloudEntry>(Task<ICloudEntry>.Factory, new CloudInvaildFileNameException());
            }
            return TaskFactoryExtension.StartNewTCS<ICloudEntry>(Task<ICloudEntry>.Factory, (tcs) =>
            {
                // "0" is passed where the folder rename passes "1"; this object keeps its old name
                // and path.
                SharePointAPI.RenameItem(Path, ListId, _owsId, "0", name, _service).ContinueWithTCS(tcs, fileItem =>
                {                           
                        tcs.TrySetResult(new SharePointFile(fileItem, ListId,_parentFolder, _service));
                });
            });
        }
    /// <summary>
    /// download the file item
    /// </summary>
        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {      
            return SharePointAPI.DownloadFile(Path, readAction, _service, cancellationToken);
        }
    /// <summary>
    /// upload the file item
    /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return TaskFactoryExtension.StartNewTCS<ICloudFile>(Task<ICloudFile>.Factory, tcs =>
            {
                // Writes over this file's own Path, then completes with the same object, whose
                // size and dates are not refreshed.
                SharePointAPI.UploadFile(Path, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    tcs.TrySetResult(this);
                });
            });
        }
    }
}
