/*
 * Represents a remote folder: List and Load both read its listing through ListSubItems, while
 * CreateFolder and CreateFileWriteStream create items under this folder's id and wrap the results
 * as child entries. The id "0" is the root, which is marked loaded on construction and, having no
 * parent, may only create folders. Shared links are not offered for folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace CloudStorageService.ObvoRia
{
	class ObvoRiaFolder : ObvoRiaEntry, ICloudFolder, ICloudEntry, ICloudFolderCreateFileWrite
	{
		public ObvoRiaFolder(File folder, ObvoRiaFolder parentFolder, ObvoRiaService obvoRiaService)
			: base(folder, parentFolder, obvoRiaService)
		{
		}

		public ObvoRiaFolder(string folderId, string foldername, ObvoRiaFolder parentFolder, ObvoRiaService obvoRiaService)
			: base(folderId, parentFolder, obvoRiaService)
		{
			_name = foldername;
			// The root needs no Load round trip; OnLoad marks it loaded under the given name.
			if (folderId == "0")
			{
				this.OnLoad(foldername);
			}
		}

		public override EntryCapability Capability
		{
			get
			{
				// A folder without a parent gets only CreateFolder, dropping the base
				// capabilities; others add CreateFolder to the base set.
				if (_parentFolder != null)
				{
					return base.Capability | EntryCapability.CreateFolder;
				}
				return EntryCapability.CreateFolder;
			}
		}

		public Task<ICloudEntry[]> List()
		{
			return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
			{
				ObvoRiaAPI.ListSubItems(_id, _service).ContinueWithTCS(tcs, folderInfo =>
				{
					int fileCount = folderInfo.fileCount;
					int folderCount = folderInfo.folderCount;
					// Files fill the front of the array and folders follow: with 2 files and 3
					// folders, files go to 0–1 and folders to 2–4.
					ICloudEntry[] entries = new ICloudEntry[fileCount + folderCount];
					for (int i = 0; i < fileCount; i++)
					{
						entries[i] = CreateEntry(folderInfo.files[i], this, _service);
					}
					for (int i = 0; i < folderCount; i++)
					{
						entries[fileCount + i] = CreateEntry(folderInfo.folders[i], this, _service);
					}
					tcs.TrySetResult(entries);
				});
			});
		}

		/// <summary>
		/// create: 0 kb file.
		/// </summary>
		public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
		{
			// An empty file is an upload of length 0 through the same path as a streamed write.
			return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
		}

		public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
		{
			return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
			{
				ObvoRiaAPI.CreateFolder(name, _id, _service, cancellationToken).ContinueWithTCS(tcs, folder =>
				{
					tcs.TrySetResult(new ObvoRiaFolder(folder, this, _service));
				});
			});
		}

		public override Task Load()
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				ObvoRiaAPI.ListSubItems(_id, _service).ContinueWithExceptionHandlerTCS(tcs, folder =>
				{
					_name = folder.name;
					_createdDate = Convert.ToDateTime(folder.createdOn);
					_updatedDate = Convert.ToDateTime(folder.updatedOn);
					if (folder.parentid != null)
					{
						// The existing parent object is kept while its id still matches, and is
						// replaced with the root or a fresh unloaded folder only when missing or
						// different.
						if (_parentFolder == null || _parentFolder.Id != folder.parentid)
						{
							if (folder.parentid.Equals("0"))
							{
								_parentFolder = new ObvoRiaFolder("0", "ObvoRia", null, _service);
							}
							else
							{
								_parentFolder = new ObvoRiaFolder(folder.parentid, null, null, _service);
							}
						}
					}
					_loaded = true;
					tcs.SetResult();
				}, CloudFileNotFoundHandler);
			});
		}

		public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
			{
				ObvoRiaAPI.Upload(name, _id, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, fileInfo =>
					{
						tcs.TrySetResult(new ObvoRiaFile(fileInfo, this, _service));
					});
			});
		}

		public override Task<Uri> GetSharedLink()
		{
			// Always throws, so callers must handle this exception for folders.
			throw new CloudShareFolderNotSupportException();
		}
	}
}
