// Stands in for Dropbox's API v1 servers, as CloudStorageService.Dropbox calls them:
//   /dropbox/api          api.dropbox.com: OAuth 1.0 tokens, account/info, metadata, shares, fileops
//   /dropbox/api-content  api-content.dropbox.com: files (download), files_put (upload)
//   /dropbox/www          www.dropbox.com: logout, the authorize page (grants at once) and shared links
// Signatures are not checked; API calls need an access token that this server gave out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudServers
{
    public class DropboxRoutes : IRoutes
    {
        private const long Quota = 2L << 30;
        private static readonly char[] RefusedCharacters = "\\:?*<>\"|".ToCharArray();

        private readonly FileTree _tree = new FileTree();
        private readonly HashSet<string> _requestTokens = new HashSet<string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();

        public void Handle(Call call)
        {
            string path;
            if (call.Path == "/api/1/oauth/request_token")
                GiveToken(call, _requestTokens);
            else if (call.Path == "/api/1/oauth/access_token")
            {
                if (_requestTokens.Remove(Token(call)))
                    GiveToken(call, _accessTokens);
                else
                    Error(call, 401, "Token is disabled or invalid");
            }
            else if (call.Path == "/www/logout")
                call.Redirect(call.Query["cont"]);
            else if (call.Path == "/www/1/oauth/authorize")
            {
                var callback = call.Query["oauth_callback"];
                call.Redirect(callback + (callback.Contains("?") ? "&" : "?") + "uid=1&oauth_token=" + Uri.EscapeDataString(call.Query["oauth_token"]));
            }
            else if ((path = call.Tail("/www/s/")) != null)
            {
                var node = _tree.Shared(path.Split('/')[0]);
                if (node == null)
                    Error(call, 404, "Shared link not found");
                else
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if (!_accessTokens.Contains(Token(call) ?? ""))
                Error(call, 401, "Token is disabled or invalid");
            else if (call.Path == "/api/1/account/info")
                call.Json(200, new
                {
                    display_name = "Stand-in User",
                    email = "user@127.0.0.1",
                    uid = "1",
                    country = "US",
                    referral_link = call.BaseUrl + "/www/referrals/1",
                    quota_info = new { quota = Quota, normal = _tree.Used, shared = 0 },
                });
            else if ((path = call.Tail("/api/1/metadata/dropbox")) != null)
            {
                var node = Found(call, path);
                if (node == null)
                    return;
                var metadata = Metadata(node, true);
                if (node.IsDir && call.Query["hash"] == (string)metadata["hash"])
                    call.Text(304, "");
                else
                    call.Json(200, metadata);
            }
            else if ((path = call.Tail("/api-content/1/files/dropbox")) != null)
            {
                var node = Found(call, path);
                if (node != null && node.IsDir)
                    Error(call, 404, "Path '" + path + "' not found");
                else if (node != null)
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if ((path = call.Tail("/api-content/1/files_put/dropbox")) != null)
            {
                // The overwrite and parent_rev query values are not read, so an existing file is
                // always replaced; Dropbox, given overwrite=false or a stale parent_rev, saves the
                // upload under a new name instead.
                var folder = Folder(call, path);
                if (folder == null)
                    return;
                var node = _tree.Child(folder, Name(path));
                if (node != null && node.IsDir)
                    Exists(call, path);
                else
                {
                    if (node == null)
                        node = _tree.Add(folder, Name(path), false, call.Body);
                    else
                        _tree.Write(node, call.Body);
                    call.Json(200, Metadata(node, false));
                }
            }
            else if ((path = call.Tail("/api/1/shares/dropbox")) != null)
            {
                var node = Found(call, path);
                // Every link gets the same fixed expiry, and a link here never stops working;
                // Dropbox gives each link its own expiry.
                if (node != null)
                    call.Json(200, new { url = call.BaseUrl + "/www/s/" + _tree.Share(node) + "/" + Uri.EscapeDataString(node.Name), expires = "Tue, 01 Jan 2030 00:00:00 +0000" });
            }
            else if (call.Path == "/api/1/fileops/create_folder")
            {
                // The root form value is not read, so every path is taken as under the dropbox
                // root; Dropbox's fileops calls require root and resolve the path against it.
                path = call.Form()["path"];
                var folder = Folder(call, path);
                if (folder == null)
                    return;
                if (_tree.Child(folder, Name(path)) != null)
                    Exists(call, path);
                else
                    call.Json(200, Metadata(_tree.Add(folder, Name(path), true, null), false));
            }
            else if (call.Path == "/api/1/fileops/move")
            {
                var form = call.Form();
                var node = Found(call, form["from_path"]);
                var to = form["to_path"];
                if (node == null)
                    return;
                if (to.StartsWith(node.Path + "/", StringComparison.OrdinalIgnoreCase))
                {
                    Error(call, 403, "You can't move a folder into itself");
                    return;
                }
                var folder = Folder(call, to);
                if (folder == null)
                    return;
                var existing = _tree.Child(folder, Name(to));
                if (existing != null && existing != node)
                    Exists(call, to);
                else
                {
                    _tree.Move(node, folder, Name(to));
                    call.Json(200, Metadata(node, false));
                }
            }
            else if (call.Path == "/api/1/fileops/delete")
            {
                var node = Found(call, call.Form()["path"]);
                if (node == null)
                    return;
                var metadata = Metadata(node, false);
                _tree.Delete(node);
                metadata["is_deleted"] = true;
                call.Json(200, metadata);
            }
        }

        private void GiveToken(Call call, HashSet<string> tokens)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            call.Text(200, "oauth_token_secret=" + Guid.NewGuid().ToString("N") + "&oauth_token=" + token + "&uid=1");
        }

        /// <summary>
        /// The oauth_token of the request's OAuth Authorization header.
        /// </summary>
        private static string Token(Call call)
        {
            var match = Regex.Match(call.Headers["Authorization"] ?? "", "oauth_token=\"([^\"]*)\"");
            return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
        }

        private static void Error(Call call, int status, string message)
        {
            call.Json(status, new { error = message });
        }

        private static void Exists(Call call, string path)
        {
            Error(call, 403, "at path 'The entry '" + path + "' already exists'");
        }

        private static string Name(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// The entry at path, or null after replying 404.
        /// </summary>
        private FileTree.Node Found(Call call, string path)
        {
            var node = _tree.Find(path);
            if (node == null)
                Error(call, 404, "Path '" + path + "' not found");
            return node;
        }

        /// <summary>
        /// The folder that is to hold path's last name, made where missing (as Dropbox does), or
        /// null after replying with the error: a name Dropbox refuses, or a file in the way.
        /// </summary>
        private FileTree.Node Folder(Call call, string path)
        {
            if (Name(path).Length == 0)
            {
                Error(call, 400, "Path must not be empty");
                return null;
            }
            if (path.IndexOfAny(RefusedCharacters) >= 0)
            {
                Error(call, 400, "The following characters are not allowed: \\ : ? * < > \" |");
                return null;
            }
            var folder = _tree.MakeFolders(path.Substring(0, path.LastIndexOf('/')));
            if (folder == null)
                Error(call, 403, "at path 'A file in '" + path + "' already exists'");
            return folder;
        }

        private static Dictionary<string, object> Metadata(FileTree.Node node, bool contents)
        {
            // Holds no rev, icon or thumb_exists, which Dropbox's metadata includes, and size is
            // always the count in bytes, where Dropbox writes a readable size such as KB or MB.
            var metadata = new Dictionary<string, object>
            {
                { "path", node.Parent == null ? "/" : node.Path },
                { "is_dir", node.IsDir },
                { "bytes", node.Length },
                { "size", node.Length + " bytes" },
                { "modified", node.Modified.ToString("s") + "Z" },
                { "root", "dropbox" },
            };
            if (node.IsDir && contents)
            {
                var children = node.Children.Select(child => Metadata(child, false)).ToArray();
                metadata["contents"] = children;
                // The folder's hash changes whenever a child is added, renamed, removed or rewritten.
                var state = string.Join("|", node.Children.Select(child => child.Name + ":" + child.Length + ":" + child.Modified.Ticks));
                metadata["hash"] = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(state))).Replace("-", "");
            }
            return metadata;
        }
    }
}
