// Stands in for Google's servers as CloudStorageService.GoogleDrive calls them (OAuth 2.0, Drive API v2):
//   /google/accounts  accounts.google.com: the authorize page (grants at once: redirects to the
//                     redirect_uri with a code), token (code and refresh-token grants), revoke
//   /google/www       www.googleapis.com: userinfo, about, files (list by q, get, create, update,
//                     delete, trash, permissions), media upload, and the download and export
//                     addresses the file resources give as downloadUrl and exportLinks
// Client secrets are not checked; API calls need an access token that this server gave out and
// that is not revoked. The stand-in converts no documents: a Google document is exported only as
// the type its content was uploaded as.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CloudServers
{
    public class GoogleDriveRoutes : IRoutes
    {
        private const string FolderType = "application/vnd.google-apps.folder";
        private const long Quota = 15L << 30;
        private static readonly string[] ExportTypes =
        {
            "text/plain", "text/html", "application/rtf", "application/pdf", "application/vnd.oasis.opendocument.text",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "application/x-vnd.oasis.opendocument.spreadsheet", "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            "image/jpeg", "image/png", "image/svg+xml",
        };
        private static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();

        private readonly FileTree _tree = new FileTree();
        private readonly Dictionary<string, string> _mimeTypes = new Dictionary<string, string>(); // by file id
        private readonly Dictionary<string, string> _contentTypes = new Dictionary<string, string>(); // a document's uploaded content
        private readonly HashSet<string> _trashed = new HashSet<string>(), _shared = new HashSet<string>();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>(); // code: "client_id redirect_uri"
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>(); // token: client_id
        private readonly Dictionary<string, string> _accessTokens = new Dictionary<string, string>(); // token: its refresh token

        public void Handle(Call call)
        {
            string path;
            FileTree.Node node;
            if (call.Path == "/accounts/o/oauth2/auth")
            {
                var code = Guid.NewGuid().ToString("N");
                var redirect = call.Query["redirect_uri"];
                _codes[code] = call.Query["client_id"] + " " + redirect;
                call.Redirect(redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code);
            }
            else if (call.Path == "/accounts/o/oauth2/token")
                Token(call, call.Form());
            else if (call.Path == "/accounts/o/oauth2/revoke")
            {
                // Only refresh tokens are accepted here, so an access token gets 400
                // invalid_token; Google's revoke endpoint takes an access token too.
                var token = call.Query["token"] ?? "";
                if (!_refreshTokens.Remove(token))
                    call.Json(400, new { error = "invalid_token" });
                else
                {
                    foreach (var access in _accessTokens.Where(pair => pair.Value == token).Select(pair => pair.Key).ToList())
                        _accessTokens.Remove(access);
                    call.Json(200, new { });
                }
            }
            else if (!_accessTokens.ContainsKey(Regex.Replace(call.Headers["Authorization"] ?? "", "^Bearer ", "")))
                Error(call, 401, "Invalid Credentials");
            else if (call.Path == "/www/oauth2/v1/userinfo")
                call.Json(200, new { id = "1", email = "user@127.0.0.1", name = "Stand-in User", locale = "en" });
            else if (call.Path == "/www/drive/v2/about")
                call.Json(200, new
                {
                    kind = "drive#about",
                    name = "Stand-in User",
                    rootFolderId = _tree.Root.Id,
                    quotaBytesTotal = Quota,
                    quotaBytesUsed = _tree.Used,
                    quotaBytesUsedAggregate = _tree.Used,
                    maxUploadSizes = new[] { new { type = "application/vnd.google-apps.document", size = 10L << 20 }, new { type = "*", size = 5L << 40 } },
                });
            else if (call.Path == "/www/drive/v2/files" && call.Method == "GET")
                List(call);
            else if (call.Path == "/www/drive/v2/files" && call.Method == "POST")
            {
                var body = Body(call);
                var folder = Folder(call, ParentId(body) ?? _tree.Root.Id);
                if (folder == null)
                    return;
                var type = body.ContainsKey("mimeType") ? (string)body["mimeType"] : "application/octet-stream";
                node = _tree.Add(folder, body.ContainsKey("title") ? (string)body["title"] : "Untitled", type == FolderType, type == FolderType ? null : new byte[0]);
                _mimeTypes[node.Id] = type;
                Resource(call, node);
            }
            else if ((path = call.Tail("/www/drive/v2/files/")) != null && (node = Found(call, path.Split('/')[0])) != null)
            {
                var action = call.Method + " " + path.Substring(node.Id.Length);
                if (action == "GET ")
                    Resource(call, node);
                else if (action == "PUT ")
                {
                    // Fields other than title and the first parent, such as mimeType or labels,
                    // are ignored here; Drive applies them to the file.
                    var body = Body(call);
                    var folder = ParentId(body) == null ? node.Parent : Folder(call, ParentId(body));
                    if (folder == null)
                        return;
                    _tree.Move(node, folder, body.ContainsKey("title") ? (string)body["title"] : node.Name);
                    Resource(call, node);
                }
                else if (action == "DELETE ")
                {
                    _tree.Delete(node);
                    call.Text(204, "");
                }
                else if (action == "POST /trash")
                {
                    _trashed.Add(node.Id);
                    Resource(call, node);
                }
                else if (action == "POST /permissions")
                {
                    // Every request is recorded as a link share and answered as anyoneWithLink
                    // with withLink true, whatever its type, role or value; Drive adds the
                    // permission that was asked for.
                    var body = Body(call);
                    _shared.Add(node.Id);
                    call.Json(200, new { kind = "drive#permission", id = "anyoneWithLink", role = body["role"], type = body["type"], withLink = true });
                }
            }
            else if ((path = call.Tail("/www/upload/drive/v2/files/")) != null && call.Method == "PUT" && (node = Found(call, path)) != null)
            {
                // The uploadType query value is not read and the raw body is stored as the
                // content, so a multipart body would be saved whole; Drive parses multipart and
                // resumable uploads.
                _tree.Write(node, call.Body);
                (IsDocument(MimeType(node)) ? _contentTypes : _mimeTypes)[node.Id] = call.Headers["Content-Type"] ?? "application/octet-stream";
                Resource(call, node);
            }
            else if ((path = call.Tail("/www/download/")) != null && (node = Found(call, path)) != null)
                call.Reply(200, MimeType(node), node.Data ?? new byte[0]);
            else if ((path = call.Tail("/www/export/")) != null && (node = Found(call, path)) != null)
            {
                string type;
                if (_contentTypes.TryGetValue(node.Id, out type) && type == call.Query["mimeType"])
                    call.Reply(200, type, node.Data);
                else
                    Error(call, 400, "The stand-in exports a document only as the type its content was uploaded as");
            }
        }

        private void Token(Call call, NameValueCollection form)
        {
            string refresh = null, issued;
            var clientId = form["client_id"];
            if (form["grant_type"] == "authorization_code")
            {
                var code = form["code"] ?? "";
                if (_codes.TryGetValue(code, out issued) && _codes.Remove(code) && issued == clientId + " " + form["redirect_uri"])
                    _refreshTokens[refresh = Guid.NewGuid().ToString("N")] = clientId;
            }
            else if (form["grant_type"] == "refresh_token" && _refreshTokens.TryGetValue(form["refresh_token"] ?? "", out issued) && issued == clientId)
                refresh = form["refresh_token"];
            if (refresh == null)
            {
                call.Json(400, new { error = "invalid_grant" });
                return;
            }
            var access = Guid.NewGuid().ToString("N");
            _accessTokens[access] = refresh;
            // expires_in is reported, but access tokens here stay valid until their refresh token
            // is revoked; Google's stop working once it elapses.
            var reply = new Dictionary<string, object> { { "access_token", access }, { "token_type", "Bearer" }, { "expires_in", 3600 } };
            if (form["grant_type"] == "authorization_code")
                reply["refresh_token"] = refresh;
            call.Json(200, reply);
        }

        /// <summary>
        /// The folder's children that match q: clauses "trashed=true|false" and "'id' in parents"
        /// joined by "and" (one page, so no nextPageToken).
        /// </summary>
        private void List(Call call)
        {
            bool? trashed = null;
            FileTree.Node folder = null;
            foreach (var clause in Regex.Split(call.Query["q"] ?? "", " and "))
            {
                Match match;
                if ((match = Regex.Match(clause, "^trashed ?= ?(true|false)$", RegexOptions.IgnoreCase)).Success)
                    trashed = bool.Parse(match.Groups[1].Value);
                else if ((match = Regex.Match(clause, "^'([^']*)' in parents$")).Success)
                {
                    if ((folder = Found(call, match.Groups[1].Value)) == null)
                        return;
                }
                else
                {
                    Error(call, 400, "Invalid Value");
                    return;
                }
            }
            if (folder == null)
            {
                Error(call, 400, "The stand-in lists one folder's children: give 'id' in parents");
                return;
            }
            var items = folder.Children.Where(child => trashed == null || Trashed(child) == trashed);
            call.Json(200, new { kind = "drive#fileList", items = items.Select(child => File(call, child)).ToArray() });
        }

        private void Resource(Call call, FileTree.Node node)
        {
            call.Json(200, File(call, node));
        }

        private Dictionary<string, object> File(Call call, FileTree.Node node)
        {
            var type = MimeType(node);
            // Dates have no milliseconds and fileSize is a JSON number here; Drive writes its
            // dates with milliseconds and its int64 values, such as fileSize, as strings.
            var file = new Dictionary<string, object>
            {
                { "kind", "drive#file" },
                { "id", node.Id },
                { "title", node.Parent == null ? "My Drive" : node.Name },
                { "mimeType", type },
                { "createdDate", node.Created.ToString("s") + "Z" },
                { "modifiedDate", node.Modified.ToString("s") + "Z" },
                { "labels", new { trashed = Trashed(node) } },
                { "parents", node.Parent == null ? new object[0] : new object[] { new { id = node.Parent.Id, isRoot = node.Parent == _tree.Root } } },
                { "shared", _shared.Contains(node.Id) },
            };
            if (IsDocument(type))
                file["exportLinks"] = ExportTypes.ToDictionary(export => export, export => call.BaseUrl + "/www/export/" + node.Id + "?mimeType=" + Uri.EscapeDataString(export));
            else if (!node.IsDir)
            {
                file["downloadUrl"] = call.BaseUrl + "/www/download/" + node.Id;
                file["fileSize"] = node.Length;
            }
            return file;
        }

        private static Dictionary<string, object> Body(Call call)
        {
            return (Dictionary<string, object>)JsonSerializer.DeserializeObject(Encoding.UTF8.GetString(call.Body));
        }

        /// <summary>
        /// The id of the body's first parent, or null.
        /// </summary>
        private static string ParentId(Dictionary<string, object> body)
        {
            var parents = body.ContainsKey("parents") ? (object[])body["parents"] : new object[0];
            return parents.Length == 0 ? null : (string)((Dictionary<string, object>)parents[0])["id"];
        }

        private static void Error(Call call, int status, string message)
        {
            call.Json(status, new { error = new { code = status, message } });
        }

        /// <summary>
        /// The entry with id, or null after replying 404.
        /// </summary>
        private FileTree.Node Found(Call call, string id)
        {
            var node = _tree.ById(id);
            if (node == null)
                Error(call, 404, "File not found: " + id);
            return node;
        }

        private FileTree.Node Folder(Call call, string id)
        {
            var node = Found(call, id);
            if (node != null && !node.IsDir)
            {
                Error(call, 400, "Parent is not a folder: " + id);
                return null;
            }
            return node;
        }

        private string MimeType(FileTree.Node node)
        {
            string type;
            return _mimeTypes.TryGetValue(node.Id, out type) ? type : node.IsDir ? FolderType : "application/octet-stream";
        }

        /// <summary>
        /// A Google document: a Google type other than a folder, which has export links instead of
        /// a download address.
        /// </summary>
        private static bool IsDocument(string type)
        {
            return type.StartsWith("application/vnd.google-apps.") && type != FolderType;
        }

        /// <summary>
        /// Trashed itself or inside a trashed folder.
        /// </summary>
        private bool Trashed(FileTree.Node node)
        {
            return node != null && (_trashed.Contains(node.Id) || Trashed(node.Parent));
        }
    }
}
