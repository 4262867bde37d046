/*
 * Represents a ZipShare folder that lists shared files and creates new files by uploading them.
 * Listing calls GetSharedFileList and wraps each returned item in a ZipShareFile, but only for the
 * folder whose id is "ZipShare", which is the one ZipShareService.GetKnownFolder creates. File
 * creation streams data through ZipShareAPI.UploadFile and wraps the returned info as a
 * ZipShareFile. Creating subfolders and getting shared links both throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZipShare
{
    internal class ZipShareFolder : ZipShareEntry, ICloudFolderCreateFileWrite
    {
        private const string ZipShareFolderName = "MockedZipShareFolder";

        /// <summary>
        /// The single id is passed to the base for both of its first two parameters.
        /// </summary>
        public ZipShareFolder(string id, ZipShareService service) : base(id, id, service)
        {

        }

        public Task<ICloudFile> CreateFileWriteStream(string packageName, long length, Func<long, System.IO.Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS<ICloudFile>(tcs =>
            {
                // The continuation only turns the upload's returned info into a ZipShareFile bound
                // to the same service.
                ZipShareAPI.UploadFile(packageName, "0", length, "zipshare", writeAction, _service, cancellationToken).ContinueWithTCS(tcs, info =>
                {
                    tcs.TrySetResult(new ZipShareFile(info, _service));
                });
            });
        }

        public override Task<Uri> GetSharedLink()
        {
            // Throws synchronously instead of returning a faulted task, so callers see the
            // exception at the call itself.
            throw new NotSupportedException();
        }

        public Task<ICloudEntry[]> List()
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS<ICloudEntry[]>(tcs =>
            {
                // Only the "ZipShare" folder lists anything; a folder made by GetFolderById with
                // any other id completes with an empty array.
                if (this._id == "ZipShare")
                {
                    ZipShareAPI.GetSharedFileList(_service, string.Empty, string.Empty).ContinueWithTCS(tcs, fileList =>
                    {
                        FileInfo[] fileInfos = fileList.items;

                        List<ICloudEntry> entryLIst = new List<ICloudEntry>();
                        foreach (FileInfo info in fileInfos)
                        {
                            entryLIst.Add(new ZipShareFile(info, _service));
                        }

                        tcs.TrySetResult(entryLIst.ToArray());
                    });
                }
                else
                {
                    tcs.TrySetResult(new ICloudEntry[0]);
                }
            });
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // An empty file is an upload of length 0 whose write step is
            // Utils.EmptyDownloadUploadAction.
            return this.CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            // Throws at the call rather than returning a faulted task.
            throw new CloudCreateFolderNotSupportException();
        }
    }
}
