// Stands in for Box's servers (Content API 2.0), as CloudStorageService.Box calls them:
//   /box/www     www.box.com: the OAuth 2.0 authorize page (grants at once) and token endpoint
//   /box/api     api.box.com: users/me, folders and files (get, items, create, rename, share, delete, content)
//   /box/upload  upload.box.com: new files and new versions (multipart/form-data)
//   /box/app     shared links, served to anyone holding one
// API calls need a bearer token that this server gave out; the root folder's id is "0".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CloudServers
{
    public class BoxRoutes : IRoutes
    {
        private const long Quota = 10L << 30;
        private static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly FileTree _tree = new FileTree();
        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();
        private readonly HashSet<string> _openLinks = new HashSet<string>(); // links anyone may use

        public void Handle(Call call)
        {
            string tail;
            Match match;
            if (call.Path == "/www/api/oauth2/authorize")
            {
                var code = Guid.NewGuid().ToString("N");
                _codes.Add(code);
                // Access is granted without any sign-in, and the redirect always carries an empty
                // state, whatever state the request sent; Box, as OAuth 2.0 requires, returns the
                // client's own state here.
                call.Redirect(call.Query["redirect_uri"] + "?state=&code=" + code);
            }
            else if (call.Path == "/www/api/oauth2/token")
            {
                var form = call.Form();
                // client_id and client_secret in the form are not checked here, unlike Box, which
                // rejects a token request without valid client credentials.
                if (form["grant_type"] == "authorization_code" ? _codes.Remove(form["code"] ?? "") : _refreshTokens.Remove(form["refresh_token"] ?? ""))
                {
                    var access = Guid.NewGuid().ToString("N");
                    var refresh = Guid.NewGuid().ToString("N");
                    _accessTokens.Add(access);
                    _refreshTokens.Add(refresh);
                    call.Json(200, new { access_token = access, expires_in = 3600, refresh_token = refresh, token_type = "bearer" });
                }
                else
                    call.Json(400, new { error = "invalid_grant", error_description = "Invalid grant" });
            }
            else if ((tail = call.Tail("/app/s/")) != null)
            {
                var node = _openLinks.Contains(tail) ? _tree.Shared(tail) : null;
                if (node == null)
                    Error(call, 404, "not_found", "Not Found");
                else
                    call.Reply(200, "application/octet-stream", node.Data ?? new byte[0]);
            }
            else if (!_accessTokens.Contains(Regex.Replace(call.Headers["Authorization"] ?? "", "^Bearer ", "")))
                call.Text(401, "");
            else if (call.Path == "/api/2.0/users/me")
                call.Json(200, new
                {
                    type = "user",
                    id = "1",
                    name = "Stand-in User",
                    login = "user@127.0.0.1",
                    created_at = "2013-01-01T00:00:00Z",
                    modified_at = "2013-01-01T00:00:00Z",
                    space_amount = Quota,
                    space_used = _tree.Used,
                    max_upload_size = 250L << 20,
                    timezone = "UTC",
                });
            else if (call.Method == "POST" && call.Path == "/api/2.0/folders")
            {
                var body = JsonBody(call);
                var folder = Found(call, Id(body["parent"]), true);
                var name = (string)body["name"];
                if (folder != null && NameAllowed(call, folder, name))
                    call.Json(201, Item(call, _tree.Add(folder, name, true, null)));
            }
            else if ((match = Regex.Match(call.Path, "^/upload/api/2.0/files(?:/([^/]+))?/content$")).Success && call.Method == "POST")
            {
                var parts = Parts(call);
                FileTree.Node node;
                if (match.Groups[1].Success)
                {
                    if ((node = Found(call, match.Groups[1].Value, false)) == null)
                        return;
                    _tree.Write(node, parts["file"]);
                }
                else
                {
                    var attributes = (Dictionary<string, object>)JsonSerializer.DeserializeObject(Encoding.UTF8.GetString(parts["attributes"]));
                    var folder = Found(call, Id(attributes["parent"]), true);
                    var name = (string)attributes["name"];
                    if (folder == null || !NameAllowed(call, folder, name))
                        return;
                    node = _tree.Add(folder, name, false, parts["file"]);
                }
                call.Json(201, new { total_count = 1, entries = new[] { Item(call, node) } });
            }
            else if ((match = Regex.Match(call.Path, "^/api/2.0/(files|folders)/([^/]+)(/items|/content)?$")).Success)
            {
                var isDir = match.Groups[1].Value == "folders";
                var node = Found(call, match.Groups[2].Value, isDir);
                var part = match.Groups[3].Value;
                if (node == null)
                    return;
                if (part == "/items")
                {
                    // Any limit is used as given here, while Box caps a folder-items page at 1000
                    // entries.
                    int offset = int.Parse(call.Query["offset"] ?? "0"), limit = int.Parse(call.Query["limit"] ?? "100");
                    call.Json(200, new
                    {
                        total_count = node.Children.Count,
                        entries = node.Children.Skip(offset).Take(limit).Select(child => Item(call, child)).ToArray(),
                        offset = offset,
                        limit = limit,
                    });
                }
                else if (part == "/content")
                    call.Reply(200, "application/octet-stream", node.Data ?? new byte[0]);
                else if (call.Method == "GET")
                    call.Json(200, Item(call, node));
                else if (node.Parent == null)
                    Error(call, 403, "access_denied_insufficient_permissions", "Access denied");
                else if (call.Method == "PUT")
                {
                    var body = JsonBody(call);
                    if (body.ContainsKey("name"))
                    {
                        var name = (string)body["name"];
                        if (!NameAllowed(call, node.Parent, name, node))
                            return;
                        _tree.Move(node, node.Parent, name);
                    }
                    var item = Item(call, node);
                    var link = body.ContainsKey("shared_link") ? (Dictionary<string, object>)body["shared_link"] : null;
                    if (link != null)
                    {
                        var token = _tree.Share(node);
                        if ((string)link["access"] == "open")
                            _openLinks.Add(token);
                        else
                            _openLinks.Remove(token);
                        item["shared_link"] = new { url = call.BaseUrl + "/app/s/" + token, access = link["access"] };
                    }
                    call.Json(200, item);
                }
                else if (call.Method == "DELETE")
                {
                    if (node.Children.Count > 0 && call.Query["recursive"] != "true")
                        Error(call, 400, "folder_not_empty", "Cannot delete - folder not empty");
                    else
                    {
                        _tree.Delete(node);
                        call.Text(204, "");
                    }
                }
            }
        }

        private static void Error(Call call, int status, string code, string message)
        {
            call.Json(status, new { type = "error", status = status, code = code, message = message, request_id = Guid.NewGuid().ToString("N") });
        }

        private static Dictionary<string, object> JsonBody(Call call)
        {
            return (Dictionary<string, object>)JsonSerializer.DeserializeObject(Encoding.UTF8.GetString(call.Body));
        }

        /// <summary>
        /// The id of a {"id": ...} reference.
        /// </summary>
        private static string Id(object reference)
        {
            return (string)((Dictionary<string, object>)reference)["id"];
        }

        /// <summary>
        /// The folder (isDir) or file with id, or null after replying 404.
        /// </summary>
        private FileTree.Node Found(Call call, string id, bool isDir)
        {
            var node = id == "0" ? _tree.Root : _tree.ById(id);
            if (node == null || node.IsDir != isDir)
            {
                Error(call, 404, "not_found", "Not Found");
                return null;
            }
            return node;
        }

        /// <summary>
        /// Whether name may stand in folder (for node, when renamed); if not, the error is replied.
        /// </summary>
        private bool NameAllowed(Call call, FileTree.Node folder, string name, FileTree.Node node = null)
        {
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.EndsWith(" "))
                Error(call, 400, "item_name_invalid", "Item name invalid");
            else if (name.Length > 255)
                Error(call, 400, "item_name_too_long", "Item name too long");
            else if (_tree.Child(folder, name) != null && _tree.Child(folder, name) != node)
                Error(call, 409, "item_name_in_use", "Item with the same name already exists");
            else
                return true;
            return false;
        }

        private Dictionary<string, object> Item(Call call, FileTree.Node node)
        {
            var parent = node.Parent;
            return new Dictionary<string, object>
            {
                { "type", node.IsDir ? "folder" : "file" },
                { "id", parent == null ? "0" : node.Id },
                { "name", parent == null ? "All Files" : node.Name },
                { "etag", "0" },
                { "size", node.Length },
                { "created_at", node.Created.ToString("s") + "Z" },
                { "modified_at", node.Modified.ToString("s") + "Z" },
                { "parent", parent == null ? null : new { type = "folder", id = parent.Parent == null ? "0" : parent.Id, name = parent.Parent == null ? "All Files" : parent.Name } },
                { "shared_link", null },
            };
        }

        /// <summary>
        /// The parts of a multipart/form-data body by name: the bytes between a part's head and
        /// the line break before the next boundary.
        /// </summary>
        private static Dictionary<string, byte[]> Parts(Call call)
        {
            var parts = new Dictionary<string, byte[]>();
            var boundary = "--" + Regex.Match(call.Headers["Content-Type"] ?? "", "boundary=(.+)$").Groups[1].Value;
            foreach (var part in Latin1.GetString(call.Body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                var head = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var name = Regex.Match(head < 0 ? "" : part.Substring(0, head), "\\bname=\"([^\"]*)\"");
                if (name.Success)
                    parts[name.Groups[1].Value] = Latin1.GetBytes(part.Substring(head + 4, part.Length - head - 6));
            }
            return parts;
        }
    }
}
