/*
 * Represents a SugarSync file and wraps the file calls of SugarSyncAPI; each returns a task that a
 * TaskCompletionSource completes once the API call finishes and the local fields are updated. A
 * file can be built from a list item, from full details, or from just an id and a name, and Load
 * fetches details to fill in size and dates. Reading and writing pass a caller-supplied stream
 * callback to the API's download and update calls.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.SugarSync
{
	internal class SugarSyncFile : SugarSyncEntry, ICloudFile, ICloudFileReadWrite
	{
		private long _size = 0;

		public SugarSyncFile(string id, string filename, SugarSyncFolder parentFolder, SugarSyncService service)
			: base(id, parentFolder, service) {
			this._name = filename;
		}

		public SugarSyncFile(FileRough file, SugarSyncFolder parentFolder, SugarSyncService service)
			: base(file, parentFolder, service) {
			this._size = file.size;
			this._modifiedDate = (file.lastModified != null) ? System.Convert.ToDateTime(file.lastModified) : new System.DateTime();
		}

		/// <summary>
		/// Details carry a dsid whose slashes become colons to form the id, and OnLoad then fills
		/// in the remaining fields right away.
		/// </summary>
		public SugarSyncFile(FileDetails file, SugarSyncFolder parentFolder, SugarSyncService service)
			: base(file.dsid.Replace("/", ":"), parentFolder, service) {
			OnLoad(file);
		}

		public long FileSize {
			get { return _size; }
		}

		/// <summary>
		/// Not-found errors reach the caller through CloudFileNotFoundHandler, which puts this
		/// file's name on the exception.
		/// </summary>
		public override Task Load() {
			return Task.Factory.StartNewTCS(tcs =>
				SugarSyncAPI.GetFileDetails(_id, _service, CancellationToken.None).ContinueWithExceptionHandlerTCS(tcs, fileDetails => {
					OnLoad(fileDetails);
					tcs.TrySetResult();
				}, CloudFileNotFoundHandler));
		}

		/// <summary>
		/// Hides the base OnLoad so that size and modified date, which come from file details, are
		/// also applied; a missing timestamp leaves DateTime's default value.
		/// </summary>
		private void OnLoad(FileDetails fileDetails) {
			base.OnLoad(fileDetails);
			this._size = fileDetails.size;
			this._modifiedDate = (fileDetails.lastModified != null) ? System.Convert.ToDateTime(fileDetails.lastModified) : new System.DateTime();
		}

		public override Task<ICloudEntry> Rename(string name) {
			return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
				SugarSyncAPI.RenameFile(_id, name, _service).ContinueWithTCS(tcs, (file =>
				{
					this._name = name;
					// The new modified date comes from the file record the rename call returns.
					this._modifiedDate = System.Convert.ToDateTime(file.lastModified);
					tcs.TrySetResult(this);
				})));
		}

		/// <summary>
		/// The cast leaves the parent null when the target is not a SugarSyncFolder; the modified
		/// date is taken from the moved file that the API returns.
		/// </summary>
		public override Task<ICloudEntry> Move(ICloudFolder folder) {
			return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
				SugarSyncAPI.MoveFile(_id, folder.Id, _service).ContinueWithTCS(tcs, (movedFile =>
				{
					this._parentFolder = folder as SugarSyncFolder;
					this._modifiedDate = System.Convert.ToDateTime(movedFile.lastModified);
					tcs.TrySetResult(this);
				})));
		}

		/// <summary>
		/// Loaded is cleared only after the server deletion succeeds; the other fields keep their
		/// values.
		/// </summary>
		public override Task Delete() {
			return Task.Factory.StartNewTCS(tcs => {
				SugarSyncAPI.DeleteFile(_id, _service).ContinueWithTCS(tcs, () => {
					_loaded = false;
					tcs.TrySetResult();
				});
			});
		}

		public override Task<System.Uri> GetSharedLink() {
			return Task<System.Uri>.Factory.StartNewTCS(tcs =>
				SugarSyncAPI.ShareFile(_id, _service).ContinueWithTCS(tcs, shareLink =>
					tcs.TrySetResult(shareLink)));
		}

		public Task ReadStream(Func<long, Stream, Task> readAction, CancellationToken cancellationToken) {
			return SugarSyncAPI.Download(_id, readAction, _service, cancellationToken);
		}

		public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken) {
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
				SugarSyncAPI.UpdateFile(_id, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, () => {
					tcs.SetResult(this);
				})
			);
		}
	}
}
