// Stands in for ZipShare's API v2 server (www.zipshare.com), as CloudStorageService.ZipShare calls it:
//   /zipshare/www/api/v2/...  server/info, auth/authorize (grants at once; the HMAC-MD5 authkey is
//                             accepted unchecked), auth/revoke, users/me, item/list, item/upload
//                             (multipart), item/content, item/rename and item (DELETE)
//   /zipshare/www/blob/...    the files' public links (the "url" of each item)
// Items are kept flat, as the service keeps them; API calls need an access token this server gave out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudServers
{
    public class ZipShareRoutes : IRoutes
    {
        private const long AccountSpace = 2L << 30, CloudSpace = 5L << 30;

        private readonly FileTree _tree = new FileTree();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();

        public ZipShareRoutes()
        {
            // Started on its own, the tree's samples become files at the root: the items are flat.
            foreach (var folder in _tree.Root.Children.ToList())
                Flatten(folder);
        }

        private void Flatten(FileTree.Node folder)
        {
            foreach (var node in folder.Children.ToList())
                if (node.IsDir)
                    Flatten(node);
                else
                    _tree.Move(node, _tree.Root, node.Name);
            _tree.Delete(folder);
        }

        public void Handle(Call call)
        {
            string path, email;
            if (call.Path == "/www/api/v2/server/info")
                call.Json(200, new { serverTime = DateTime.Now.ToString("s") });
            else if (call.Path == "/www/api/v2/auth/authorize")
            {
                if (string.IsNullOrEmpty(call.Query["email"]) || string.IsNullOrEmpty(call.Query["authkey"]))
                    Error(call, 401, "Unauthorized", "Email and authkey are required");
                else
                {
                    var token = Guid.NewGuid().ToString("N");
                    _tokens[token] = call.Query["email"];
                    // A token stays in _tokens until auth/revoke removes it, so it is never
                    // refused after the expiresTimestamp given here, unlike a token that expires
                    // at the time its server names.
                    call.Json(200, new { accessToken = token, expiresTimestamp = DateTime.Now.AddHours(1).ToString("s") });
                }
            }
            else if ((path = call.Tail("/www/blob/")) != null)
            {
                var node = _tree.Shared(path.Split('/')[0]);
                if (node == null)
                    Error(call, 404, "not_found", "The item does not exist");
                else
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if (!_tokens.TryGetValue(call.Query["accessToken"] ?? "", out email))
                Error(call, 401, "Unauthorized", "Invalid access token");
            else if (call.Path == "/www/api/v2/auth/revoke")
            {
                _tokens.Remove(call.Query["accessToken"]);
                call.Json(200, new { });
            }
            else if (call.Path == "/www/api/v2/users/me")
                call.Json(200, new
                {
                    email,
                    accountType = "Free",
                    totalSpace = AccountSpace,
                    usedSpace = _tree.Used,
                    maxUpload = AccountSpace,
                    // The files are kept in the account's cloud storage, which is open to sharing.
                    cloudStorage = new { services = new[] { new { sharingEnabled = true, totalSpace = CloudSpace, usedSpace = _tree.Used } } },
                });
            else if (call.Path == "/www/api/v2/item/list")
                call.Json(200, new { items = _tree.Root.Children.Select(node => Item(call, node)).ToArray() });
            else if (call.Path == "/www/api/v2/item/upload" && call.Method == "POST")
                Upload(call);
            else if (call.Path == "/www/api/v2/item/content")
            {
                var node = Found(call);
                if (node != null)
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if (call.Path == "/www/api/v2/item/rename" && call.Method == "POST")
            {
                var node = Found(call);
                var name = call.Query["name"];
                if (node == null)
                    return;
                var existing = _tree.Child(_tree.Root, name ?? "");
                if (string.IsNullOrEmpty(name))
                    Error(call, 400, "item_name_invalid", "The name is empty");
                else if (existing != null && existing != node)
                    Error(call, 409, "item_name_in_use", "An item named " + name + " already exists");
                else
                {
                    _tree.Move(node, _tree.Root, name);
                    call.Json(200, Item(call, node));
                }
            }
            else if (call.Path == "/www/api/v2/item" && call.Method == "DELETE")
            {
                var node = Found(call);
                if (node != null)
                {
                    _tree.Delete(node);
                    call.Json(200, new { });
                }
            }
        }

        /// <summary>
        /// Stores the multipart body's file part under its file name; overwrite=true replaces the
        /// file of that name.
        /// </summary>
        private void Upload(Call call)
        {
            string fileName;
            var fields = Multipart(call, out fileName);
            byte[] data;
            if (fileName == null || !fields.TryGetValue("name", out data))
            {
                Error(call, 400, "BadRequest", "No file in the request");
                return;
            }
            var node = _tree.Child(_tree.Root, fileName);
            if (node == null)
                node = _tree.Add(_tree.Root, fileName, false, data);
            else if (fields.ContainsKey("overwrite") && Encoding.UTF8.GetString(fields["overwrite"]) == "true")
                _tree.Write(node, data);
            else
            {
                Error(call, 409, "item_name_in_use", "An item named " + fileName + " already exists");
                return;
            }
            call.Json(200, Item(call, node));
        }

        /// <summary>
        /// The multipart/form-data body's parts by name; fileName is the file part's file name.
        /// </summary>
        private static Dictionary<string, byte[]> Multipart(Call call, out string fileName)
        {
            var latin1 = Encoding.GetEncoding(28591); // one char per byte, so the data keeps its bytes
            var boundary = "--" + Regex.Match(call.Headers["Content-Type"] ?? "", "boundary=(.+)$").Groups[1].Value;
            var fields = new Dictionary<string, byte[]>();
            fileName = null;
            foreach (var part in latin1.GetString(call.Body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                var headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0 || !part.EndsWith("\r\n"))
                    continue;
                var head = Encoding.UTF8.GetString(latin1.GetBytes(part.Substring(0, headEnd)));
                var file = Regex.Match(head, "filename=\"([^\"]*)\"");
                if (file.Success)
                    fileName = file.Groups[1].Value;
                fields[Regex.Match(head, "; name=\"([^\"]*)\"").Groups[1].Value] = latin1.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 6));
            }
            return fields;
        }

        private static void Error(Call call, int status, string code, string message)
        {
            call.Json(status, new { code, message, status = status.ToString() });
        }

        /// <summary>
        /// The item the query's Id names ("id", or "id|url" as the client's listed files send it),
        /// or null after replying 404.
        /// </summary>
        private FileTree.Node Found(Call call)
        {
            var node = _tree.ById((call.Query["Id"] ?? "").Split('|')[0]);
            if (node == null || node == _tree.Root)
            {
                Error(call, 404, "not_found", "The item does not exist");
                return null;
            }
            return node;
        }

        private object Item(Call call, FileTree.Node node)
        {
            return new
            {
                id = node.Id,
                name = node.Name,
                url = call.BaseUrl + "/www/blob/" + _tree.Share(node) + "/" + Uri.EscapeDataString(node.Name),
                createTime = node.Created.ToLocalTime().ToString("s"),
                modifiedTime = node.Modified.ToLocalTime().ToString("s"),
                fileSize = node.Length,
            };
        }
    }
}
