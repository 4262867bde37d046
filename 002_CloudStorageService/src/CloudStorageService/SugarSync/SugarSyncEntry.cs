/*
 * Base class for SugarSync files and folders: it holds the id, name, dates and parent they share,
 * and applies fetched details through OnLoad. Subclasses override Load and the mutating
 * operations; here those throw NotSupportedException, except MoveToRecycleBin, which forwards to
 * Delete and ignores the owner handle. When the parent id in fetched details differs from the one
 * held, OnLoad replaces the parent with a bare SugarSyncFolder.
 */
using System;
using System.Threading.Tasks;

namespace CloudStorageService.SugarSync
{
	internal class SugarSyncEntry : ICloudEntry
	{
		protected readonly string _id;
		protected readonly SugarSyncService _service;
		
		protected string _name;
		protected DateTime _modifiedDate;
		protected DateTime _createDate;
		protected SugarSyncFolder _parentFolder;

		/// <summary>
		/// Set by OnLoad and by the root-folder constructor; subclasses clear it after a successful
		/// delete.
		/// </summary>
		protected bool _loaded = false;

		protected SugarSyncEntry(string id, SugarSyncFolder parentFolder, SugarSyncService service) {
			this._id = id;
			this._service = service;
			this._parentFolder = parentFolder;
		}

		/// <summary>
		/// Builds from a list item: the id is extracted from the item's reference link, and only
		/// the display name is copied here.
		/// </summary>
		protected SugarSyncEntry(ItemRough item, SugarSyncFolder parentFolder, SugarSyncService service)
			: this(SugarSyncAPI.ExtractId(item.refLink), parentFolder, service) {
			this._name = item.displayName;
		}

		public virtual EntryCapability Capability {
			get { return EntryCapability.Move | EntryCapability.Rename | EntryCapability.Delete | EntryCapability.Share; }
		}

		public string Id {
			get { return _id; }
		}

		public bool Loaded {
			get { return _loaded; }
		}

		public string Name {
			get { return _name; }
		}

		public ICloudFolder Parent {
			get { return _parentFolder; }
		}

		public DateTime CreateDate
		{
			get { return _createDate; }
		}

		public DateTime ModifiedDate
		{
			get { return _modifiedDate; }
		}

		public virtual Task Load() {
			throw new NotSupportedException();
		}

		public void OnLoad(ItemDetails item) {
			this._name = item.displayName;
			_createDate = (item.timeCreated != null) ? Convert.ToDateTime(item.timeCreated) : new DateTime();

			// A missing parent URL maps to id "0", so a top-level item gets the root folder as its
			// parent; the parent is rebuilt only when its id differs from the one already held.
			string parentFolderId = (item.parentUrl == null) ? "0" : SugarSyncAPI.ExtractId(item.parentUrl);
			if (_parentFolder == null || _parentFolder._id != parentFolderId) {
				_parentFolder = new SugarSyncFolder(parentFolderId, null, null, _service);
			}

			_loaded = true;
		}

		public virtual Task<ICloudEntry> Rename(string name) {
			throw new NotSupportedException();
		}

		public virtual Task<ICloudEntry> Move(ICloudFolder folder) {
			throw new NotSupportedException();
		}

		public virtual Task Delete() {
			throw new NotSupportedException();
		}

		public virtual Task MoveToRecycleBin(IntPtr owner) {
			return Delete();
		}

		public virtual Task<Uri> GetSharedLink() {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Used as the failure handler for loads: a not-found error is raised again with this
		/// entry's name and the original inner exception, and any other failure completes the task
		/// with all inner exceptions.
		/// </summary>
		protected void CloudFileNotFoundHandler<T>(TaskCompletionSource<T> tcs, AggregateException exception) {
			var notFoundException = exception.InnerException as CloudFileNotFoundException;
			if (notFoundException != null) {
				tcs.TrySetException(new CloudFileNotFoundException(_name, notFoundException.InnerException));
			} else {
				tcs.TrySetException(exception.InnerExceptions);
			}
		}
	}
}
