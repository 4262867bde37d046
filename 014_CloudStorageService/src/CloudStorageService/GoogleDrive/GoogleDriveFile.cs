/*
 * Represents a Drive file that can be downloaded and overwritten, either through caller-supplied
 * stream callbacks or through an external stream with progress reports. Reads first resolve a URL:
 * the direct download link if one is known, otherwise, for Google Docs, the export link chosen by
 * GoogleDriveDocExportLinksConfig. If no URL can be resolved, Load runs and resolution is
 * repeated. Writes take the upload MIME type from the file name through CloudMimeTypeMapping.
 * After a successful upload they pass the returned metadata to OnLoad, so size, link and export
 * data follow the new content.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using CloudStorageService;
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
    internal class GoogleDriveFile : GoogleDriveEntry, ICloudFile, ICloudFileReadWrite, ICloudFileDownloadUploadExternal
    {
		protected File Fileinfo
		{
			get
			{
				return _file;
			}
		}

		protected long _fileSize;
        protected Uri _downloadURL;
        protected string _mimeType;
        /// <summary>
        /// Rebuilt from the metadata's exportLinks each time metadata arrives. It stays null for a
        /// file built from an id until Load runs.
        /// </summary>
        protected GoogleDriveDocExportLinksConfig _googleDocExportLinksConfig;
        
        /// <summary>
        /// Size, link, MIME type and export config stay unset. The name is stored exactly as given,
        /// with no extension added.
        /// </summary>
        public GoogleDriveFile(string fileId, string filename, GoogleDriveFolder parentFolder, OAuth2Service oauth)
            : base(fileId, parentFolder, oauth)
        {
            _name = filename;
        }

        /// <summary>
        /// The export config must be built before AdjustExtForGoogleDocs, which reads it to decide
        /// whether to append an extension to the title.
        /// </summary>
        public GoogleDriveFile(File file, GoogleDriveFolder parentFolder, OAuth2Service oauth)
            : base(file, parentFolder, oauth)
        {
            _fileSize = file.fileSize;
            _downloadURL = file.downloadUrl;
            _mimeType = file.mimeType;
            _googleDocExportLinksConfig = new GoogleDriveDocExportLinksConfig(file.exportLinks);
            AdjustExtForGoogleDocs();
        }

        public long FileSize
        {
            get
            {
                return _fileSize;
            }
        }

        /// <summary>
        /// base.OnLoad resets _name to the bare title, and the extension step is not repeated here.
        /// After a load, a Google Doc's Name has no appended extension.
        /// </summary>
        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
            // Size, direct link, MIME type and export links are refreshed here.
            _fileSize = file.fileSize;
            _downloadURL = file.downloadUrl;
            _mimeType = file.mimeType;
            _googleDocExportLinksConfig = new GoogleDriveDocExportLinksConfig(file.exportLinks);
        }
        
        /// <summary>
        /// Feeds the downloaded content to readAction. After Load, the URL is resolved again
        /// because OnLoad has refreshed _downloadURL, _file and the export config.
        /// </summary>
        public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Download URL is required, so call Load if not loaded
                string downloadUrl = GetDownloadUrl();

                if (downloadUrl == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        downloadUrl = GetDownloadUrl();
                        GoogleDriveAPI.Download(downloadUrl, readAction, _oauth, cancellationToken).CompleteWithTCS(tcs);
                    });
                }
                else
                    GoogleDriveAPI.Download(downloadUrl, readAction, _oauth, cancellationToken).CompleteWithTCS(tcs);
            });
        }

        /// <summary>
        /// Precedence is _downloadURL, then _file.downloadUrl, then the export link for a Google
        /// Doc MIME type. It returns null when none apply, and ReadStream and DownloadExternal take
        /// null as the signal to Load.
        /// </summary>
        private string GetDownloadUrl()
        {
            string downloadUrl = null;
            if (_downloadURL != null)
                downloadUrl = _downloadURL.ToString();
            else if (_file != null && _file.downloadUrl != null)
                downloadUrl = _file.downloadUrl.ToString();
            else if (_googleDocExportLinksConfig != null && _googleDocExportLinksConfig.ValidateMimeType(_mimeType))
            {
                // This is a google doc
                downloadUrl = _googleDocExportLinksConfig.GetDownloadUrlForGoogleDoc(_mimeType);
            }
            return downloadUrl;
        }

        private void AdjustExtForGoogleDocs()
        {
            if (_googleDocExportLinksConfig.ValidateMimeType(_mimeType))
            {
                //This file is a Google doc. Appends exportLink type as its extension.
                String fileExtension = null;
                fileExtension = _googleDocExportLinksConfig.GetDocumentType(_mimeType);
                // Example: a document titled "Notes" becomes "Notes.doc". MicrosoftWord is first
                // in the document type's export list and maps to "doc".
                _name = _name+"."+fileExtension;
            }
        }
        
        /// <summary>
        /// _name is null only when the file was built from an id with a null name. Load then fills
        /// it from the title before uploading.
        /// </summary>
        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // We need the name to write the mime type, so call Load if not loaded
                if (_name == null)
                    Load().ContinueWithTCS(tcs, () => WriteStreamTCS(tcs, length, writeAction, cancellationToken));
                else
                    WriteStreamTCS(tcs, length, writeAction, cancellationToken);
            });
        }
            
        /// <summary>
        /// Same URL resolution and Load fallback as ReadStream. The content is written into the
        /// caller's stream and the progress callback is passed on.
        /// </summary>
        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // Download URL is required, so call Load if not loaded
                string downloadUrl = GetDownloadUrl();

                if (downloadUrl == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        downloadUrl = GetDownloadUrl();
                        GoogleDriveAPI.DownloadExternal(downloadUrl, stream, cancellationToken, progress, _oauth).CompleteWithTCS(tcs);
                    });
                }
                else
                    GoogleDriveAPI.DownloadExternal(downloadUrl, stream, cancellationToken, progress, _oauth).CompleteWithTCS(tcs);
            });
        }
        
        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // We need the name to write the mime type, so call Load if not loaded
                if (_name == null)
                    Load().ContinueWithTCS(tcs, () => WriteStreamTCSExternal(tcs, stream, cancellationToken, progress));
                else
                    WriteStreamTCSExternal(tcs, stream, cancellationToken, progress);
            });
        }

        /// <summary>
        /// Uploads new content to this file's id. The result is this same object, refreshed by
        /// OnLoad from the returned metadata.
        /// </summary>
        private void WriteStreamTCS(TaskCompletionSource<ICloudFile> tcs, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            GoogleDriveAPI.Upload(Id, CloudMimeTypeMapping.GetMimeType(_name), length, writeAction, _oauth, cancellationToken).ContinueWithTCS(tcs, file =>
            {
                OnLoad(file);
                tcs.SetResult(this);
            });
        }

        /// <summary>
        /// Same as WriteStreamTCS, but the content is read from a caller stream and progress is
        /// reported through the callback.
        /// </summary>
        private void WriteStreamTCSExternal(TaskCompletionSource<ICloudFile> tcs, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            GoogleDriveAPI.UploadExternal(Id, CloudMimeTypeMapping.GetMimeType(_name), stream, cancellationToken, progress, _oauth)
                .ContinueWithTCS(tcs, file =>
                {
                    OnLoad(file);
                    tcs.SetResult(this);
                });
        }

    }
}
