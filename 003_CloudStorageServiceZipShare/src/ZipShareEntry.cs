/*
 * Base entry for items in a flat ZipShare store. The id "ZipShare" marks the root, and every other
 * entry reports a fresh root folder as its parent. Loading fetches the full shared-file list and
 * copies in the fields of the item whose id equals this entry's id, through the overridable
 * OnLoad. Delete calls the API directly. Rename and GetSharedLink are virtual and throw
 * NotSupportedException here, and Move and MoveToRecycleBin always throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZipShare
{
    internal class ZipShareEntry : ICloudEntry
    {
        /// <summary>
        /// _id and _service never change after construction. The mutable fields below keep their
        /// defaults until OnLoad fills them.
        /// </summary>
        protected readonly string _id;
        protected readonly ZipShareService _service;

        protected string _name;
        protected DateTime _createdTime;
        protected DateTime _modifiedTime;
        protected string _url;
        protected bool _loaded;

        /// <summary>
        /// ZipShare非根文件和文件夹都是用此构造函数
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="service"></param>
        public ZipShareEntry(string id, string name, ZipShareService service)
        {
            this._id = id;
            this._name = name;
            this._service = service;
            this._loaded = false;
        }


        public string Id
        {
            get { return _id; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// A new root folder object is built on every read, so two reads return different
        /// instances.
        /// </summary>
        public ICloudFolder Parent
        {
            get
            {
                if (_id == "ZipShare")
                {
                    return null;
                }
                else
                {
                    return new ZipShareFolder("ZipShare",_service);
                }
            }
        }


        public DateTime CreateDate
        {
            get
            {
                return _createdTime;
            }
        }

        public DateTime ModifiedDate
        {
            get
            {
                return _modifiedTime;
            }
        }

        /// <summary>
        /// These are the same fixed flags for every entry, the root included.
        /// </summary>
        public EntryCapability Capability
        {
            get { return EntryCapability.NameRename | EntryCapability.LocationMove | EntryCapability.DeletePermenant; }
        }


        /// <summary>
        /// The root has nothing to fetch, so it completes at once. Other entries fetch the whole
        /// list with empty cloud and src values. If no item id matches, the task still succeeds and
        /// Loaded stays false. If ids are duplicated, the last match wins.
        /// </summary>
        public Task Load()
        {
            if (_id=="ZipShare")
            {
                _loaded = true;
                return Task.Factory.CompletedTask();
            }
            return Task.Factory.StartNewTCS<VoidTaskResult>(tcs =>
            {
                ZipShareAPI.GetSharedFileList(_service, string.Empty, string.Empty).ContinueWith(task =>
                    {
                        switch (task.Status)
                        {
                            case TaskStatus.RanToCompletion:
                                // OnLoad runs inside the try. A date that Convert.ToDateTime
                                // cannot parse then faults the task instead of escaping the
                                // continuation.
                                try
                                {
                                    var fileList = task.Result;
                                    foreach (var item in fileList.items)
                                    {
                                        if (item.id==_id)
                                        {
                                            OnLoad(item);
                                        }
                                    }
                                    tcs.TrySetResult();
                                }
                                catch (Exception ex)
                                {
                                    tcs.TrySetException(ex);
                                }
                                break;
                            case TaskStatus.Faulted:
                                // All inner exceptions are forwarded, not just the first one.
                                tcs.TrySetException(task.Exception.InnerExceptions);
                                break;
                            case TaskStatus.Canceled:
                                tcs.TrySetCanceled();
                                break;
                        }
                    },CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);

            });
        }

        /// <summary>
        /// Throws at call time rather than returning a faulted task. ZipShareFile overrides it.
        /// </summary>
        public virtual Task<ICloudEntry> Rename(string name)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudEntry> Move(ICloudFolder folder)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletion is permanent, which matches the DeletePermenant flag in Capability.
        /// </summary>
        public Task Delete()
        {
            return ZipShareAPI.DeleteFile(_service, _id);
        }

        public Task MoveToRecycleBin(IntPtr owner)
        {
            throw new NotSupportedException();
        }

        public virtual Task<Uri> GetSharedLink()
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Subclasses call this base method first and then add their own fields, as ZipShareFile
        /// does for the size.
        /// </summary>
        protected virtual void OnLoad(FileInfo file)
        {
            this._url = file.url;
            this._createdTime = Convert.ToDateTime(file.createTime);
            this._modifiedTime = Convert.ToDateTime(file.modifiedTime);
            this._loaded = true;
        }
    }
}
