/*
 * Represents a MediaFire folder that lists its contents, creates subfolders and files, and
 * renames, moves and deletes itself through MediaFireAPI calls keyed by the last segment of its
 * colon-separated id. Listing pages through the server in numbered chunks, folders first and then
 * files. Both passes append to one shared list, which is handed from each continuation to the next
 * until a short or empty chunk ends it. Every entry it creates or lists gets this folder as
 * parent, so its id is prefixed with this folder's full id. New files take one of three upload
 * routes chosen by stream length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace CloudStorageService.MediaFire
{
    internal class MediaFireFolder : MediaFireEntry, ICloudFolder, ICloudFolderCreateFileUpload, ICloudFolderCreateFileUploadExternal
    {
        // constructors
        public MediaFireFolder(string folderId, MediaFireFolder parentFolder, MediaFireService service)
            : base(folderId, parentFolder, service)
        {
            // The raw folderId argument is compared before any parent prefix, so a "myfiles"
            // folder is named and marked loaded with no server call.
            if (folderId.Equals("myfiles"))
            {
                _name = "myfiles";
                _loaded = true;
            }
        }
        public MediaFireFolder(FolderInfo folderInfo, MediaFireFolder parentFolder, MediaFireService service)
            : base(folderInfo.folderKey, parentFolder, service)
        {
            OnLoad(folderInfo);
        }

        // properties
        public override EntryCapability Capability
        {
            get
            {
                // A folder with no parent object gets only CreatableFileUpload, without the move
                // and rename flags; this covers "myfiles" and any folder whose parent has not been
                // built by OnLoad.
                if (null != _parentFolder)
                {
                    return EntryCapability.CreatableFileUpload | base.Capability;
                }
                else
                {
                    return EntryCapability.CreatableFileUpload;
                }
            }
        }

        // methods
        public override Task Load()
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.GetFolderInfo(ExtractId(_id), _service).ContinueWithTCS(tcs, folderInfo =>
                {
                    OnLoad(folderInfo);
                    tcs.SetResult();
                });
            });
        }
        protected void OnLoad(FolderInfo folderInfo)
        {
            _name = folderInfo.folderName;
            _createDate = Convert.ToDateTime(folderInfo.createdDateTimeString);
            _modifiedDate = _createDate;
            if (null == _parentFolder)
            {
                // As with files, the fallback parent comes from FullParentId and stays unloaded
                // unless that path is "myfiles".
                _parentFolder = new MediaFireFolder(FullParentId, null, _service);
            }
            _loaded = true;

        }
        public Task<ICloudEntry[]> List()
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                // Folders are listed first and the file pass appends to the same list, so the
                // array holds all subfolders before all files.
                ListFolders().ContinueWithTCS(tcs, entries =>
                {
                    ListFiles(entries).ContinueWithTCS(tcs, listedEntries =>
                    {
                        tcs.SetResult(listedEntries.ToArray());
                    });
                });
            });
        }
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
                {
                    // The server creates the folder under this folder's key; the result becomes a
                    // loaded child whose id is prefixed by this folder's id.
                    MediaFireAPI.CreateFolder(name, ExtractId(_id), _service, cancellationToken).ContinueWithTCS(tcs, createdFolderInfo =>
                    {
                        tcs.SetResult(new MediaFireFolder(createdFolderInfo, this, _service));
                    });
                });
        }
        public override Task<ICloudEntry> Rename(string name)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
                {
                    MediaFireAPI.RenameFolder(ExtractId(_id), name, _service).ContinueWithTCS(tcs, () =>
                    {
                        _name = name;
                        tcs.SetResult(this);
                    });
                });
        }
        public override Task Delete()
        {
            return Task.Factory.StartNewTCS(tcs =>
                {
                    MediaFireAPI.DeleteFolder(ExtractId(_id), _service).ContinueWithTCS(tcs, () =>
                    {
                        _loaded = false;
                        tcs.SetResult();
                    });
                });
        }
        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                var selfFolderId = ExtractId(this._id);
                MediaFireAPI.MoveFolder(selfFolderId, ExtractId(folder.Id), _service).ContinueWithTCS(tcs, () =>
                {
                    // The `as` cast yields null for any other folder type, while the id is rebuilt
                    // under folder.Id either way.
                    _parentFolder = folder as MediaFireFolder;
                    this._id = folder.Id + ':' + selfFolderId;
                    tcs.TrySetResult(this);
                });
            });

        }
        public override Task<Uri> GetSharedLink()
        {
            // Folder links are refused with a faulted task rather than a thrown exception, so
            // callers see the error when the task completes.
            return Task<Uri>.Factory.FaultedTask(new CloudShareFolderNotSupportException());
        }
        public Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
                {
                    Task<FileInfo> uploadtask;
                    // Empty streams send one zero byte and streams up to 4 MiB go in one request.
                    // Larger streams use the resumable upload with a null key, because this is a
                    // new file.
                    if (0 == stream.Length)
                    {
                        uploadtask = MediaFireAPI.UploadFile(name, ExtractId(_id), 1, OneBytePadUploadAction, _service, cancellationToken);
                    }
                    else if (4 * 1024 * 1024 /* 4M file */ >= stream.Length)
                    {
                        uploadtask = MediaFireAPI.UploadFile(name, ExtractId(_id), stream.Length, Utils.UploadAction(stream, cancellationToken, progress), _service, cancellationToken);
                    }
                    else
                    {
                        uploadtask = MediaFireResumbleUpload.UploadFileResumble(name, ExtractId(_id), stream, cancellationToken, progress, _service, null);
                    }
                    uploadtask.ContinueWithTCS(tcs, fileInfo =>
                    {
                        tcs.SetResult(new MediaFireFile(fileInfo, this, _service));
                    });
                });
        }
        public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.UploadFile(name, ExtractId(_id), length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, fileInfo =>
                {
                    tcs.SetResult(new MediaFireFile(fileInfo, this, _service));
                });
            });
        }
        public Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                MediaFireAPI.UploadFileExternal(name, ExtractId(_id), stream, cancellationToken, progress, _service).ContinueWithTCS(tcs,
                    fileInfo =>
                    {
                        tcs.TrySetResult(new MediaFireFile(fileInfo, this, _service));
                    }
                );
            });
        }
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // Creates a file whose content is a single zero byte, since the write is given length
            // 1 and the padding writer.
            return CreateFileWriteStream(name, 1, OneBytePadUploadAction, cancellationToken);
        }

        private Task<List<ICloudEntry>> ListFolders()
        {
            return Task<List<ICloudEntry>>.Factory.StartNewTCS(tcs =>
            {
                // Chunk numbering starts at 1, and the list starts empty.
                ChunkedListFoldersTCS(tcs, new List<ICloudEntry>(), 1);
            });
        }
        private void ChunkedListFoldersTCS(TaskCompletionSource<List<ICloudEntry>> tcs, List<ICloudEntry> entries, long chunk)
        {
            MediaFireAPI.ListFolders(ExtractId(_id), _service, chunk).ContinueWithTCS(tcs, folderContent =>
            {
                GenerateFoldersEntries(entries, folderContent.folders);
                // A null array, or one shorter than chunkSize, marks the last chunk. For example,
                // with chunkSize 100 and 250 folders, chunks 1 and 2 return 100 each and chunk 3
                // returns 50, which ends the pass. A full chunk always triggers one more request.
                if (null == folderContent.folders || folderContent.chunkSize > folderContent.folders.Length)
                {
                    tcs.SetResult(entries);
                    return;
                }
                else
                {
                    // Each next chunk is requested from the previous request's continuation, with
                    // the same list and completion source.
                    ChunkedListFoldersTCS(tcs, entries, chunk + 1);
                }
            });
        }
        private void GenerateFoldersEntries(List<ICloudEntry> entries, FolderInfo[] folders)
        {
            // A null array from the server adds nothing.
            int folderlen = folders == null ? 0 : folders.Length;
            for (var i = 0; i < folderlen; ++i)
            {
                entries.Add(new MediaFireFolder(folders[i], this, _service));
            }
        }

        private Task<List<ICloudEntry>> ListFiles(List<ICloudEntry> entries)
        {
            return Task<List<ICloudEntry>>.Factory.StartNewTCS(tcs =>
            {
                ChunkedListFilesTCS(tcs, entries, 1);
            });
        }
        private void ChunkedListFilesTCS(TaskCompletionSource<List<ICloudEntry>> tcs, List<ICloudEntry> entries, long chunk)
        {
            MediaFireAPI.ListFiles(ExtractId(_id), _service, chunk).ContinueWithTCS(tcs, fileContent =>
            {
                GenerateFileEntries(entries, fileContent.files);
                // Files use the same stopping rule as folders, appending to the list that already
                // holds the folders.
                if (null == fileContent.files || fileContent.chunkSize > fileContent.files.Length)
                {
                    tcs.SetResult(entries);
                    return;
                }
                else
                {
                    ChunkedListFilesTCS(tcs, entries, chunk + 1);
                }
            });
        }
        private void GenerateFileEntries(List<ICloudEntry> entries, FileInfo[] files)
        {
            int filelen = files == null ? 0 : files.Length;
            for (var i = 0; i < filelen; ++i)
            {
                entries.Add(new MediaFireFile(files[i], this, _service));
            }
        }
    }
}
