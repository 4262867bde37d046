/*
 * Represents one remote file and works on it through ObvoRiaAPI calls, completing each returned
 * task via a TaskCompletionSource. Load fills in name, size, dates and parent. WriteStream
 * replaces the content by uploading a renamed copy beside the file, deleting the current file and
 * renaming the copy back, so its result is a new ObvoRiaFile object.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ObvoRia
{
	class ObvoRiaFile : ObvoRiaEntry, ICloudFile, ICloudEntry, ICloudFileReadWrite
	{
		/// <summary>
		/// Stays 0 for objects built from an id and name until Load runs.
		/// </summary>
		long _fileSize;

		public ObvoRiaFile(FileInfo file, ObvoRiaFolder parentFolder, ObvoRiaService obvoRiaService)
			: base((File)file, parentFolder, obvoRiaService)
		{
			_fileSize = file.size;
		}

		public ObvoRiaFile(string fileId, string filename, ObvoRiaFolder parentFolder, ObvoRiaService obvoRiaService)
			: base(fileId, parentFolder, obvoRiaService)
		{
			_name = filename;
		}

		public long FileSize
		{
			get { return _fileSize; }
		}

		public override Task Load()
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				ObvoRiaAPI.GetFileInfo(_id, _service).ContinueWithExceptionHandlerTCS(tcs, file =>
				{
					_fileSize = file.size;
					_name = file.name;
					_createdDate = Convert.ToDateTime(file.createdOn);
					_updatedDate = Convert.ToDateTime(file.lastUpdatedOn);
					if (file.parentid != null)
					{
						// Parent id "0" is the root, which the folder constructor marks loaded
						// under the name "ObvoRia"; other parents start unloaded and unnamed.
						if (file.parentid.Equals("0"))
						{
							_parentFolder = new ObvoRiaFolder("0", "ObvoRia", null, _service);
						}
						else
						{
							_parentFolder = new ObvoRiaFolder(file.parentid, null, null, _service);
						}
					}
					_loaded = true;
					tcs.SetResult();
				}, CloudFileNotFoundHandler);
			});
		}

		public override Task<Uri> GetSharedLink()
		{
			return Task<Uri>.Factory.StartNewTCS(tcs =>
				{
					ObvoRiaAPI.GetFileInfo(_id, _service).ContinueWithTCS(tcs, file =>
					{
						// The link comes from a fresh info request on each call and is not cached.
						string linkUrl = file.clickableDownloadUrl;
						tcs.SetResult(new Uri(linkUrl));
					});
				});
		}

		public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken)
		{
			return Task.Factory.StartNewTCS(tcs =>
				{
					ObvoRiaAPI.GetFileInfo(_id, _service).ContinueWithTCS(tcs, file =>
					{
						// The download URL is fetched per read, then the bytes reach readAction
						// through DownloadFile.
						string downloadUrl = file.downloadUrl;
						ObvoRiaAPI.DownloadFile(downloadUrl, readAction, _service, cancellationToken).CompleteWithTCS(tcs);
					});
				});
		}

		public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
				{
					// UpdateFile needs the current name and parent, so an unloaded file is loaded
					// first and the update runs in the continuation.
					if (!_loaded)
					{
						Load().ContinueWithTCS(tcs, () => { UpdateFile(tcs, _name, length, writeAction, cancellationToken);});
						return;
					}
					
					UpdateFile(tcs, _name, length, writeAction, cancellationToken);
				});
		}

		private void UpdateFile(TaskCompletionSource<ICloudFile> tcs, string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			// The copy is uploaded under a suffixed name so it can coexist with the original:
			// "report.txt" becomes "report_pre.txt", and "notes" becomes "notes_pre", since a null
			// extension concatenates as empty.
			string tempFileName = GetFileNameWithoutExtension(name) + "_pre" + GetExtension(name);
			ObvoRiaAPI.Upload(tempFileName, ParentId, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, fileInfo =>
			{
				// The old file is deleted only after the upload has produced fileInfo; the
				// delete's outcome decides what happens to the copy.
				Delete().ContinueWithTCSTask(tcs, task =>
				{
					var zipFile = new ObvoRiaFile(fileInfo, _parentFolder, _service);
					switch (task.Status)
					{
						case TaskStatus.RanToCompletion:
							zipFile._name = name;
							// After the delete succeeds, the copy takes back the original name;
							// the local name is set first so the object already reports it.
							zipFile.Rename(name).ContinueWithTCS(tcs, () =>
							{
								tcs.TrySetResult(zipFile);
							});
							break;
						case TaskStatus.Faulted:
							// If the delete failed, the uploaded copy is removed and the delete's
							// exceptions are reported.
							zipFile.Delete().ContinueWithTCS(tcs, () =>
							{
								tcs.TrySetException(task.Exception.InnerExceptions);
							});
							break;
						case TaskStatus.Canceled:
							tcs.TrySetCanceled();
							break;
						default:
							break;
					}
				});
			});
		}

		private string GetFileNameWithoutExtension(string name)
		{
			int separator = name.LastIndexOf('.');
			if (separator == -1)
			{
				return name;
			}
			return name.Substring(0, separator);
		}

		private string GetExtension(string name)
		{
			int separator = name.LastIndexOf('.');
			if (separator == -1)
			{
				// Gives null, not an empty string, when there is no dot; the split is at the last
				// dot, so "a.tar.gz" gives ".gz".
				return null;
			}
			return name.Substring(separator);
		}
	}
}
