// Stands in for SkyDrive's servers (Live Connect REST API 5.0), as CloudStorageService.SkyDrive
// calls them:
//   /skydrive/login  login.live.com: the OAuth 2.0 authorize page (grants at once: redirects to the
//                    redirect_uri with a code) and the token page (code and refresh-token grants;
//                    a refresh token only for the scope wl.offline_access)
//   /skydrive/apis   apis.live.net: GET me, me/skydrive (the root folder), me/skydrive/quota,
//                    {id}, {id}/files, and {id}/content (the files' "source")
// Client secrets are not checked; API calls need an access token that this server gave out. The
// client writes nothing, so the account starts as a new one does: Documents (with Welcome.txt),
// Pictures (an album) and Public. Ids are "<type>.<n>".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudServers
{
    public class SkyDriveRoutes : IRoutes
    {
        private const long Quota = 25L << 30;
        private const string UserId = "8c8ce076ca27823f", Email = "user@127.0.0.1";

        private readonly FileTree _tree = new FileTree();
        private readonly FileTree.Node _pictures;
        private readonly Dictionary<string, bool> _codes = new Dictionary<string, bool>(); // code: whether wl.offline_access was asked
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();

        public SkyDriveRoutes()
        {
            _tree.Add(_tree.Add(_tree.Root, "Documents", true, null), "Welcome.txt", false, Encoding.UTF8.GetBytes("Welcome to SkyDrive.\n"));
            _pictures = _tree.Add(_tree.Root, "Pictures", true, null);
            _tree.Add(_tree.Root, "Public", true, null);
        }

        public void Handle(Call call)
        {
            string id;
            FileTree.Node node;
            if (call.Path == "/login/oauth20_authorize.srf")
            {
                var code = Guid.NewGuid().ToString("N");
                _codes[code] = (call.Query["scope"] ?? "").Split(' ').Contains("wl.offline_access");
                call.Redirect(call.Query["redirect_uri"] + "?code=" + code + "&lc=1033");
            }
            else if (call.Path == "/login/oauth20_token.srf")
            {
                var form = call.Form();
                bool offline;
                if (form["grant_type"] == "authorization_code" ? _codes.TryGetValue(form["code"] ?? "", out offline) && _codes.Remove(form["code"]) : (offline = _refreshTokens.Contains(form["refresh_token"] ?? "")))
                {
                    // A refresh token only for offline access.
                    var access = Guid.NewGuid().ToString("N");
                    var refresh = offline ? Guid.NewGuid().ToString("N") : null;
                    _accessTokens.Add(access);
                    if (offline)
                        _refreshTokens.Add(refresh);
                    call.Json(200, new { token_type = "bearer", expires_in = 3600, access_token = access, refresh_token = refresh, user_id = UserId });
                }
                else
                    call.Json(400, new { error = "invalid_grant", error_description = "The provided value for the input parameter is not valid." });
            }
            else if ((id = call.Tail("/apis/v5.0/")) == null || call.Method != "GET")
                return;
            else if (!_accessTokens.Contains(Regex.Replace(call.Headers["Authorization"] ?? "", "^Bearer ", "")))
                Error(call, 401, "request_token_invalid", "The access token isn't valid.");
            else if (id == "me")
                call.Json(200, new { id = UserId, name = "Stand-in User", locale = "en_US", emails = new { preferred = Email, account = Email } });
            else if (id == "me/skydrive/quota")
                call.Json(200, new { quota = Quota, available = Quota - _tree.Used });
            else if ((node = Find(id)) != null)
                call.Json(200, Item(call, node));
            else if ((node = Find(Regex.Replace(id, "/files$", ""))) != null && node.IsDir)
                call.Json(200, new { data = node.Children.Select(child => Item(call, child)).ToArray() });
            else if ((node = Find(Regex.Replace(id, "/content$", ""))) != null && !node.IsDir)
                call.Reply(200, "application/octet-stream", node.Data ?? new byte[0]);
            else
                Error(call, 404, "resource_not_found", "The resource could not be found.");
        }

        private static void Error(Call call, int status, string code, string message)
        {
            call.Json(status, new { error = new { code = code, message = message } });
        }

        private string Id(FileTree.Node node)
        {
            return (node == _pictures ? "album." : node.IsDir ? "folder." : "file.") + node.Id;
        }

        /// <summary>
        /// The entry with id ("me/skydrive" for the root), or null.
        /// </summary>
        private FileTree.Node Find(string id)
        {
            var node = id == "me/skydrive" ? _tree.Root : _tree.ById(id.Substring(id.IndexOf('.') + 1));
            return node != null && (node == _tree.Root || Id(node) == id) ? node : null;
        }

        private Dictionary<string, object> Item(Call call, FileTree.Node node)
        {
            var item = new Dictionary<string, object>
            {
                { "id", Id(node) },
                { "type", Id(node).Split('.')[0] },
                { "name", node.Parent == null ? "SkyDrive" : node.Name },
                { "parent_id", node.Parent == null ? null : Id(node.Parent) },
                { "size", node.Length },
                { "created_time", node.Created.ToString("yyyy-MM-dd'T'HH:mm:ss") + "+0000" },
                { "updated_time", node.Modified.ToString("yyyy-MM-dd'T'HH:mm:ss") + "+0000" },
            };
            if (!node.IsDir)
                item["source"] = call.BaseUrl + "/apis/v5.0/" + Id(node) + "/content";
            return item;
        }
    }
}
