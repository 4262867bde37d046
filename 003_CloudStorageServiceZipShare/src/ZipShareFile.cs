/*
 * File entry that downloads, uploads, renames and links a stored item. When the entry is built
 * from a server FileInfo, its id becomes "id|url". GetSharedLink reads the link back from that
 * second part, and otherwise loads the entry to get the URL.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace CloudStorageService.ZipShare
{
    internal class ZipShareFile : ZipShareEntry, ICloudFile, ICloudFileReadWrite
    {
        /// <summary>
        /// Stays zero until OnLoad runs.
        /// </summary>
        private long _size;

        public ZipShareFile(string id,string name, ZipShareService service) : base(id, name, service)
        {
        }

        
        public ZipShareFile(FileInfo info,ZipShareService service):base(info.id+"|"+info.url,info.name,service)
        {
            OnLoad(info);
        }

        protected override void OnLoad(FileInfo file)
        {
            base.OnLoad(file);
            this._size = file.fileSize;
        }

        public long FileSize { get { return _size; } }

        /// <summary>
        /// Returns a new file built from the server's reply rather than updating this object, so
        /// this instance keeps its old name.
        /// </summary>
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                ZipShareAPI.RenameFile(_service, _id, name).ContinueWithTCS(tcs, fileInfo =>
                {
                    tcs.TrySetResult(new ZipShareFile(fileInfo, _service));
                });
            });
        }

        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return ZipShareAPI.DownLoadFile(_service, _id, readAction, cancellationToken);
        }

        /// <summary>
        /// Uploads under this entry's name, with its id as the folder id and no cloud name. The
        /// result is a new file object.
        /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                ZipShareAPI.UploadFile(_name, _id, length, string.Empty, writeAction, _service, cancellationToken)
                .ContinueWithTCS(tcs, fileInfo =>
                {
                    tcs.TrySetResult(new ZipShareFile(fileInfo, _service));
                });
            });
        }

        /// <summary>
        /// With a packed id, the split yields two parts and the second one is the link. Any other
        /// count, such as a plain id or a URL that contains '|', falls back to _url and loads the
        /// entry first if needed.
        /// </summary>
        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
                {
                    var strs = _id.Split('|');
                    if (strs.Length==2)
                        tcs.TrySetResult(new Uri(strs[1]));
                    else
                    {
                        if (!Loaded)
                        {
                            Load().ContinueWithTCS(tcs, () => tcs.TrySetResult(new Uri(this._url)));
                        }
                        else
                        {
                            tcs.TrySetResult(new Uri(this._url));
                        }
                    }
                });
        }
    }
}
