using CloudStorageService.OAuth2;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.GoogleDrive
{
	/// <summary>
	/// Client that handles all api calls and some useful functions to Google Drive.
	/// 
	/// To use the service implement IAuthHandler to provide login ui.
	/// 
	/// Keep a single instance of GoogleDriveService to manage cancellation of login task and access token reuse.
	/// </summary>
	internal class GoogleDriveService : OAuth2Service, ICloudService
	{
		public GoogleDriveService(IAuthHandler authHandler, OAuth2Config config) : base(authHandler, config) { }

		/// <summary>
		/// Logging out revokes the saved refresh token with Google, not just the local copy.
		/// </summary>
		protected override Task RevokeRefreshToken(string refreshToken)
		{
			return GoogleDriveOAuth2.RevokeRefreshToken(refreshToken);
		}

		/// <summary>
		/// Get cloud service capability.
		/// </summary>
		/// <returns>enum of types CloudCapability</returns>
		public CloudCapability GetCapability()
		{
			// Only folder metadata reads and folder creation are advertised, so callers should not
			// rely on other CloudCapability flags here.
			return CloudCapability.ReadFolderMetaData | CloudCapability.CreateNewFolder;
		}

		/// <summary>
		/// Supported cloud storage folder
		/// </summary>
		/// <returns>enum of type KnownFolderKey</returns>
		public KnownFolderKey SupportedFolders
		{
			get
			{
				// Both the user's own root and the shared-with-me root are supported, and
				// GetKnownFolder accepts either key.
				return KnownFolderKey.My | KnownFolderKey.SharedWithMe;
			}
		}

		/// <summary>
		/// Get the user account metadata information
		/// </summary>
		/// <returns>CloudAccountInfo struct</returns>
		public Task<CloudAccountInfo> GetAccountInfo()
		{
			return Task<CloudAccountInfo>.Factory.StartNewTCS<CloudAccountInfo>((tcs) =>
			{
				GoogleDriveAPI.GetUser(this).ContinueWithTCS<CloudAccountInfo, User>(tcs, (userInfo) =>
				{
					// The service's User carries no group or account type, so both are set to
					// empty strings rather than left null.
					tcs.SetResult(new CloudAccountInfo()
					{
						userName = userInfo.name,
						email = userInfo.email,
						countryId = userInfo.locale,
						groupName = string.Empty,
						accountType = string.Empty,
						userId = userInfo.id
					});
				});
			});
		}

		/// <summary>
		/// Returns the Root folder
		/// </summary>
		/// <param name="key">specifies root location: My drive or shared</param>
		/// <returns></returns>
		public Task<ICloudFolder> GetKnownFolder(KnownFolderKey key)
		{
			// The "My" root diectory of the account
			if (key == KnownFolderKey.None)
				key = KnownFolderKey.My;

			return Task<ICloudFolder>.Factory.StartNewTCS<ICloudFolder>((tcs) =>
			{
				// The root id has to come from the About call first, because the root folder
				// itself is then fetched by that id.
				GetRootFolderId().ContinueWithTCS<ICloudFolder, string>(tcs, (rootId) =>
				{
					string rootFolderId = rootId;
					GoogleDriveAPI.Get(rootFolderId, this).ContinueWith(task =>
					{
						if (task.IsFaulted)
						{
							// A not-modified reply means the cached root is still current, so the
							// folder is built with a null File and this key instead of failing the
							// task.
							if (task.Exception.InnerException is CloudNotModifiedException)
							{
								File notModifiedFile = null;
								// The same key is passed in both branches so the folder keeps
								// track of which known root it stands for.
								var folder = new GoogleDriveFolder(notModifiedFile, null, this, key);
								tcs.SetResult(folder);
							}
							else
							{
								// Passes on the inner exceptions rather than the
								// AggregateException itself, so callers see the original API
								// errors.
								tcs.TrySetException(task.Exception.InnerExceptions);
							}
						}
						else if (task.IsCanceled)
						{
							tcs.TrySetCanceled();
						}
						else
						{
							var folder = new GoogleDriveFolder(task.Result, null, this, key);
							tcs.SetResult(folder);
						}
					}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
				});

			});
		}

		/// <summary>
		/// This only builds a local handle from the id and makes no API call, so an unknown id goes
		/// unnoticed until the handle is used.
		/// </summary>
		public ICloudFile GetFileById(string fileId, string filename = null)
		{
			return new GoogleDriveFile(fileId, filename, null, this);
		}

		/// <summary>
		/// Like GetFileById, this makes no request and has no parent, and a missing name is left as
		/// null.
		/// </summary>
		public ICloudFolder GetFolderById(string folderId, string foldername = null)
		{
			return new GoogleDriveFolder(folderId, foldername, null, this);
		}


		/// <summary>
		/// Method that gets the Root "My Drive" folder ID of an account
		/// </summary>
		/// <returns>Root folder ID</returns>
		private Task<string> GetRootFolderId()
		{
			return Task<String>.Factory.StartNewTCS<String>((tcs) =>
			{
				GoogleDriveAPI.GetAbout(this).ContinueWithTCS<String, About>(tcs, (about) =>
				{
					// Only rootFolderId is taken, and every call here issues a fresh About request
					// with no caching.
					tcs.SetResult(about.rootFolderId);
				});
			});
		}

		/// <summary>
		/// Get info about the account and user
		/// </summary>
		/// <returns>CloudQuota PCL obj with account details about the user</returns>
		public Task<CloudQuota> GetQuota()
		{
			return Task<CloudQuota>.Factory.StartNewTCS<CloudQuota>((tcs) =>
			{
				GoogleDriveAPI.GetAbout(this).ContinueWithTCS<CloudQuota, About>(tcs, (about) =>
				{
					// Free space is the total minus the aggregate usage, clamped at 0 when usage
					// exceeds the total. For example, a total of 15,000 and usage of 15,200 report
					// 0 available, not -200.
					long available = about.quotaBytesTotal - about.quotaBytesUsedAggregate;

					// Populate CloudQuota object with information provided from Google
					tcs.SetResult(new CloudQuota()
					{
						available = available >= 0 ? available : 0,
						total = about.quotaBytesTotal
					});
				});
			});
		}

		/// <summary>
		/// Get the max upload size of Google's account service
		/// </summary>
		/// <returns>long type of size in bytes</returns>
		public Task<long> GetMaxUploadSize()
		{
			return Task<long>.Factory.StartNewTCS<long>((tcs) =>
			{
				GoogleDriveAPI.GetAbout(this).ContinueWithTCS<long, About>(tcs, (about) =>
				{
					MaxUploadSizes[] sizes = about.maxUploadSizes;
					// Takes the last entry of maxUploadSizes as the upload limit, so the service's
					// list order decides which size is reported. An empty or missing array throws
					// here; the exception surfaces from the continuation rather than through tcs.
					tcs.SetResult(sizes[sizes.Length - 1].size); // get the last item from the maxUploadSizes array
				});
			});
		}


		// ICloudService.Login
		Task ICloudService.Login()
		{
			// The explicit interface members pass straight through to OAuth2Service so that token
			// reuse and login cancellation stay in the base class.
			return base.Login();
		}

		Task ICloudService.Logout()
		{
			return base.Logout();
		}
	}

	#region Api Util

	/// <summary>
	/// Find more about this const at their documentation:
	/// https://developers.google.com/drive/v2/reference/about/get#response
	/// </summary>
	[DataContract]
	struct About
	{
		[DataMember(Name = "kind")]
		public string kind;
		[DataMember(Name = "maxUploadSizes")]
		public MaxUploadSizes[] maxUploadSizes;
		[DataMember(Name = "name")]
		public string name;
		[DataMember(Name = "quotaBytesTotal")]
		public long quotaBytesTotal;
		[DataMember(Name = "quotaBytesUsed")]
		public long quotaBytesUsed;
		[DataMember(Name = "quotaBytesUsedAggregate")]
		public long quotaBytesUsedAggregate;
		[DataMember(Name = "quotaBytesUsedInTrash")]
		public long quotaBytesUsedInTrash;
		[DataMember(Name = "rootFolderId")]
		public string rootFolderId;
		[DataMember(Name = "permissionId")]
		public string permissionId;
	}


	[DataContract]
	struct ExportLinks
	{
		[DataMember(Name = "text/html")]
		public Uri HTML;
		[DataMember(Name = "text/plain")]
		public Uri TEXT;
		[DataMember(Name = "application/rtf")]
		public Uri RTF;
		[DataMember(Name = "application/vnd.oasis.opendocument.text")]
		public Uri OpenDocument;
		[DataMember(Name = "application/pdf")]
		public Uri PDF;
		[DataMember(Name= "application/vnd.openxmlformats-officedocument.wordprocessingml.document")]
		public Uri MicrosoftWord;
		[DataMember(Name = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")]
		public Uri MicrosoftExcel;
		[DataMember(Name = "application/x-vnd.oasis.opendocument.spreadsheet")]
		public Uri OpenOfficeSpreadsheet;
		[DataMember(Name = "image/jpeg")]
		public Uri JPEG;
		[DataMember(Name = "image/png")]
		public Uri PNG;
		[DataMember(Name = "image/svg+xml")]
		public Uri SVG;
		[DataMember(Name = "application/vnd.openxmlformats-officedocument.presentationml.presentation")]
		public Uri PowerPoint;
	}


	[DataContract]
	struct Labels
	{
		[DataMember(Name = "starred")]
		public bool starred;
		[DataMember(Name = "hidden")]
		public bool hidden;
		[DataMember(Name = "trashed")]
		public bool trashed;
		[DataMember(Name = "restricted")]
		public bool restricted;
		[DataMember(Name = "viewed")]
		public bool viewed;
	}


	[DataContract]
	struct MaxUploadSizes
	{
		[DataMember(Name = "size")]
		public long size;
		[DataMember(Name = "type")]
		public string type;
	}


	[DataContract]
	struct ParentReference
	{
		[DataMember(Name = "kind")]
		public string kind;
		[DataMember(Name = "id")]
		public string id;
		[DataMember(Name = "selfLink")]
		public Uri selfLink;
		[DataMember(Name = "parentLink")]
		public Uri parentLink;
		[DataMember(Name = "isRoot")]
		public bool isRoot;
	}


	[DataContract]
	struct Permission
	{
		[DataMember(Name = "kind")]
		public string kind;
		[DataMember(Name = "id")]
		public string id;
		[DataMember(Name = "etag")]
		public string etag;
		[DataMember(Name = "selfLink")]
		public Uri selfLink;
		[DataMember(Name = "name")]
		public string name;
		[DataMember(Name = "role")]
		public string role;
		[DataMember(Name = "additionalRoles")]
		public string[] additionalRoles;
		[DataMember(Name = "type")]
		public string type;
		[DataMember(Name = "value")]
		public string value;
		[DataMember(Name = "authKey")]
		public string authKey;
		[DataMember(Name = "withLink")]
		public bool withLink;
		[DataMember(Name = "photoLink")]
		public Uri photoLink;
	}


	[DataContract]
	struct User
	{
		[DataMember(Name = "id")]
		public string id;
		[DataMember(Name = "email")]
		public string email;
		[DataMember(Name = "name")]
		public string name;
		[DataMember(Name = "locale")]
		public string locale;
	}
	#endregion
}
