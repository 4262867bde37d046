using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    internal class BoxFolder : BoxEntry, ICloudFolder
    {
        /// <summary>
        /// The account's root folder; it can't be renamed, deleted or shared.
        /// </summary>
        const string RootId = "0";

        public BoxFolder(string folderId, string foldername, BoxFolder parentFolder, BoxService service)
            : base(folderId, foldername, parentFolder, service)
        {
        }

        public BoxFolder(File directory, BoxFolder parentFolder, BoxService service)
            : base(directory.id, directory.name, parentFolder, service)
        {
            OnLoad(directory);
        }

        protected override string Item
        {
            get
            {
                return "/folders/" + _id;
            }
        }

        public override EntryCapability Capability
        {
            get
            {
                // CreateFolder
                return _id != RootId ? base.Capability | EntryCapability.CreateFolder : EntryCapability.CreateFolder;
            }
        }

        public Task<ICloudEntry[]> List()
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs => ListItemPages(tcs, new List<ICloudEntry>()));
        }

        /// <summary>
        /// Pages are fetched one after another from the count listed so far, until the folder's
        /// total is reached or a page comes back empty.
        /// </summary>
        private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, List<ICloudEntry> entries)
        {
            BoxAPI.List(_id, entries.Count, _service).ContinueWithTCS(tcs, page =>
            {
                // Every entry gets this folder as its parent.
                foreach (var file in page.files ?? new File[0])
                    entries.Add(CreateBoxEntry(file, this, _service));

                if (page.files != null && page.files.Length > 0 && entries.Count < page.totalCount)
                    ListItemPages(tcs, entries);
                else
                    tcs.SetResult(entries.ToArray());
            });
        }

        /// <summary>
        /// Creates an empty file; its content is written with WriteStream.
        /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                BoxAPI.Upload(_id, null, name, 0, Utils.EmptyDownloadUploadAction, _service, cancellationToken)
                    .ContinueWithTCS(tcs, file => tcs.SetResult(new BoxFile(file, this, _service)));
            });
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
            {
                BoxAPI.CreateFolder(name, _id, _service, cancellationToken)
                    .ContinueWithTCS(tcs, file => tcs.SetResult(new BoxFolder(file, this, _service)));
            });
        }
    }
}
