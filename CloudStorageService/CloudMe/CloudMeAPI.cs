/*
 * Sends the WebDAV requests for CloudMe with HTTP Basic authentication: a Depth 0 PROPFIND to
 * check credentials, a Depth 1 PROPFIND to list a folder, and a GET to download a file. Each
 * request is built by CreateRequest, which escapes every path segment and adds the closing slash
 * for folders. List and Download first ask the service for credentials, which may sign in
 * silently. List then turns the multistatus XML into folder and file entries whose ids are paths
 * relative to the base address.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;


namespace CloudStorageService.CloudMe
{
    /// <summary>
    /// The WebDAV requests behind the service and its entries. Ids are paths from the server's
    /// base address (the setting below), without a leading or closing slash; the empty id is the
    /// root. The credentials are "user:password".
    /// </summary>
    static class CloudMeAPI
    {
        #region Fields
        static readonly string Endpoint = ServiceSettings.Address("CloudMe.webdav.cloudme.com", "https://webdav.cloudme.com");
        /// <summary>
        /// WebDAV elements live in the "DAV:" namespace, so every element lookup below is combined
        /// with it.
        /// </summary>
        static readonly XNamespace DAV = "DAV:";
        #endregion

        #region Login / Request
        /// <summary>
        /// Asks for the root's properties; a wrong user or password fails with
        /// UnauthorizedAccessException.
        /// </summary>
        public static Task Login(string credentials)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                var req = CreateRequest(string.Empty, true, "PROPFIND", credentials);
                req.Headers["Depth"] = "0";
                // Only a 401 reply becomes UnauthorizedAccessException, so callers can tell
                // rejected credentials apart from other failures, which pass through as they are.
                req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, (tcs1, exception) =>
                {
                    // When the cause is not a WebException or carries no response, as with a
                    // failed connection, this is null and the else branch runs.
                    var response = (exception.InnerException as WebException)?.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                        tcs1.TrySetException(new UnauthorizedAccessException(response.StatusDescription, exception.InnerException));
                    else
                        tcs1.TrySetTaskException(exception);
                });
            });
        }

        /// <summary>
        /// A folder's address ends with "/".
        /// </summary>
        static HttpWebRequest CreateRequest(string id, bool folder, string method, string credentials)
        {
            // Each segment is escaped on its own so the "/" separators survive: "My Docs/a b"
            // becomes "My%20Docs/a%20b".
            var path = string.Join("/", id.Split('/').Select(Uri.EscapeDataString));
            // The root is "Endpoint/", folder "a/b" is "Endpoint/a/b/", and file "a/f.txt" is
            // "Endpoint/a/f.txt".
            var req = WebRequest.CreateHttp(Endpoint + "/" + path + (folder && id.Length > 0 ? "/" : string.Empty));
            req.Method = method;
            // The header is set directly, so the credentials go with the first request: the UTF-8
            // bytes of "user:password" in Base64.
            req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            return req;
        }
        #endregion

        #region List
        /// <summary>
        /// PROPFIND with Depth 1: the folder's members, without the folder itself.
        /// </summary>
        public static Task<ICloudEntry[]> List(string folderId, CloudMeService service)
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                service.Credentials().ContinueWithTCS(tcs, credentials =>
                {
                    var req = CreateRequest(folderId, true, "PROPFIND", credentials);
                    // Depth 1 returns the folder itself plus its direct members.
                    req.Headers["Depth"] = "1";
                    req.GetStringResponse().ContinueWithTCS(tcs, xml =>
                    {
                        string basePath = new Uri(Endpoint + "/").AbsolutePath;
                        // Each href is resolved against the request address, unescaped, cut by the
                        // base path and trimmed of slashes. With base "/", href "/a/My%20Docs/"
                        // gives "a/My Docs". The folder's own response yields folderId and is
                        // filtered out.
                        tcs.TrySetResult(XDocument.Parse(xml).Root.Elements(DAV + "response")
                            .Select(response => new
                            {
                                Id = Uri.UnescapeDataString(new Uri(req.RequestUri, response.Element(DAV + "href").Value).AbsolutePath).Substring(basePath.Length).Trim('/'),
                                Response = response
                            })
                            .Where(member => member.Id != folderId)
                            .Select(member => CreateEntry(member.Id, member.Response, service)).ToArray());
                    });
                });
            });
        }

        static ICloudEntry CreateEntry(string id, XElement response, CloudMeService service)
        {
            DateTime modifiedDate;
            // A missing or unparsable date leaves modifiedDate at default(DateTime), since a null
            // element casts to a null string and TryParse then fails.
            DateTime.TryParse((string)response.Descendants(DAV + "getlastmodified").FirstOrDefault(), CultureInfo.InvariantCulture, DateTimeStyles.None, out modifiedDate);
            // A collection element in the properties marks a folder, so no size is read for it.
            if (response.Descendants(DAV + "collection").Any())
                return new CloudMeFolder(id, modifiedDate, service);
            long size;
            // A missing length leaves the size at 0.
            long.TryParse((string)response.Descendants(DAV + "getcontentlength").FirstOrDefault(), out size);
            return new CloudMeFile(id, modifiedDate, size, service);
        }
        #endregion

        #region Download
        public static Task Download(string id, Func<long, Stream, Task> readAction, CloudMeService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                service.Credentials().ContinueWithTCS(tcs, credentials =>
                {
                    CreateRequest(id, false, "GET", credentials).GetStreamResponse(readAction, cancellationToken).CompleteWithTCS(tcs);
                });
            });
        }
        #endregion
    }
}
