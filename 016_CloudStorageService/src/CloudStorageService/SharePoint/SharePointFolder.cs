/*
 * Folder entry for the three levels that the shared id string encodes: the root, whose id is just
 * "SharePoint"; document libraries one step below it, with ids such as "SharePoint/Docs|<list
 * id>"; and ordinary folders deeper inside a library. Listing the root asks for every list and
 * keeps the matching ones as library folders, while listing any other folder pages through its
 * items and turns each into a file or folder entry. Creating a folder at the root makes a new
 * document library; files and folders elsewhere are created at the site-relative Path plus the new
 * name. Of the operations here, only Find throws argument errors directly; the others report them
 * through faulted tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.IO;


namespace CloudStorageService.SharePoint
{
internal class SharePointFolder : SharePointEntry, ICloudFolder, ICloudFolderFind, ICloudFolderCreateFileWrite
    {
 /// <summary>
 /// constract methods
 /// </summary>
        public SharePointFolder(string path, string foldername, SharePointFolder parentFolder, SharePointService service) : base(path, parentFolder, service)
        {            
            _name = foldername;
            // A path with no '/' is the root, e.g. "SharePoint": it is named after the path and
            // marked loaded, since there is nothing to fetch for it.
            if(path.LastIndexOf('/')==-1)
            {
                _name = path;
                _loaded=true;
            }
        }
        /// <summary>
        /// constract methods
        /// </summary>
        public SharePointFolder(FileItem file, string listId, SharePointFolder parentFolder, SharePointService service)
            : base(file,listId, parentFolder, service)
        {
        
        }
        /// <summary>
        /// Builds a library folder straight from list metadata, so it is loaded at once; the list
        /// id is appended to the given path to form the usual "&lt;path&gt;|&lt;list id&gt;" id.
        /// </summary>
        public SharePointFolder(string path, ListItem listItem, SharePointFolder parentFolder, SharePointService service)
            : base(path+"|"+listItem.id, parentFolder, service)
        {
            _name = listItem.title;
            // Inserting '-' at index 4 and then at 7 (the second index already counts the first
            // dash) turns a leading "yyyyMMdd" into "yyyy-MM-dd" before Convert.ToDateTime parses
            // it.
            _createdDate = Convert.ToDateTime(listItem.createdData.Insert(4, "-").Insert(7, "-"));
            _modifiedDate = Convert.ToDateTime(listItem.modifiedData.Insert(4, "-").Insert(7, "-"));
            _loaded = true;
        }
    /// <summary>
    /// edit the capability of folders
    /// </summary>
        public override EntryCapability Capability {
            get {
                // _parentFolder is null for the root, and also for a path-built folder given no
                // parent until Load fills it in; such folders can only be listed.
                if (_parentFolder != null)// is null if it's the root folder - it cannot create sub files or sub folders
                {
                    return base.Capability | EntryCapability.ReadFolder|EntryCapability.Write|EntryCapability.CreateFolder;
                }
                return EntryCapability.ReadFolder;
            }
        }
    /// <summary>
    /// get the list of items
    /// </summary>
        public Task<ICloudEntry[]> List()
        {
            return TaskFactoryExtension.StartNewTCS<ICloudEntry[]>(Task<ICloudEntry[]>.Factory, tcs =>
            {                
                // Only the exact root id takes this branch; libraries and deeper folders are
                // listed item by item.
                if (_path == DefaultRootName)// call the method ListRoot to get document library under the root
                {
                    ListRoot().ContinueWithTCS(tcs, (entries) =>
                    {
                        tcs.TrySetResult(entries);
                    }
                    );
                }
                else// get folders under the current folder
                {
                    ListFolders().ContinueWithTCS(tcs, (entries) =>
                    {
                        tcs.TrySetResult(entries);
                    });
                }
            });
        }
    /// <summary>
    /// create file
    /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // An empty file is an upload of length 0 with Utils.EmptyDownloadUploadAction as the
            // writer.
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }
    /// <summary>
    /// create folder
    /// </summary>
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return TaskFactoryExtension.StartNewTCS<ICloudFolder>(Task<ICloudFolder>.Factory, tcs =>
            {
                // ParentId is null for the root, so a new folder there becomes a document library;
                // this branch skips the IsLegalFileName check used below.
                if (ParentId == null)// call the method CreateDocumentLibrary to create folders in the root
                {
                    SharePointAPI.CreateDocumentLibrary(name, _service, cancellationToken).ContinueWithTCS(tcs, (newList) =>
                    {
                       var result = newList.newListBody.newListResponse.newListResult.newList;
                       // The new list's metadata is turned into a library folder whose parent is
                       // this root.
                       tcs.TrySetResult(CreateSharePointListEntry( result, _service) as SharePointFolder);
                    });
                }
                else// create folder in the specific folder
                {
                    if (!SharePointAPI.IsLegalFileName(name))                    
                    {
                        tcs.TrySetException(new CloudInvaildFileNameException());
                        return;
                    }
                    SharePointAPI.CreateFolder(Path, ListId, name, _service, cancellationToken).ContinueWithTCS(tcs, folder =>
                    {
                        // The returned item keeps this folder as its parent and the same list id.
                        tcs.TrySetResult(new SharePointFolder(folder, ListId, this, _service as SharePointService));
                    });
                }
            });

        }
    /// <summary>
    /// rename the entry
    /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {            
            // A library is a folder whose parent id is the root id, e.g. "SharePoint/Docs|L1".
            if (ParentId == DefaultRootName)// Sharepoint document library cannot be renamed
            {
            return TaskFactoryExtension.FaultedTask<ICloudEntry>(Task<ICloudEntry>.Factory, new CloudRenameNotSupportException());
            }
            if (!SharePointAPI.IsLegalFileName(name))
            {
            return TaskFactoryExtension.FaultedTask<ICloudEntry>(Task<ICloudEntry>.Factory, new CloudInvaildFileNameException());
            }
            return TaskFactoryExtension.StartNewTCS<ICloudEntry>(Task<ICloudEntry>.Factory, (tcs) =>
            {
                // "1" is passed where the file rename passes "0"; the renamed folder comes back as
                // a new entry sharing this one's parent.
                SharePointAPI.RenameItem(Path, ListId, _owsId, "1", name,_service).ContinueWithTCS(tcs, folder =>
                {
                    tcs.TrySetResult(new SharePointFolder(folder, ListId,_parentFolder ,_service));
                });
            });    
        }
    /// <summary>
    /// find files and folders
    /// </summary>
        public Task<ICloudEntry[]> Find(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            // Rejecting '/' limits the lookup to a direct child of this folder.
            if (name.Length == 0 || name.IndexOf('/') >= 0)
            {
                throw new ArgumentException("Invalid file name", "name");
            }
            return TaskFactoryExtension.StartNewTCS(Task<ICloudEntry[]>.Factory, tcs =>
            {
                SharePointAPI.GetMetadata(Path+"/" + name, ListId, _service).ContinueWithTCS(tcs, (items) =>
                {
                    var result = items.itemBody.listItemsResponse.listItemsResult.listItems.data.fileItems;
                    // When the metadata holds no items the result is an empty array, not a fault.
                    if (result == null)
                    {
                        tcs.TrySetResult(new ICloudEntry[0]);
                        return;
                    }
                    // Only the first item is used. The entry is built with no parent, so its
                    // OnLoad creates a fresh parent folder from its own ParentId, and the item's
                    // itemType suffix decides file or folder.
                    tcs.TrySetResult(new ICloudEntry[] { CreateSharePointEntry(result[0], ListId, _service) });
                });
            });
        }
    /// <summary>
    /// create file stream
    /// </summary>
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            // Files cannot be created in the root, only inside a library or its folders.
            if (ParentId == null)
            {
                return TaskFactoryExtension.FaultedTask<ICloudFile>(Task<ICloudFile>.Factory, new CloudCreateFileNotSupportException());
            }
            if (!SharePointAPI.IsLegalFileName(name))
            {
                return TaskFactoryExtension.FaultedTask<ICloudFile>(Task<ICloudFile>.Factory, new CloudInvaildFileNameException());
            }
            return TaskFactoryExtension.StartNewTCS<ICloudFile>(Task<ICloudFile>.Factory, tcs =>
            {
                // Example: with _path "SharePoint/Docs/Sub|L1", Path is "Docs/Sub", the upload
                // goes to "Docs/Sub/a.txt" and the new file's id is
                // "SharePoint/Docs/Sub/a.txt|L1".
                string path = Path + '/' + name;
                SharePointAPI.UploadFile(path, length, writeAction, _service, cancellationToken).ContinueWithTCSTask(tcs, task =>
                {
                    // The continuation sees the upload task in whatever state it ended, so
                    // success, failure and cancellation are each passed to tcs here.
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            // The new file starts unloaded, with size 0 and default dates, until
                            // Load is called.
                            tcs.TrySetResult(new SharePointFile("SharePoint/" + path+"|"+ListId, name, this, _service));
                            break;
                        case TaskStatus.Faulted:
                            // A not-found error from the upload is reported as a blocked file
                            // type; every other failure is passed on with all its inner
                            // exceptions.
                            if (task.Exception.InnerException is CloudFileNotFoundException)
                            {                                
                                tcs.TrySetException(new CloudFileTypeBlockedException());                                                  
                            }
                            else
                            {
                            tcs.TrySetException(task.Exception.InnerExceptions);
                            }
                            break;
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                    }
                });
            });
        } 
    /// <summary>
    /// get list under root
    /// </summary>
        private Task<ICloudEntry[]> ListRoot()
        {
            return TaskFactoryExtension.StartNewTCS<ICloudEntry[]>(Task<ICloudEntry[]>.Factory, tcs =>
            {
                SharePointAPI.ListRoot(_service).ContinueWithTCS(tcs, (allLists) =>
                {
                    var lists = allLists.listsBody.listsResponse.listsResult.lists.listItems;
                    // A response with no lists yields an empty array.
                    int listSize = lists == null ? 0 : lists.Length;                   
                    List<ICloudEntry> enties = new List<ICloudEntry>();
                    for (int i = 0; i < listSize; i++)
                    {
                        // A list is kept only when all three fields match these values; each kept
                        // one becomes a library folder under this root.
                        if (lists[i].BaseType == "1" && lists[i].serverTemplate == "101" && lists[i].defaultViewUrl != "")
                        {
                            enties.Add(CreateSharePointListEntry(lists[i], _service));
                        }
                    }
                    tcs.TrySetResult(enties.ToArray());
                });
            });
        }
     /// <summary>
    /// get list under folder
    /// </summary>
        private Task<ICloudEntry[]> ListFolders()
        {
            return TaskFactoryExtension.StartNewTCS(Task<ICloudEntry[]>.Factory, tcs =>
                {
                    List<ICloudEntry> entries = new List<ICloudEntry>();
                    // Paging starts from an empty position, and the same list collects the items
                    // of every page.
                    ListItemsPage(tcs, string.Empty, entries);
                });
        }
        /// <summary>
        /// get list according to the page
        /// </summary>
        private void ListItemsPage(TaskCompletionSource<ICloudEntry[]> tcs, string nextPagePosition, List<ICloudEntry> entries)
        {
            SharePointAPI.ListFolder(Path, ListId, nextPagePosition, _service).ContinueWithTCS(tcs, (items) =>
            {
                var data = items.itemBody.listItemsResponse.listItemsResult.listItems.data;
                var result = data.fileItems;
                int resultSize = result == null ? 0 : result.Length;
                for (int i = 0; i < resultSize; i++)
                {
                    entries.Add( CreateSharePointEntry(result[i], ListId, _service));
                }
                // A non-null next position means another page: the method calls itself from the
                // continuation with that position, and tcs completes only after a page reports
                // null.
                nextPagePosition = data.nextPagePosition;
                if (nextPagePosition != null)//hava more items ,need to visit again
                {
                    ListItemsPage(tcs, nextPagePosition, entries);
                }
                else
                {
                    tcs.TrySetResult(entries.ToArray());                
                }
            });
        }

        private SharePointEntry CreateSharePointListEntry(ListItem listItem, SharePointService service)
            {           
            // Example: if webFullUrl is W and defaultViewUrl is W + "/Docs/Forms/AllItems.aspx",
            // the remainder is "Docs/Forms/AllItems.aspx" and path becomes "SharePoint/Docs". The
            // remainder must contain '/', since IndexOf returning -1 makes Substring throw.
            string path=listItem.defaultViewUrl.Substring(listItem.webFullUrl.Length).TrimStart('/');
            path = DefaultRootName + "/" + path.Substring(0, path.IndexOf('/'));      
            SharePointFolder sharepointListEntry = new SharePointFolder(path, listItem, this, service);  
            return sharepointListEntry;
        }
    }
}
