/*
 * Connects the cloud service interface to SugarSync by managing login, access-token refresh and
 * the cached top-level collection URLs. Login first tries the stored refresh token and falls back
 * to an interactive dialog if there is none or the token request faults. Both paths get an access
 * token, load the collection URLs from account info, and stamp a validity window of 3,300,000 ms
 * from Environment.TickCount. They then serialize all of this into shared data. Later calls go
 * through AccessTokenTask, which reloads that state and reuses the token while the window holds,
 * otherwise refreshing it under an exclusive lock.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CloudStorageService.SugarSync
{
	/// <summary>
	/// Each named value is a distinct bit so values can be combined with OR, and Normal (0) means
	/// no flag is set.
	/// </summary>
	[System.Flags]
	enum SugarSyncFolderType
	{
		Normal = 0,
		Root = 1 << 0,
		SyncFolders = 1 << 1,
		MagicBriefcase = 1 << 2,
		MobilePhotos = 1 << 3,
		WebArchive = 1 << 4
	}
	/// <summary>
	/// URLs of the account's top-level collections, filled from account info; GetKnownFolder
	/// extracts folder ids from them.
	/// </summary>
	struct TopCollectionsURL
	{
		public string syncfoldersUrl;
		public string deletedItemsUrl;
		public string magicBriefcaseUrl;
		public string webArchiveUrl;
		public string mobilePhotosUrl;
	}
	struct ItemPages
	{
		public PagesInfo pageInfo;
		public List<FolderRough> folders;
		public List<FileRough> files;
	}
	struct RootPages
	{
		public PagesInfo pageInfo;
		public Folders folders;
	}
	class SugarSyncService : ICloudService
	{
		private readonly IAuthHandler _authHandler;
		private readonly SugarSyncConfig _config;
		/// <summary>
		/// Current access token, reloaded from shared data by CheckAccessToken; null when logged
		/// out.
		/// </summary>
		private string _accessToken;
		/// <summary>
		/// Environment.TickCount values bounding the token's validity window; both are 0 after
		/// logout or when shared data can't be read.
		/// </summary>
		private int _tokenValidStart;
		private int _tokenValidEnd;
		internal TopCollectionsURL _topCollectionsURL;
		public static SugarSyncConfig CreateConfig(string applicationId, string accessKeyId, string privateAccessKey)
		{
			return new SugarSyncConfig(applicationId, accessKeyId, privateAccessKey);
		}
		public SugarSyncService(IAuthHandler authHandler, SugarSyncConfig config)
		{
			_authHandler = authHandler;
			_config = config;
			_topCollectionsURL.syncfoldersUrl = null;
			_topCollectionsURL.deletedItemsUrl = null;
			_topCollectionsURL.magicBriefcaseUrl = null;
			_topCollectionsURL.webArchiveUrl = null;
			_topCollectionsURL.mobilePhotosUrl = null;
		}
		#region ICloudService
		#region Account API
		/// <summary>
		/// AcquireShareDataTCS is called with true here, as in ShowAuth and Logout, while
		/// AccessTokenTask passes false.
		/// </summary>
		public Task Login()
		{
			return Task.Factory.StartNewTCS((tcs) =>
			{
				var showAuthAction = SynchronizationContextDispatcher.CreateAction<TaskCompletionSource<VoidTaskResult>>(ShowAuth);

				_authHandler.AcquireShareDataTCS(true, tcs, (shareData) =>
				{
					var refreshToken = _authHandler.RefreshToken;
					if (refreshToken != null)
					{
						SugarSyncAPI.GetAccessToken(_config.accessKeyId, _config.privateAccessKey, refreshToken).ContinueWithTCSTask(tcs, task =>
							{
								// Statuses other than the three handled leave tcs untouched.
								switch (task.Status)
								{
									case TaskStatus.RanToCompletion:
										var accessToken = task.Result;
										_authHandler.RefreshToken = refreshToken;
										_accessToken = accessToken;
										GetTopCollectionsURL().ContinueWithShareDataTCS(shareData, tcs, () =>
										{
											_tokenValidStart = Environment.TickCount;
											// 3,300,000 ms is 55 minutes; for example a start of
											// 1,000,000 gives an end of 4,300,000, and the sum
											// wraps past int.MaxValue when TickCount is near it.
											_tokenValidEnd = _tokenValidStart + 3300000;

											WriteShareData(shareData, _accessToken, _topCollectionsURL, _tokenValidStart, _tokenValidEnd);
											shareData.SafeDispose();

											tcs.TrySetResult();
										});
										break;
									case TaskStatus.Faulted:
										// Shared data is released before ShowAuth, which acquires
										// it again itself.
										shareData.SafeDispose();
										showAuthAction(tcs);
										break;
									case TaskStatus.Canceled:
										shareData.SafeDispose();
										tcs.TrySetCanceled();
										break;
									default:
										break;
								}
							});
					}
					else
					{
						shareData.SafeDispose();
						showAuthAction(tcs);
					}
				});
			});
		}
		private void ShowAuth(TaskCompletionSource<VoidTaskResult> tcs)
		{
			// The dialog is given LoginWithUsernameAndPassword to turn entered credentials into a
			// refresh token. Shared data is acquired only after both token requests succeed.
			_authHandler.DialogAuthenticate(LoginWithUsernameAndPassword).ContinueWithTCS(tcs, refreshToken =>
			{
				SugarSyncAPI.GetAccessToken(_config.accessKeyId, _config.privateAccessKey, refreshToken).ContinueWithTCS(tcs, accessToken =>
				{
					_authHandler.AcquireShareDataTCS(true, tcs, shareData =>
					{
						_authHandler.RefreshToken = refreshToken;
						_accessToken = accessToken;
						GetTopCollectionsURL().ContinueWithShareDataTCS(shareData, tcs, () =>
						{
							_tokenValidStart = Environment.TickCount;
							_tokenValidEnd = _tokenValidStart + 3300000;

							WriteShareData(shareData, _accessToken, _topCollectionsURL, _tokenValidStart, _tokenValidEnd);
							shareData.SafeDispose();

							tcs.TrySetResult();
						});
					});
				});
			});
		}
		private Task<string> LoginWithUsernameAndPassword(string[] loginData, CancellationToken cancellationToken)
		{
			// Exactly two entries, email then password, are accepted; anything else throws
			// ArgumentException.
			if (loginData == null || loginData.Length != 2)
				throw new ArgumentException();

			var email = loginData[0];
			var password = loginData[1];
			return SugarSyncAPI.GetRefreshToken(email, password, _config.applicationId, _config.accessKeyId, _config.privateAccessKey);
		}
		public Task Logout()
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				_authHandler.AcquireShareDataTCS(true, tcs, shareData =>
				{
					// With the token null, WriteShareData stores an empty array, which
					// ReadShareData reads back as "no token".
					_authHandler.RefreshToken = null;
					_accessToken = null;
					_topCollectionsURL.deletedItemsUrl = null;
					_topCollectionsURL.magicBriefcaseUrl = null;
					_topCollectionsURL.mobilePhotosUrl = null;
					_topCollectionsURL.syncfoldersUrl = null;
					_topCollectionsURL.webArchiveUrl = null;
					_tokenValidStart = 0;
					_tokenValidEnd = 0;

					WriteShareData(shareData, _accessToken, _topCollectionsURL, _tokenValidStart, _tokenValidEnd);
					shareData.SafeDispose();

					tcs.TrySetResult();
				});
			});
		}
		#endregion

		#region AccessToken and UserAgent Access API
		/// <summary>
		/// Runs action with a valid access token. The fast path reads shared data and uses the
		/// token if its window holds. Otherwise it takes an exclusive lock, refreshes via the
		/// stored refresh token and the collection URLs, writes the result back and unlocks. In
		/// every branch shown, shared data is disposed either when action's task completes or on
		/// failure.
		/// </summary>
		private Task<T> AccessTokenTask<T>(Action<TaskCompletionSource<T>, String> action)
		{
			return Task<T>.Factory.StartNewTCS(tcs =>
			{
				_authHandler.AcquireShareDataTCS(false, tcs, shareData =>
				{
					if (CheckAccessToken(shareData))
						AccessTokenExecute(shareData, tcs, action);
					else
						shareData.SafeLockExclusive().ContinueWithShareDataTCS(shareData, tcs, directUpgrade =>
						{
							// When SafeLockExclusive reports false, the data is checked again, and
							// a token that is now valid is used without a network refresh.
							if (!directUpgrade && CheckAccessToken(shareData))
							{
								shareData.SafeUnlockExclusive();
								AccessTokenExecute(shareData, tcs, action);
							}
							else
							{
								var refreshToken = _authHandler.RefreshToken;
								// With no refresh token the task faults with
								// UnauthorizedAccessException instead of opening the login dialog.
								if (refreshToken == null)
								{
									shareData.SafeDispose();
									tcs.TrySetException(new UnauthorizedAccessException());
								}
								else
								{
									SugarSyncAPI.GetAccessToken(_config.accessKeyId, _config.privateAccessKey, refreshToken).ContinueWithShareDataTCS(shareData, tcs, accessToken =>
									{
										_authHandler.RefreshToken = refreshToken;
										_accessToken = accessToken;
										GetTopCollectionsURL().ContinueWithShareDataTCS(shareData, tcs, () =>
										{
											_tokenValidStart = Environment.TickCount;
											_tokenValidEnd = _tokenValidStart + 3300000;

											WriteShareData(shareData, _accessToken, _topCollectionsURL, _tokenValidStart, _tokenValidEnd);
											// The exclusive lock is released before action runs;
											// AccessTokenExecute still owns disposal.
											shareData.SafeUnlockExclusive();

											AccessTokenExecute(shareData, tcs, action);
										});
									});
								}
							}
						});
				});
			});
		}
		/// <summary>
		/// Overwrites the token, URLs and window fields from shared data, then tests the window.
		/// The subtractions stay correct across TickCount wraparound in the default unchecked
		/// context. For example, start 2,147,000,000 gives end -2,144,667,296. At tick
		/// 2,147,400,000, tick - start is 400,000 and tick - end wraps to -2,900,000, so the token
		/// is valid.
		/// </summary>
		private bool CheckAccessToken(IShareData shareData)
		{
			ReadShareData(shareData, ref _accessToken, ref _topCollectionsURL, ref _tokenValidStart, ref _tokenValidEnd);
			if (_accessToken != null)
			{
				var tick = Environment.TickCount;
				if (tick - _tokenValidStart >= 0 && tick - _tokenValidEnd < 0)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Runs action in its own task so its outcome, including exceptions, is copied to tcs only
		/// after shared data is disposed.
		/// </summary>
		private void AccessTokenExecute<T>(IShareData shareData, TaskCompletionSource<T> tcs, Action<TaskCompletionSource<T>, String> action)
		{
			Task.Factory.StartNewTCS<T>(tcs1 => action(tcs1, _accessToken)).ContinueWithTCSTask(tcs, task =>
			{
				shareData.SafeDispose();
				task.TransferToTCS(tcs);
			});
		}
		internal Task<T> HttpExecute<T>(string uri, Action<TaskCompletionSource<T>, HttpWebRequest> action)
		{
			return HttpExecute<T>(new Uri(uri), action);
		}
		/// <summary>
		/// Each request is built by SugarSyncAPI.CreateHttp with the token current when
		/// AccessTokenTask runs action.
		/// </summary>
		internal Task<T> HttpExecute<T>(Uri uri, Action<TaskCompletionSource<T>, HttpWebRequest> action)
		{
			return AccessTokenTask<T>((tcs, accessToken) =>
			{
				action(tcs, SugarSyncAPI.CreateHttp(uri, accessToken));
			});
		}
		#endregion

		#region ShareData Access API
		/// <summary>
		/// Reads the layout WriteShareData writes: token, five URLs in field order, start, end.
		/// Null shareData or null Data leaves every ref unchanged. Empty, malformed or overlong
		/// data resets only the token and window, so URL fields may keep values read before a
		/// failure.
		/// </summary>
		private static void ReadShareData(IShareData shareData, ref string accessToken, ref TopCollectionsURL topCollectionsURL, ref int tokenValidStart, ref int tokenValidEnd)
		{
			if (shareData == null)
				return;
			var data = shareData.Data;
			if (data == null)
				return;
			if (data.Length != 0)
			{
				try
				{
					using (var stream = new MemoryStream(data))
					using (var reader = new BinaryReader(stream))
					{
						accessToken = reader.ReadString();
						topCollectionsURL.syncfoldersUrl = reader.ReadString();
						topCollectionsURL.deletedItemsUrl = reader.ReadString();
						topCollectionsURL.magicBriefcaseUrl = reader.ReadString();
						topCollectionsURL.webArchiveUrl = reader.ReadString();
						topCollectionsURL.mobilePhotosUrl = reader.ReadString();
						tokenValidStart = reader.ReadInt32();
						tokenValidEnd = reader.ReadInt32();

						// Bytes left over after the last field count as malformed, so the reset
						// below still runs.
						if (stream.Position == stream.Length)
							return;
					}
				}
				catch
				{
				}
			}

			accessToken = null;
			tokenValidStart = 0;
			tokenValidEnd = 0;
		}
		/// <summary>
		/// A null token stores an empty array. BinaryWriter.Write throws on a null string, so a
		/// null URL is caught and also ends in the empty array.
		/// </summary>
		private static void WriteShareData(IShareData shareData, string accessToken, TopCollectionsURL topCollectionsURL, int tokenValidStart, int tokenValidEnd)
		{
			if (shareData == null)
				return;

			if (accessToken != null)
			{
				try
				{
					using (var stream = new MemoryStream())
					using (var writer = new BinaryWriter(stream))
					{
						writer.Write(accessToken);
						writer.Write(topCollectionsURL.syncfoldersUrl);
						writer.Write(topCollectionsURL.deletedItemsUrl);
						writer.Write(topCollectionsURL.magicBriefcaseUrl);
						writer.Write(topCollectionsURL.webArchiveUrl);
						writer.Write(topCollectionsURL.mobilePhotosUrl);
						writer.Write(tokenValidStart);
						writer.Write(tokenValidEnd);

						shareData.Data = stream.ToArray();
						return;
					}
				}
				catch
				{
				}
			}

			shareData.Data = new byte[0];
		}
		#endregion

		#region ICloudService Capability Info API
		public CloudCapability GetCapability()
		{
			return CloudCapability.FileGetById | CloudCapability.FolderGetById;
		}
		public KnownFolderKey SupportedFolders { get { return KnownFolderKey.Root | KnownFolderKey.RubbishBin | KnownFolderKey.MagicBriefcase | KnownFolderKey.MobilePhotos | KnownFolderKey.WebArchive; } }
		#endregion

		#region ICloudService Account Info API
		public Task<CloudAccountInfo> GetAccountInfo()
		{
			return Task<CloudAccountInfo>.Factory.StartNewTCS(tcs =>
			{
				SugarSyncAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userStatus =>
				{
					// The account's nickname becomes userName and its userName becomes email.
					tcs.TrySetResult(new CloudAccountInfo
					{
						userName = userStatus.nickname,
						email = userStatus.userName,
						countryId = string.Empty,
						groupName = string.Empty,
						accountType = string.Empty,
						userId = string.Empty
					});
				});
			});
		}
		#endregion

		#region ICloudService Folder API
		public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
		{
			switch (key)
			{
				case KnownFolderKey.Root:
					// Root uses the fixed id "0" and needs no token. The other keys go through
					// AccessTokenTask so that _topCollectionsURL is loaded from shared data before
					// ExtractId reads it.
					return Task<ICloudFolder>.Factory.CompletedTask(new SugarSyncFolder("0", null, null, this));
				case KnownFolderKey.Documents:
				// Documents resolves to the same folder as MagicBriefcase.
				case KnownFolderKey.MagicBriefcase:
					return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
					{
						tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.magicBriefcaseUrl), null, null, this));
					});
				case KnownFolderKey.MobilePhotos:
					return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
					{
						tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.mobilePhotosUrl), null, null, this));
					});
				case KnownFolderKey.WebArchive:
					return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
					{
						tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.webArchiveUrl), null, null, this));
					});
				case KnownFolderKey.RubbishBin:
					return AccessTokenTask<ICloudFolder>((tcs, accessToken) =>
					{
						tcs.TrySetResult(new SugarSyncFolder(SugarSyncAPI.ExtractId(_topCollectionsURL.deletedItemsUrl), null, null, this));
					});
				default:
					// Unsupported keys throw synchronously instead of returning a faulted task.
					throw new ArgumentOutOfRangeException("key", key, "Not supported KnownFolderKey");
			}
		}
		public ICloudFile GetFileById(string fileId, string filename = null)
		{
			return new SugarSyncFile(fileId, filename, null, this);
		}
		public ICloudFolder GetFolderById(string folderId, string foldername = null)
		{
			return new SugarSyncFolder(folderId, foldername, null, this);
		}
		#endregion

		#region ICloudService Quota API
		public Task<CloudQuota> GetQuota()
		{
			return Task<CloudQuota>.Factory.StartNewTCS(tcs =>
			{
				SugarSyncAPI.GetAccountInfo(this).ContinueWithTCS(tcs, userStatus =>
				{
					// Usage above the limit is clamped to zero; limit 5 and usage 7 give -2,
					// reported as 0.
					var available = userStatus.quota.limit - userStatus.quota.usage;

					tcs.TrySetResult(new CloudQuota
					{
						available = available > 0 ? available : 0L,
						total = userStatus.quota.limit
					});
				});
			});
		}
		#endregion

		#region Top Collections URL API
		/// <summary>
		/// Uses the account-info overload taking the raw token, so it does not go through
		/// AccessTokenTask; callers must set _accessToken first. SetResult is used, so a second
		/// completion of tcs would throw.
		/// </summary>
		private Task GetTopCollectionsURL()
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				SugarSyncAPI.GetAccountInfo(_accessToken).ContinueWithTCS(tcs, userStatus =>
				{
					_topCollectionsURL.syncfoldersUrl = userStatus.syncfoldersUrl;
					_topCollectionsURL.deletedItemsUrl = userStatus.deletedItemsUrl;
					_topCollectionsURL.magicBriefcaseUrl = userStatus.magicBriefcaseUrl;
					_topCollectionsURL.mobilePhotosUrl = userStatus.mobilePhotosUrl;
					_topCollectionsURL.webArchiveUrl = userStatus.webArchiveUrl;
					tcs.SetResult();
				});
			});
		}
		#endregion

		#region ICloudService Other API
		public Task<long> GetMaxUploadSize()
		{
			// Throws at the call rather than returning a faulted task.
			throw new NotSupportedException();
		}
		#endregion
		#endregion
	}
}
