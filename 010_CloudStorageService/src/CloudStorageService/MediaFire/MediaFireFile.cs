/*
 * Represents one MediaFire file and maps each cloud-file operation to a MediaFireAPI call made
 * with the file's own key, the last segment of its colon-separated id. Results flow through
 * TaskCompletionSource continuations: the API task completes, the local fields are updated, and
 * only then is the outer task given this entry. OnLoad is the single place that copies server file
 * info into the entry; it runs after Load, after an upload or stream write, and from the FileInfo
 * constructor. Uploads and stream writes first Load the entry when its name is unknown, because
 * the update call sends the name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Web;

namespace CloudStorageService.MediaFire
{
    internal class MediaFireFile : MediaFireEntry, ICloudFile, ICloudFileDownloadUpload, ICloudFileDownloadUploadExternal
    {
        private long _fileSize;

        public MediaFireFile(string id, MediaFireFolder parentFolder, MediaFireService service, string fileName = null)
            : base(id, parentFolder, service, fileName)
        {
        }
        public MediaFireFile(FileInfo detailedInfo, MediaFireFolder parentFolder, MediaFireService service)
            : base(detailedInfo.quickKey, parentFolder, service)
        {
            // The FileInfo already carries the name, size and date, so the entry starts loaded
            // without a server call.
            OnLoad(detailedInfo);
        }

        public long FileSize
        {
            get
            {
                return _fileSize;
            }
        }
        
        public override Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.GetFileInfo(ExtractId(_id), _service).ContinueWithTCS(tcs, fileInfo =>
                {
                    OnLoad(fileInfo);
                    tcs.SetResult();
                });
            });
        }
        protected void OnLoad(FileInfo detailedInfo)
        {
            _name = detailedInfo.fileName;
            _fileSize = detailedInfo.fileSize;
            // Only a creation date is read from the server, so the modified date mirrors it.
            _createDate = Convert.ToDateTime(detailedInfo.createdDateString);
            _modifiedDate = _createDate;
            if (null == _parentFolder)
            {
                // Without a parent, one is built from the id's path before the last colon, with no
                // parent of its own; it stays unloaded unless that path is "myfiles".
                _parentFolder = new MediaFireFolder(FullParentId, null, _service);
            }
            _loaded = true;
        }
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.RenameFile(ExtractId(_id), name, _service).ContinueWithTCS(tcs, () =>
                {
                    _name = name;
                    tcs.TrySetResult(this);
                });
            });

        }
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                var selfFileId = ExtractId(this._id);
                MediaFireAPI.MoveFile(selfFileId, ExtractId(folder.Id), _service).ContinueWithTCS(tcs, () =>
                {
                    // The `as` cast yields null for any folder of another type; the id is rebuilt
                    // under folder.Id either way.
                    _parentFolder = folder as MediaFireFolder;
                    this._id = folder.Id + ':' + selfFileId;
                    tcs.TrySetResult(this);
                });
            });
        }
        public override Task Delete()
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.DeleteFile(ExtractId(_id), _service).ContinueWithTCS(tcs, () =>
                {
                    // The object stays usable after a successful delete but is marked unloaded.
                    _loaded = false;
                    tcs.TrySetResult(this);
                });
            });
        }

        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.ShareFile(ExtractId(this._id), _service).ContinueWithTCS(tcs, shareLink =>
                    {
                        tcs.TrySetResult(new Uri(shareLink));
                    });
            });
        }

        public Task Download(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return MediaFireAPI.DownloadFile(ExtractId(_id), Utils.DownloadAction(stream, cancellationToken, progress), _service, cancellationToken);
        }
        public Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // The update call needs the current name, so an entry built from an id alone is
                // loaded first.
                if (null == _name)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        UploadTCS(tcs, stream, cancellationToken, progress);
                    });
                }
                else
                {
                    UploadTCS(tcs, stream, cancellationToken, progress);
                }
            });
        }
        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return MediaFireAPI.DownloadFile(ExtractId(_id), readAction, _service, cancellationToken);
        }
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                if (null == _name)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        WriteStreamTCS(tcs, length, writeAction, cancellationToken);
                    });
                }
                else
                {
                    WriteStreamTCS(tcs, length, writeAction, cancellationToken);
                }
            });
        }
        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // Name and parent key are passed along with the stream; unlike Upload, the name is
                // not loaded first, so it may be null here.
                MediaFireAPI.UpdateFileExternal(ExtractId(_id), this._name, ParentId, stream, cancellationToken, progress, _service).ContinueWithTCS(tcs, () =>
                {
                    tcs.SetResult(this);
                });
            });
        }
        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return MediaFireAPI.DownloadExternalFile(ExtractId(_id), stream, cancellationToken, progress, _service);
        }

        private void WriteStreamTCS(TaskCompletionSource<ICloudFile> tcs, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            // Replaces the content under this file's key and parent key, then refreshes the fields
            // from the returned info.
            MediaFireAPI.UpdateFile(ExtractId(_id), _name, ParentId, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, fileInfo =>
            {
                OnLoad(fileInfo);
                tcs.SetResult(this);
            });

        }
        private void UploadTCS(TaskCompletionSource<ICloudFile> tcs, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            Task<FileInfo> uploadtask;
            // Reading Length needs a stream that reports its size. Empty content is sent as one
            // zero byte, because length 1 is passed with OneBytePadUploadAction.
            if (0 == stream.Length)
            {
                uploadtask = MediaFireAPI.UpdateFile(ExtractId(_id), _name, ParentId, 1, OneBytePadUploadAction, _service, cancellationToken);
            }
            else if (4*1024*1024 /* 4M file */ >= stream.Length)
            {
                uploadtask = MediaFireAPI.UpdateFile(ExtractId(_id), _name, ParentId, stream.Length, Utils.UploadAction(stream, cancellationToken, progress), _service, cancellationToken);
            }
            else
            {
                uploadtask = MediaFireResumbleUpload.UploadFileResumble(_name, ParentId, stream, cancellationToken, progress, _service, ExtractId(_id));
            }
            uploadtask.ContinueWithTCS(tcs, fileInfo =>
            {
                OnLoad(fileInfo);
                tcs.SetResult(this);
            });
        }
    }
}
