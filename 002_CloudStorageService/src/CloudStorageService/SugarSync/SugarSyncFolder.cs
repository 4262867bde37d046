/*
 * Represents a SugarSync folder and runs listing, creation, rename, move and delete through
 * SugarSyncAPI, completing each task through a TaskCompletionSource. _folderType drives what it
 * does: the folder with id "0" is a synthetic Root that lists the service's sync-folders
 * collection, while other folders list their own items. Listings arrive in pages that are gathered
 * into one shared list until hasMore is no longer "true". Top-level folders are classified by
 * matching their id against the service's top-collection URLs, and that type decides which
 * operations are allowed.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CloudStorageService.SugarSync
{
	internal class SugarSyncFolder : SugarSyncEntry, ICloudFolder
	{
		/// <summary>
		/// Assigned for the "0" root, and through GetRootFolderType when a folder is built or
		/// loaded without a parent; in all other cases it keeps the enum's default.
		/// </summary>
		SugarSyncFolderType _folderType;

		public SugarSyncFolder(string id, string foldername, SugarSyncFolder parentFolder, SugarSyncService service)
			: base(id, parentFolder, service) {
			this._name = foldername;

			// Id "0" is the synthetic root: it gets a fixed name and counts as loaded, so Load
			// returns at once without a request.
			if (id == "0") {
				this._name = "SugarSync";
				this._folderType = SugarSyncFolderType.Root;
				this._loaded = true;
			}
		}

		public SugarSyncFolder(FolderRough folder, SugarSyncFolder parentFolder, SugarSyncService service)
			: base(folder, parentFolder, service) {
			// A folder built without a parent is top-level, so its type is looked up from the
			// top-collection URLs.
			if (parentFolder == null) {
				_folderType = GetRootFolderType(_id);
			}
		}

		public SugarSyncFolder(FolderDetails folder, SugarSyncFolder parentFolder, SugarSyncService service)
			: base(folder.dsid.Replace("/", ":"), parentFolder, service) {
			OnLoad(folder);
		}

		public override EntryCapability Capability {
			get {
				// A folder with no parent, such as the root, offers no operations.
				return _parentFolder != null ? EntryCapability.Move | base.Capability : EntryCapability.None;
			}
		}

		public override Task Load() {
			if (_folderType == SugarSyncFolderType.Root) {
				return Task.Factory.CompletedTask();
			}

			return Task.Factory.StartNewTCS(tcs =>
				SugarSyncAPI.GetFolerDetails(_id, _service, CancellationToken.None).ContinueWithExceptionHandlerTCS(tcs, folderDetails => {
					OnLoad(folderDetails);
					tcs.TrySetResult();
				}, CloudFileNotFoundHandler));
		}

		private void OnLoad(FolderDetails folderDetails) {
			base.OnLoad(folderDetails);

			// A folder's modified date is taken from the creation time that the base OnLoad has
			// just set.
			this._modifiedDate = _createDate;

			if (folderDetails.parentUrl == null) {
				_folderType = GetRootFolderType(_id);
			}
		}

		public Task<ICloudEntry[]> List() {
			return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs => {
				if (_folderType == SugarSyncFolderType.Root) {
					ListRootFolders().ContinueWithTCS(tcs, entries => tcs.TrySetResult(entries));
				} else {
					ListItems().ContinueWithTCS(tcs, entries => tcs.TrySetResult(entries));
				}
			});
		}

		private Task<ICloudEntry[]> ListRootFolders() {
			return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs => {
				var entries = new List<ICloudEntry>();
				ListRootFolderPages(tcs, 0, entries);
			});
		}

		private void ListRootFolderPages(TaskCompletionSource<ICloudEntry[]> tcs, int nextPagePosition, List<ICloudEntry> entries) {
			// Pages come from the service's sync-folders URL: a page ending at position 49 with
			// hasMore "true" leads to a request starting at 50, and once hasMore is anything else
			// the task completes with every folder gathered so far.
			SugarSyncAPI.ListRoot(_service._topCollectionsURL.syncfoldersUrl, nextPagePosition, _service).ContinueWithTCS(tcs, rootPages => {
				CreateRootEntry(rootPages.folders, entries);

				PagesInfo pageInfo = rootPages.pageInfo;
				if (pageInfo.hasMore == "true") {
					ListRootFolderPages(tcs, pageInfo.endPos + 1, entries);
				} else {
					tcs.TrySetResult(entries.ToArray());
				}
			});
		}

		private void CreateRootEntry(Folders folders, List<ICloudEntry> entries) {
			for (int i = 0; i < folders.Count; i++) {
				entries.Add(new SugarSyncFolder(folders[i], this, _service));
			}
		}

		private Task<ICloudEntry[]> ListItems() {
			return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs => {
				var entries = new List<ICloudEntry>();

				ListItemPages(tcs, 0, entries);
			});
		}

		/// <summary>
		/// Pages the same way as ListRootFolderPages, but over this folder's own items, fetched by
		/// id.
		/// </summary>
		private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, int nextPagePosition, List<ICloudEntry> entries) {
			SugarSyncAPI.List(_id, nextPagePosition, _service).ContinueWithTCS(tcs, itemsPages => {
				CreateListEntry(itemsPages, entries);

				PagesInfo pageInfo = itemsPages.pageInfo;
				if (pageInfo.hasMore == "true") {
					ListItemPages(tcs, pageInfo.endPos + 1, entries);
				} else {
					tcs.TrySetResult(entries.ToArray());
				}
			});
		}

		/// <summary>
		/// Folders are added before files, so a page with 2 folders and 3 files yields entries 0–1
		/// as folders and 2–4 as files.
		/// </summary>
		private void CreateListEntry(ItemPages itemsPages, List<ICloudEntry> entries) {
			List<FolderRough> folders = itemsPages.folders;
			List<FileRough> files = itemsPages.files;
			int maxFF = folders.Count + files.Count;

			int i = 0;
			for (; i < folders.Count; i++) {
				entries.Add(new SugarSyncFolder(folders[i], this, _service));
			}

			for (int j = 0; j < files.Count && i < maxFF; j++, i++) {
				entries.Add(new SugarSyncFile(files[j], this, _service));
			}
		}

		/// <summary>
		/// Matches by URL suffix, checked in this order: an id that ends the magic briefcase URL
		/// gives MagicBriefcase, and likewise for mobile photos and web archive; any other id
		/// counts as a sync folder.
		/// </summary>
		private SugarSyncFolderType GetRootFolderType(string id) {
			if (_service._topCollectionsURL.magicBriefcaseUrl.EndsWith(id)) {
				return SugarSyncFolderType.MagicBriefcase;
			}

			if (_service._topCollectionsURL.mobilePhotosUrl.EndsWith(id)) {
				return SugarSyncFolderType.MobilePhotos;
			}

			if (_service._topCollectionsURL.webArchiveUrl.EndsWith(id)) {
				return SugarSyncFolderType.WebArchive;
			}

			return SugarSyncFolderType.SyncFolders;
		}

		/// <summary>
		/// The root cannot hold files, so creation fails there without a request. Otherwise the API
		/// returns the new file's URL, its id is extracted and its details fetched, and the
		/// returned file is built from those details, so it is already loaded.
		/// </summary>
		public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken) {
			return Task<ICloudFile>.Factory.StartNewTCS(tcs => {
				if (_folderType == SugarSyncFolderType.Root) {
					tcs.TrySetException(new CloudCreateFileNotSupportException());
					return;
				}

				SugarSyncAPI.CreateFile(_id, name, CloudMimeTypeMapping.GetMimeType(name), _service, cancellationToken).ContinueWithTCS(tcs, newFileUrl => {
					SugarSyncAPI.GetFileDetails(SugarSyncAPI.ExtractId(newFileUrl), _service, cancellationToken).ContinueWithTCS(tcs, newFile => {
						tcs.TrySetResult(new SugarSyncFile(newFile, this, _service));
					});
				});
			});
		}

		/// <summary>
		/// Follows the same create-then-fetch sequence as CreateFile, this time for folders.
		/// </summary>
		public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken) {
			return Task<ICloudFolder>.Factory.StartNewTCS(tcs => {
				if (_folderType == SugarSyncFolderType.Root) {
					tcs.TrySetException(new CloudCreateFolderNotSupportException());
					return;
				}

				SugarSyncAPI.CreateFolder(_id, name, _service, cancellationToken).ContinueWithTCS(tcs, newFolderUrl => {
					SugarSyncAPI.GetFolerDetails(SugarSyncAPI.ExtractId(newFolderUrl), _service, cancellationToken).ContinueWithTCS(tcs, newFolder => {
						tcs.TrySetResult(new SugarSyncFolder(newFolder, this, _service));
					});
				});
			});
		}

		public override Task<ICloudEntry> Rename(string name) {
			return Task<ICloudEntry>.Factory.StartNewTCS(tcs => {
				// The type is tested as a set of flags, so any of the root or special collection
				// types blocks renaming.
				if ((_folderType & (SugarSyncFolderType.Root | SugarSyncFolderType.MagicBriefcase | SugarSyncFolderType.MobilePhotos | SugarSyncFolderType.WebArchive)) != 0) {
					tcs.TrySetException(new CloudRenameNotSupportException());
					return;
				}

				SugarSyncAPI.RenameFolder(_id, name, _service).ContinueWithTCS(tcs, () => {
					this._name = name;
					tcs.TrySetResult(this);
				});
			});
		}

		public override Task<ICloudEntry> Move(ICloudFolder folder) {
			return Task<ICloudEntry>.Factory.StartNewTCS(tcs => {
				// Only sync folders can be moved, and a target that is not a SugarSyncFolder
				// leaves the parent null.
				if (_folderType != SugarSyncFolderType.SyncFolders) {
					tcs.TrySetException(new CloudMoveNotSupportException());
					return;
				}

				SugarSyncAPI.MoveFolder(_id, folder.Id, _service).ContinueWithTCS(tcs, () => {
					this._parentFolder = folder as SugarSyncFolder;
					tcs.TrySetResult(this);
				});
			});
		}

		public override Task Delete() {
			return Task.Factory.StartNewTCS(tcs => {
				// Only sync folders can be deleted, and a successful delete clears Loaded.
				if (_folderType != SugarSyncFolderType.SyncFolders) {
					tcs.TrySetException(new CloudDeleteNotSupportException());
					return;
				}

				SugarSyncAPI.DeleteFolder(_id, _service).ContinueWithTCS(tcs, () => {
					_loaded = false;
					tcs.TrySetResult();
				});
			});
		}

		public override Task<System.Uri> GetSharedLink() {
			// Sharing a folder is refused with a task that is already faulted, not with a thrown
			// exception.
			return Task<System.Uri>.Factory.FaultedTask(new CloudShareFolderNotSupportException());
		}
	}
}
