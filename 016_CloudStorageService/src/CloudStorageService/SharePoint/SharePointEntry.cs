using System;
using System.Threading.Tasks;

namespace CloudStorageService.SharePoint
{
    internal class SharePointEntry : ICloudEntry, ICloudEntryFullPath
    {
        protected const string DefaultRootName="SharePoint";
        protected readonly SharePointService _service;
        protected string _owsId;
        protected string _name;
        protected string _path; // the path format is "SharePoint/" + "folders/…" + document library id
        protected bool _loaded;
        protected DateTime _createdDate;
        protected DateTime _modifiedDate;
        protected SharePointFolder _parentFolder;
        
        ///<summary>
        ///CreateSharePointEntry
        ///--param file
        ///--return SharePointEntry
        ///</summary>
        public SharePointEntry CreateSharePointEntry(FileItem file,string listId,SharePointService service)
        {
            // A type value ending in "#1" marks a folder; anything else, including a missing ';',
            // is treated as a file. The new entry gets no parent folder.
            if(file.itemType.Substring(file.itemType.IndexOf(';')+1)=="#1")//judge whether it is a folder
            {
            return new SharePointFolder(file, listId ,null, service);
            }
            else
            {
            return new SharePointFile(file, listId, null, service);//call the constructor of sharepoint file class
            }
        }

        public SharePointEntry(string path, SharePointFolder parentFolder, SharePointService service)
        {
            _path = path; 
            _service = service;
            _parentFolder = parentFolder;
            _loaded=false;
        }

        /// <summary>
        /// Fills every field from the listing item, so the entry counts as loaded at once.
        /// </summary>
        public SharePointEntry(FileItem file,string listId, SharePointFolder parentFolder, SharePointService service)
        {
            _service = service;
            _parentFolder = parentFolder;
            OnLoad(file,listId);
        }
        /// <summary>
        /// get the folder path
        /// </summary>
        public string[] FullPath
        {
            get
            {
                // An id has the form "SharePoint/<folders>|<list id>"; only the part before '|' is
                // a path. For example "SharePoint/Docs/A|L1" gives ["SharePoint","Docs","A"].
                string[] str = _path.Split('|');
                string pt=str[0].TrimEnd('/');
                string []file = pt.Split('/');
                return file;                              
            }
        }
        /// <summary>
        /// get the id of cloud entry
        /// </summary>        
        public string Id {// for root, id = /
            get
            {
                return _path;
            }
        }
        /// <summary>
        /// get the web URL path
        /// </summary>
        protected string Path
        {
            get
            {
            // Drops the leading "SharePoint/" segment, so "SharePoint/Docs/A|L1" gives "Docs/A".
            // The root id "SharePoint" has no '/' and comes back whole.
            string[] str = _path.Split('|');
            int index = str[0].IndexOf('/');
            if(index == -1)
            {
            return str[0];
            }
            else
            {
            return str[0].Substring(index + 1);
            }
            }
        }
        /// <summary>
        /// get the list id
        /// </summary>
        protected string ListId
        {
            get
            {
                // Throws when the id has no '|' part, as the root id "SharePoint" does.
                string[] str = _path.Split('|');
                return str[1]; 
            }
        } 
        /// <summary>
        /// determine whether it is loaded
        /// </summary>
        public bool Loaded
        {
            get
            {
                return _loaded;
            }
        }
        /// <summary>
        /// get the cloud id of parent
        /// </summary>
        public string ParentId
        {
            get
            {
                // Removes the last path segment and keeps the list id. "SharePoint/Docs/A|L1"
                // gives "SharePoint/Docs|L1", while a library such as "SharePoint/Docs|L1" gives
                // the plain root id "SharePoint".
                string[] str = _path.Split('|');               
                int index = str[0].LastIndexOf('/');
                // The root id contains no '/', so it has no parent.
                if (str[0].Length == 0 || index == -1)
                {
                    return null;
                }
                string pareId= str[0].Substring(0, index);
                if (pareId == DefaultRootName)
                {
                    return pareId;
                }
                else
                {
                    return pareId + "|" + str[1];
                }
            }
        }
        /// <summary>
        /// get the name of cloud entry
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
        }
        /// <summary>
        /// get the value of parent folder
        /// </summary>
        public ICloudFolder Parent
        {
            get
            {                
               return _parentFolder;               
            }           
        }
        /// <summary>
        /// get the time of the cloud entry creataion
        /// </summary>
        public DateTime CreateDate
        {
            get
            {
                return _createdDate;
            }
        }
        /// <summary>
        /// get the time of the cloud entry last modification
        /// </summary>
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
                return EntryCapability.Read | EntryCapability.WriteName | EntryCapability.WriteRecycle | EntryCapability.WriteMove;
            }
        }
        
        /// <summary>
        /// load the information of the cloud entry
        /// </summary>    
        public Task Load()
        {
            // The root has no metadata to fetch, so it finishes at once.
            if (ParentId == null)// for root
            {
                return TaskFactoryExtension.CompletedTask(Task.Factory);
            }
            return TaskFactoryExtension.StartNewTCS(Task.Factory, tcs =>
            {
                if (IsDocumentListFolder())// for document list
                {
                    LoadDocumentList(tcs);
                }
                else// for file or general folder
                {
                    LoadEntry(tcs);
                }
            });
        }
        
    /// <summary>
    /// get the parameter of sharepoint cloud entry
    /// </summary>

        protected virtual void OnLoad(FileItem file,string listId)
        {            
            _owsId = file.owsId;
            // Item fields hold a "<prefix>#<value>" pair, so the text up to the first '#' is
            // dropped. Without a '#', IndexOf gives -1 and the whole string is kept.
            _name = file.fileName.Substring(file.fileName.IndexOf('#')+1);
            // Removes the site URL prefix from the item URL to build an id of the same shape as
            // the others. This throws when the URL is shorter than the site URL.
            _path = DefaultRootName+"/"+file.filePath.Substring(file.filePath.IndexOf('#')+1).Substring(_service._webFullUrl.Length).TrimStart('/')+"|"+listId;
            _createdDate = Convert.ToDateTime(file.createdDate.Substring(file.createdDate.IndexOf('#')+1));
            _modifiedDate = Convert.ToDateTime(file.lastModifiedDate.Substring(file.lastModifiedDate.IndexOf('#')+1));
            // The parent is built from the id only, and is left unloaded.
            if (_parentFolder == null)
            {
                var pareId = ParentId;
            if(pareId!=null)
            {
            _parentFolder = new SharePointFolder(pareId, (string)null, null, _service);
            }
            }
            _loaded = true;
        }
    /// <summary>
    /// rename the sharepoint entry
    /// </summary>
        public virtual Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }
    /// <summary>
    /// move the entry to folder
    /// </summary>
        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            // A library's parent is the root, and libraries cannot be moved.
            if (ParentId == DefaultRootName)// Sharepoint document library cannot be moved
            {
                throw new CloudMoveNotSupportException();
            }                 
            return TaskFactoryExtension.StartNewTCS<ICloudEntry>(Task<ICloudEntry>.Factory, tcs =>
            {
                    // The destination is the target folder's site path, and the moved entry keeps an
                    // id of the same shape as the others: "SharePoint/<path>|<list id>".
                    var target = (SharePointEntry)folder;
                    string dstFilePath = target.Path + "/" + Name;
                    SharePointAPI.Move(Path, dstFilePath, ListId, _owsId,_service).ContinueWithTCS(tcs, () =>                    
                    {
                       _path = DefaultRootName+"/"+dstFilePath+"|"+target.ListId; 
                        tcs.TrySetResult(this);
                    });
            
            });
        }

    /// <summary>
    /// delete the entry
    /// </summary>
        public Task Delete()
        {
            // A document library is removed as a whole list; anything below it is removed as an
            // item.
            if (ParentId == DefaultRootName)// the entry is the document library, call the method DeleteList
            {
                return SharePointAPI.DeleteList(ListId,_service);
            }
            else// the file is not the library, call the method DeleteItem
            {
                return SharePointAPI.DeleteItem(Path,ListId,_owsId, _service);
            }        
        }
    /// <summary>
    /// move the entry to recycle bin
    /// </summary>
        public Task MoveToRecycleBin(IntPtr owner)
        {
            // Deleting is what the recycle bin action does here; owner is not used.
            return Delete();
        }
        
    /// <summary>
    /// get the share link of the entry
    /// </summary>
        public Task<Uri> GetSharedLink()
        {
            return SharePointAPI.GetShareLink(Path,_service); 
        }

        private bool IsDocumentListFolder()
        {
            string[] str = _path.Split('|');
            // A library id has exactly two path segments, "SharePoint/<lib>", followed by a list
            // id.
            if (str.Length == 2)
            {
                string[] parPath = str[0].Split('/');
                if (parPath.Length == 2)
                {
                    return true;
                }
            }
            return false;
        }
            
        private void LoadDocumentList(TaskCompletionSource<VoidTaskResult> tcs)
        {
            SharePointAPI.GetDocumentListMetadata(ListId, _service).ContinueWithTCS(tcs, (listInfo) =>
            {              
                var result = listInfo.listBody.listResponse.listResult.listItem;
                if (result == null)
                {
                tcs.TrySetException(new CloudFileNotFoundException(Name));
                return;
                }
                _name = result.title;
                // Stamps are read as compact dates, so dashes are added after the year and the
                // month: "20240105 ..." becomes "2024-01-05 ...". This needs at least 7
                // characters.
                _createdDate = Convert.ToDateTime(result.createdData.Insert(4, "-").Insert(7, "-"));
                _modifiedDate = Convert.ToDateTime(result.modifiedData.Insert(4, "-").Insert(7, "-"));
                _parentFolder = new SharePointFolder(DefaultRootName, (string)null, null, _service);
                _loaded = true;
                tcs.TrySetResult();                
            });
        }

        private void LoadEntry(TaskCompletionSource<VoidTaskResult> tcs)
        {
            SharePointAPI.GetMetadata(Path, ListId, _service).ContinueWithTCS(tcs, (item) =>
            {
                var result = item.itemBody.listItemsResponse.listItemsResult.listItems.data.fileItems;
                if (result == null)
                {
                    tcs.TrySetException(new CloudFileNotFoundException(Name));
                    return;
                }
                string listId = ListId;
                // Only the first match is used.
                OnLoad(result[0], listId);
                tcs.TrySetResult();
            });
        }
    }
}
