/*
 * Adapts the Box API to the ICloudService contract, with the OAuth2Service base handling login and
 * logout. Account data from BoxAPI.GetAccountInfo is cached in _accountInfo. The account, quota
 * and upload-size calls each fill that cache, but only GetAccountInfo reads it to skip a request.
 * Folders and files are built from an id without a request, and only the root known folder is
 * loaded before it is returned.
 */
using CloudStorageService.OAuth2;
using System;
using System.Threading.Tasks;

namespace CloudStorageService.Box {
	class BoxService : OAuth2Service, ICloudService {
		/// <summary>
		/// Null until one of the account requests completes.
		/// </summary>
		private CloudAccountInfo? _accountInfo;

		public BoxService(IAuthHandler authHandler, OAuth2Config config) : base(authHandler, config) { }

		public CloudCapability GetCapability() {
			return CloudCapability.Folder;
		}

		public KnownFolderKey SupportedFolders {
			get {
				return KnownFolderKey.None;
			}
		}


		#region ICloudService Members

		public Task<CloudAccountInfo> GetAccountInfo() {
			if (_accountInfo != null) {
				return Task.Factory.CompletedTask(_accountInfo.Value);
			}

			return Task.Factory.StartNewTCS<CloudAccountInfo>(tcs => {
				BoxAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userStatus => {
					// The account type is taken from role when it is present, else from type, and
					// groupName is always empty.
					_accountInfo = new CloudAccountInfo {
						userName = userStatus.name,
						email = userStatus.email,
						userId = userStatus.id,
						countryId = userStatus.timezone,
						groupName = string.Empty,
						accountType = userStatus.role == null ? userStatus.type : userStatus.role,
					};
					tcs.SetResult(_accountInfo.Value);
				});
			});
		}

		public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key) {
			ICloudFolder folder;
			switch (key) {
				case KnownFolderKey.None:
				case KnownFolderKey.UserRoot:
					// UserRoot and None both map to the folder with id "0".
					folder = new BoxFolder("0", null, null, this);
					break;

				default:
					throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
			}
			// An already loaded folder is returned at once; otherwise Load runs, and the folder
			// becomes the result only after it completes.
			if (folder.Loaded) {
				return Task.Factory.CompletedTask(folder);
			}

			return Task.Factory.StartNewTCS<ICloudFolder>(tcs => {
				folder.Load().ContinueWithTCS(tcs, () => {
					tcs.SetResult(folder);
				});
			});
		}

		/// <summary>
		/// No request is made here: the object is built from the id and the optional name alone.
		/// </summary>
		public ICloudFile GetFileById(string fileId, string filename = null) {
			return new BoxFile(fileId, filename, null, this);
		}

		public ICloudFolder GetFolderById(string folderId, string foldername = null) {
			return new BoxFolder(folderId, foldername, null, this);
		}

		public Task<CloudQuota> GetQuota() {
			return Task.Factory.StartNewTCS<CloudQuota>(tcs => {
				BoxAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userStatus => {
					// Quota data is always fetched fresh, but the cache is filled only if it is
					// still empty.
					if (!_accountInfo.HasValue) {
						_accountInfo = new CloudAccountInfo {
							userName = userStatus.name,
							email = userStatus.email,
							userId = userStatus.id,
							countryId = userStatus.timezone,
							groupName = string.Empty,
							accountType = userStatus.role == null ? userStatus.type : userStatus.role,
						};
					}

					// Available space is clamped at zero, so spaceAmount 100 with spaceUsed 120
					// gives 0 rather than -20.
					long available = userStatus.spaceAmount - userStatus.spaceUsed;
					tcs.SetResult(new CloudQuota {
						available = available > 0 ? available : 0,
						total = userStatus.spaceAmount
					});
				});
			});
		}

		public Task<long> GetMaxUploadSize() {
			return Task.Factory.StartNewTCS<long>(tcs => {
				BoxAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userStatus => {
					if (!_accountInfo.HasValue) {
						_accountInfo = new CloudAccountInfo {
							userName = userStatus.name,
							email = userStatus.email,
							userId = userStatus.id,
							countryId = userStatus.timezone,
							groupName = string.Empty,
							accountType = userStatus.role == null ? userStatus.type : userStatus.role,
						};
					}

					tcs.TrySetResult(userStatus.maxUploadSize);
				});
			});
		}

		/// <summary>
		/// Explicit interface members that forward to the OAuth2Service base.
		/// </summary>
		Task ICloudService.Login() {
			return base.Login();
		}

		Task ICloudService.Logout() {
			return base.Logout();
		}

		#endregion
	}
}
