/*
 * Represents a Drive folder that lists, searches and creates its children. It carries a
 * KnownFolderKey naming the logical view it belongs to: MyFiles, Recents, RecycleBin or none.
 * Listing first fetches an owner email for the parent id, then requests pages from
 * GoogleDriveAPI.List one after another, gathering entries until no next-page token remains. The
 * parent folder's key is sent with each page request and also decides whether a page's items are
 * kept. Children are wrapped with this folder as their parent, so their own listings read this
 * folder's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CloudStorageService;
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
    internal class GoogleDriveFolder : GoogleDriveEntry, ICloudFolder
    {
        /// <summary>
        /// Set by the constructors and overwritten by GoogleDriveEntry.Parent whenever a child asks
        /// for its parent.
        /// </summary>
        private KnownFolderKey _folderKey;
        public KnownFolderKey FolderKey
        {
            get
            {
                return _folderKey;
            }
            set
            {
                _folderKey = value;
            }
        }

        /// <summary>
        /// A root folder, one with no parent, offers only WriteFolder. Any other folder adds
        /// rename, delete, trash and share-link.
        /// </summary>
        public override EntryCapability Capability
        {
            get
            {
                // CreateFolder
                return _parentFolder != null ? base.Capability | EntryCapability.WriteFolder : EntryCapability.WriteFolder;
            }
        }

        public GoogleDriveFolder(File directory, GoogleDriveFolder parentFolder, OAuth2Service oauth, KnownFolderKey key = KnownFolderKey.NonKnownFolder)
            : base(directory, parentFolder, oauth)
        {
            _folderKey = key;
        }

        /// <summary>
        /// Built from an id, unloaded, with the key NonKnownFolder until something sets it.
        /// </summary>
        public GoogleDriveFolder(string folderId, string foldername, GoogleDriveFolder parentFolder, OAuth2Service oauth)
            : base(folderId, parentFolder, oauth)
        {
            _name = foldername;
            _folderKey = KnownFolderKey.NonKnownFolder;
        }
        
        /// <summary>
        /// Same as Find, passing null as the file name.
        /// </summary>
        public Task<ICloudEntry[]> List()
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                Find(null)
                    .ContinueWithTCS(tcs, entries => tcs.SetResult(entries));
            });
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
                {
                    // The MIME type comes from the new name. The created file is wrapped with this
                    // folder as its parent.
                    GoogleDriveAPI.Create(name, _id, CloudMimeTypeMapping.GetMimeType(name), _oauth, cancellationToken)
                        .ContinueWithTCS(tcs, file => tcs.SetResult(new GoogleDriveFile(file, this, _oauth)));
                });
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
                {
                    // This MIME type is the one CreateGoogleDriveEntry tests for, so the result is
                    // treated as a folder.
                    GoogleDriveAPI.Create(name, _id, "application/vnd.google-apps.folder", _oauth, cancellationToken)
                        .ContinueWithTCS(tcs, file => tcs.SetResult(new GoogleDriveFolder(file, this, _oauth)));
                });
        }

        public Task<ICloudEntry[]> Find(string fileName)
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                // Uses the parent's key, not this folder's own. A root folder sends
                // NonKnownFolder.
                GoogleDriveAPI.GetUserEmail(ParentId, _oauth)
                    .ContinueWithTCS(tcs, ownerEmail =>
                    {
                        string owner = ownerEmail;
                        string folderId = _id;

                        KnownFolderKey key = KnownFolderKey.NonKnownFolder;
                        if (_parentFolder != null)
                            key = _parentFolder._folderKey;

                        List<ICloudEntry> entries = new List<ICloudEntry>();
                        // Paging starts with a null token and an empty list that every page
                        // appends to.
                        ListItemPages(tcs, entries, null, folderId, fileName, owner, key);
                    });
            });
        }
        
        /// <summary>
        /// Each page's continuation either requests the next page with the returned token or
        /// completes tcs with everything gathered so far.
        /// </summary>
        private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, List<ICloudEntry> entries, string nextPageToken, string currentFolderId, string fileName, string owner, KnownFolderKey key)
        {
            GoogleDriveAPI.List(nextPageToken, currentFolderId, fileName, owner, _oauth, key)
                .ContinueWithTCSTask(tcs, task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            var fileList = task.Result;

                            RetrieveEntries(entries, fileList, currentFolderId);

                            if (fileList.nextPageToken != null)
                                ListItemPages(tcs, entries, fileList.nextPageToken, currentFolderId, fileName, owner, key);
                            else
                                tcs.TrySetResult(entries.ToArray());

                            break;
                        case TaskStatus.Faulted:
                            // A not-found or not-modified reply on any page completes with an
                            // empty array. Entries gathered from earlier pages are dropped.
                            if (task.Exception.InnerException is CloudFileNotFoundException ||
                                task.Exception.InnerException is CloudNotModifiedException)
                                tcs.TrySetResult(new ICloudEntry[0]);
                            else
                                tcs.TrySetException(task.Exception.InnerExceptions);
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                });
        }

        /// <summary>
        /// A root folder defaults to MyFiles here, while Find sends NonKnownFolder. Example: under
        /// a parent keyed Recents, each page's items are skipped but paging continues, so the
        /// result is empty.
        /// </summary>
        private void RetrieveEntries(List<ICloudEntry> entries, FileList fileList, string folderId)
        {
            // Filter the entries based on what "logical" folder we are browsing
            KnownFolderKey key = KnownFolderKey.MyFiles;
            if (_parentFolder != null)
                key = _parentFolder._folderKey;

            if (key != KnownFolderKey.NonKnownFolder &&
                key != KnownFolderKey.MyFiles &&
                key != KnownFolderKey.RecycleBin)
                return;

            foreach (var i in fileList.items)
            {
                entries.Add(CreateGoogleDriveEntry(i, this, _oauth));
            }
        }
    }
}
