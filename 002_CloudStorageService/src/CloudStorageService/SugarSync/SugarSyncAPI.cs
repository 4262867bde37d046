using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace CloudStorageService.SugarSync
{
	/// <summary>
	/// Every call to SugarSync's XML API. Requests send XML bodies and replies are read into the
	/// DataObjects shapes; what a POST makes (a token, a file, a folder) is named by the reply's
	/// Location header. Transport failures are mapped by HandleException to the app's cloud
	/// exception types.
	/// </summary>
	internal static class SugarSyncAPI
	{
		/// <summary>
		/// The server's address, read from the settings when the class is first used.
		/// </summary>
		private static readonly string Api = ServiceSettings.Address("SugarSync.api.sugarsync.com", "https://api.sugarsync.com");
		private const string XmlContentType = "application/xml; charset=UTF-8";

		private static readonly DataContractSerializer UserSerializer = new DataContractSerializer(typeof(User));
		private static readonly DataContractSerializer FileDetailsSerializer = new DataContractSerializer(typeof(FileDetails));
		private static readonly DataContractSerializer FolderDetailsSerializer = new DataContractSerializer(typeof(FolderDetails));
		private static readonly DataContractSerializer FoldersSerializer = new DataContractSerializer(typeof(Folders));
		private static readonly DataContractSerializer FilesSerializer = new DataContractSerializer(typeof(Files));
		private static readonly XmlSerializer PagesInfoSerializer = new XmlSerializer(typeof(PagesInfo));

		/// <summary>
		/// The last segment of a resource's URL, e.g. ":sc:123:456" of ".../folder/:sc:123:456".
		/// </summary>
		public static string ExtractId(string url)
		{
			return url.Substring(url.LastIndexOf('/') + 1);
		}

		public static HttpWebRequest CreateHttp(Uri uri, string accessToken)
		{
			var req = WebRequest.CreateHttp(uri);
			req.Headers["Authorization"] = accessToken;
			return req;
		}

		#region Authorization

		public static Task<string> GetRefreshToken(string email, string password, string applicationId, string accessKeyId, string privateAccessKey)
		{
			var body = new XElement("appAuthorization", new XElement("username", email), new XElement("password", password),
				new XElement("application", applicationId), new XElement("accessKeyId", accessKeyId), new XElement("privateAccessKey", privateAccessKey));
			return Task<string>.Factory.StartNewTCS(tcs => Post(tcs, WebRequest.CreateHttp(Api + "/app-authorization"), body, CancellationToken.None));
		}

		/// <summary>
		/// The access token is the Location of the reply; its body (expiration, user) is not read.
		/// </summary>
		public static Task<string> GetAccessToken(string accessKeyId, string privateAccessKey, string refreshToken)
		{
			var body = new XElement("tokenAuthRequest", new XElement("accessKeyId", accessKeyId), new XElement("privateAccessKey", privateAccessKey),
				new XElement("refreshToken", refreshToken));
			return Task<string>.Factory.StartNewTCS(tcs => Post(tcs, WebRequest.CreateHttp(Api + "/authorization"), body, CancellationToken.None));
		}

		#endregion

		#region Account

		public static Task<User> GetAccountInfo(SugarSyncService service)
		{
			return service.HttpExecute<User>(Api + "/user", (tcs, req) => Read(tcs, req, UserSerializer, CancellationToken.None));
		}

		/// <summary>
		/// With the token itself, for the service while it fills its token cache.
		/// </summary>
		public static Task<User> GetAccountInfo(string accessToken)
		{
			return Task<User>.Factory.StartNewTCS(tcs => Read(tcs, CreateHttp(new Uri(Api + "/user"), accessToken), UserSerializer, CancellationToken.None));
		}

		#endregion

		#region Details and listing

		public static Task<FileDetails> GetFileDetails(string id, SugarSyncService service, CancellationToken cancellationToken)
		{
			return service.HttpExecute<FileDetails>(Api + "/file/" + id, (tcs, req) => Read(tcs, req, FileDetailsSerializer, cancellationToken));
		}

		public static Task<FolderDetails> GetFolerDetails(string id, SugarSyncService service, CancellationToken cancellationToken)
		{
			return service.HttpExecute<FolderDetails>(Api + "/folder/" + id, (tcs, req) => Read(tcs, req, FolderDetailsSerializer, cancellationToken));
		}

		/// <summary>
		/// One page of the sync folders, from start. The same collectionContents body is read twice:
		/// its paging attributes with XmlSerializer, its collections with DataContractSerializer.
		/// </summary>
		public static Task<RootPages> ListRoot(string syncfoldersUrl, int start, SugarSyncService service)
		{
			return service.HttpExecute<RootPages>(syncfoldersUrl + "?start=" + start, (tcs, req) =>
				req.GetStringResponse().ContinueWithExceptionHandlerTCS(tcs, xml =>
					tcs.TrySetResult(new RootPages { pageInfo = ReadPages(xml), folders = ReadObject<Folders>(FoldersSerializer, xml) }), HandleException));
		}

		/// <summary>
		/// One page of a folder's contents, from start; folders and files are read from the same
		/// body, each skipping the other's elements.
		/// </summary>
		public static Task<ItemPages> List(string folderId, int start, SugarSyncService service)
		{
			return service.HttpExecute<ItemPages>(Api + "/folder/" + folderId + "/contents?start=" + start, (tcs, req) =>
				req.GetStringResponse().ContinueWithExceptionHandlerTCS(tcs, xml =>
					tcs.TrySetResult(new ItemPages
					{
						pageInfo = ReadPages(xml),
						folders = ReadObject<Folders>(FoldersSerializer, xml),
						files = ReadObject<Files>(FilesSerializer, xml)
					}), HandleException));
		}

		#endregion

		#region Create, update and delete

		/// <summary>
		/// Makes an empty file in the folder; returns the new file's URL.
		/// </summary>
		public static Task<string> CreateFile(string folderId, string name, string mimeType, SugarSyncService service, CancellationToken cancellationToken)
		{
			return service.HttpExecute<string>(Api + "/folder/" + folderId, (tcs, req) =>
				Post(tcs, req, new XElement("file", new XElement("displayName", name), new XElement("mediaType", mimeType)), cancellationToken));
		}

		/// <summary>
		/// Returns the new folder's URL.
		/// </summary>
		public static Task<string> CreateFolder(string folderId, string name, SugarSyncService service, CancellationToken cancellationToken)
		{
			return service.HttpExecute<string>(Api + "/folder/" + folderId, (tcs, req) =>
				Post(tcs, req, new XElement("folder", new XElement("displayName", name)), cancellationToken));
		}

		public static Task<FileDetails> RenameFile(string id, string name, SugarSyncService service)
		{
			return UpdateFileDetails(id, new XElement("file", new XElement("displayName", name)), service);
		}

		public static Task<FileDetails> MoveFile(string id, string folderId, SugarSyncService service)
		{
			return UpdateFileDetails(id, new XElement("file", new XElement("parent", Api + "/folder/" + folderId)), service);
		}

		/// <summary>
		/// Turns the file's public link on and returns it.
		/// </summary>
		public static Task<Uri> ShareFile(string id, SugarSyncService service)
		{
			return Task<Uri>.Factory.StartNewTCS(tcs =>
				UpdateFileDetails(id, new XElement("file", new XElement("publicLink", new XAttribute("enabled", "true"))), service).ContinueWithTCS(tcs, file =>
					tcs.TrySetResult(new Uri(file.publicLink))));
		}

		public static Task DeleteFile(string id, SugarSyncService service)
		{
			return Delete(Api + "/file/" + id, service);
		}

		public static Task RenameFolder(string id, string name, SugarSyncService service)
		{
			return Put(Api + "/folder/" + id, new XElement("folder", new XElement("displayName", name)), service);
		}

		public static Task MoveFolder(string id, string folderId, SugarSyncService service)
		{
			return Put(Api + "/folder/" + id, new XElement("folder", new XElement("parent", Api + "/folder/" + folderId)), service);
		}

		public static Task DeleteFolder(string id, SugarSyncService service)
		{
			return Delete(Api + "/folder/" + id, service);
		}

		#endregion

		#region File data

		public static Task Download(string id, Func<long, Stream, Task> readAction, SugarSyncService service, CancellationToken cancellationToken)
		{
			return service.HttpExecute<VoidTaskResult>(Api + "/file/" + id + "/data", (tcs, req) =>
				req.GetStreamResponse(readAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException));
		}

		/// <summary>
		/// Replaces the file's content with the length bytes that writeAction writes.
		/// </summary>
		public static Task UpdateFile(string id, long length, Func<long, Stream, Task> writeAction, SugarSyncService service, CancellationToken cancellationToken)
		{
			return service.HttpExecute<VoidTaskResult>(Api + "/file/" + id + "/data", (tcs, req) =>
			{
				req.Method = "PUT";
				req.SetStreamBody(length, writeAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
					req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
			});
		}

		#endregion

		#region Request helpers

		/// <summary>
		/// PUTs the change, then reads the file's details back (the update's reply carries none).
		/// </summary>
		private static Task<FileDetails> UpdateFileDetails(string id, XElement body, SugarSyncService service)
		{
			return Task<FileDetails>.Factory.StartNewTCS(tcs =>
				Put(Api + "/file/" + id, body, service).ContinueWithTCS(tcs, () =>
					GetFileDetails(id, service, CancellationToken.None).CompleteWithTCS(tcs)));
		}

		private static Task Put(string url, XElement body, SugarSyncService service)
		{
			return service.HttpExecute<VoidTaskResult>(url, (tcs, req) =>
			{
				req.Method = "PUT";
				req.ContentType = XmlContentType;
				req.SetStringBody(body.ToString()).ContinueWithExceptionHandlerTCS(tcs, () =>
					req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
			});
		}

		private static Task Delete(string url, SugarSyncService service)
		{
			return service.HttpExecute<VoidTaskResult>(url, (tcs, req) =>
			{
				req.Method = "DELETE";
				req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
			});
		}

		/// <summary>
		/// POSTs body; tcs gets the reply's Location header.
		/// </summary>
		private static void Post(TaskCompletionSource<string> tcs, HttpWebRequest req, XElement body, CancellationToken cancellationToken)
		{
			req.Method = "POST";
			req.ContentType = XmlContentType;
			req.SetStringBody(body.ToString(), cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
				req.GetResponseAsync(cancellationToken).ContinueWithExceptionHandlerTCS(tcs, resp =>
				{
					using (resp)
						tcs.TrySetResult(resp.Headers["Location"]);
				}, HandleException), HandleException);
		}

		private static void Read<T>(TaskCompletionSource<T> tcs, HttpWebRequest req, XmlObjectSerializer serializer, CancellationToken cancellationToken)
		{
			req.GetStringResponse(cancellationToken).ContinueWithExceptionHandlerTCS(tcs, xml => tcs.TrySetResult(ReadObject<T>(serializer, xml)), HandleException);
		}

		private static T ReadObject<T>(XmlObjectSerializer serializer, string xml)
		{
			using (var reader = XmlReader.Create(new StringReader(xml)))
				return (T)serializer.ReadObject(reader);
		}

		private static PagesInfo ReadPages(string xml)
		{
			return (PagesInfo)PagesInfoSerializer.Deserialize(new StringReader(xml));
		}

		#endregion

		#region Exception mapping

		/// <summary>
		/// HTTP failures with a reply are mapped by status code, those without one by
		/// WebExceptionStatus; anything not listed passes on unchanged.
		/// </summary>
		private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
		{
			var webException = exception.InnerException as WebException;
			var response = webException == null ? null : webException.Response as HttpWebResponse;
			if (response != null)
			{
				var code = response.StatusCode;
				response.Dispose();
				tcs.TrySetException(HandleExceptionResponseStatus(code, webException));
			}
			else if (webException != null)
			{
				tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
			}
			else if (exception.InnerException is IOException)
			{
				tcs.TrySetException(new CloudConnectionClosedException(exception.InnerException));
			}
			else
			{
				tcs.TrySetException(exception.InnerExceptions);
			}
		}

		private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
		{
			switch (code)
			{
				case HttpStatusCode.Unauthorized:
					return new UnauthorizedAccessException(null, webException);
				case HttpStatusCode.Forbidden:
					return new CloudForbiddenException(null, webException);
				case HttpStatusCode.NotFound:
					return new CloudFileNotFoundException(webException: webException);
				case HttpStatusCode.RequestEntityTooLarge:
					return new CloudRequestEntityTooLargeException(webException);
				case HttpStatusCode.InternalServerError:
					return new CloudInternalServerErrorException(webException);
				case HttpStatusCode.BadGateway:
					return new CloudNoNetworkConnnectionException(webException);
				case HttpStatusCode.ServiceUnavailable:
					return new CloudServiceUnavailableException(webException);
			}
			return webException;
		}

		private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
		{
			switch (status)
			{
				case WebExceptionStatus.NameResolutionFailure:
					return new CloudNoNetworkConnnectionException(webException);
				case WebExceptionStatus.ConnectFailure:
					return new CloudConnectFailureException(webException);
				case WebExceptionStatus.Timeout:
					return new CloudTimeOutException(webException);
			}
			return webException;
		}

		#endregion
	}
}
