// Stands in for ObvoRia's servers, as CloudStorageService.ObvoRia calls them:
//   /obvoria/obvoria  obvoria.com: sign-in (login.cgi, checkin.cgi with the zssid cookie) and shared links
//   /obvoria/dpi      dpi.yousendit.com: the API (user, folders, files, initUpload/commitUpload,
//                     downloads) and the upload address that initUpload hands out
// Sign-in grants at once: an address signs up with the password it first signs in with and is
// refused with another one later; an address at unconfirmed.example stands for an account signed up
// but not yet confirmed. The API key is not checked; API calls need an auth token this server gave.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CloudServers
{
    /// <summary>
    /// Routes each call by its path to an in-memory imitation of the sign-in, shared-link, upload
    /// and folder endpoints, all backed by one FileTree. A successful sign-in stores the password
    /// it was given for the address and hands out a new session id and auth token. Every path
    /// checked after the upload address is answered 401 unless its X-Auth-Token header maps to an
    /// address. An upload takes three calls in order: initUpload reserves an empty entry under a
    /// new file id; the multipart POST to /dpi/upload fills it with the part named fname, but only
    /// if the bid field names a reserved id; commitUpload then adds that content to the folder
    /// given by parentId and drops the id. Files and folders are addressed by id, with "0" for the
    /// root; reads answer XML, and rename, move and delete answer a JSON status.
    /// </summary>
    public class ObvoRiaRoutes : IRoutes
    {
        private const long Quota = 2L << 30;
        private const long MaxFileSizeMB = 100;
        private const string Folders = "/dpi/dpi/v1/folder";

        private readonly FileTree _tree = new FileTree();
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>(); // zssid: address
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>(); // auth token: address
        private readonly Dictionary<string, KeyValuePair<string, byte[]>> _uploads = new Dictionary<string, KeyValuePair<string, byte[]>>(); // file id: name and bytes

        public void Handle(Call call)
        {
            string rest, address;
            if (call.Path == "/obvoria/cgi-bin/login.cgi")
            {
                var form = call.Form();
                address = form["addr"] ?? "";
                string password;
                if (!address.Contains("@") || _passwords.TryGetValue(address, out password) && password != form["pass"])
                    call.Json(200, new { Error = "Invalid email address or password" });
                else if (address.EndsWith("@unconfirmed.example", StringComparison.OrdinalIgnoreCase))
                    call.Json(200, new { Error = "Account not confirmed", status = "unconfirmed" });
                else
                {
                    _passwords[address] = form["pass"];
                    var zssid = Guid.NewGuid().ToString("N");
                    _sessions[zssid] = address;
                    SignedIn(call, address, zssid);
                }
            }
            else if (call.Path == "/obvoria/cgi-bin/checkin.cgi")
            {
                var zssid = Regex.Match(call.Headers["Cookie"] ?? "", "(?:^|[;,] *)zssid=([^;,]*)").Groups[1].Value;
                if (_sessions.TryGetValue(zssid, out address))
                    SignedIn(call, address, zssid);
                else
                    call.Json(200, new { Error = "Not signed in" });
            }
            else if ((rest = call.Tail("/obvoria/s/")) != null)
            {
                var node = _tree.Shared(rest);
                if (node == null)
                    call.Text(404, "Shared link not found");
                else
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if (call.Path == "/dpi/upload")
            {
                var parts = Parts(call);
                KeyValuePair<string, byte[]> bid, file;
                if (parts.TryGetValue("bid", out bid) && parts.TryGetValue("fname", out file) && file.Key != null && _uploads.ContainsKey(Encoding.UTF8.GetString(bid.Value)))
                {
                    _uploads[Encoding.UTF8.GetString(bid.Value)] = file;
                    call.Text(200, "OK");
                }
                else
                    call.Text(400, "No upload for this bid");
            }
            else if (!_tokens.TryGetValue(call.Headers["X-Auth-Token"] ?? "", out address))
                call.Text(401, "Invalid auth token");
            else if (call.Path == "/dpi/dpi/v2/user")
            {
                if (!string.Equals(call.Query["email"], address, StringComparison.OrdinalIgnoreCase))
                    call.Text(404, "No such user");
                else
                    Xml(call, new XElement("user", new XElement("firstname", "Stand-in"), new XElement("lastname", "User"), new XElement("email", address),
                        new XElement("account", new XElement("maxFileDownloads", 100), new XElement("maxFileSize", MaxFileSizeMB)),
                        new XElement("storage", new XElement("currentUsage", _tree.Used), new XElement("storageQuota", Quota - _tree.Used))));
            }
            else if ((rest = call.Tail("/dpi/download/")) != null)
            {
                var node = Node(rest);
                if (node == null || node.IsDir)
                    call.Text(404, "File not found");
                else
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if (call.Path == Folders + "/file/initUpload")
            {
                var fileId = "u" + Guid.NewGuid().ToString("N");
                _uploads[fileId] = new KeyValuePair<string, byte[]>();
                Xml(call, new XElement("upload", new XElement("fileId", fileId), new XElement("uploadUrl", call.BaseUrl + "/dpi/upload")));
            }
            else if (call.Path == Folders + "/file/commitUpload")
            {
                var form = call.Form();
                KeyValuePair<string, byte[]> upload;
                var folder = Node(form["parentId"] ?? "");
                if (!_uploads.TryGetValue(form["fileId"] ?? "", out upload) || upload.Key == null)
                    call.Text(400, "Nothing uploaded for this file id");
                else if (folder == null || !folder.IsDir)
                    call.Text(404, "Folder not found");
                else
                {
                    _uploads.Remove(form["fileId"]);
                    Xml(call, FileXml(call, _tree.Add(folder, upload.Key, false, upload.Value)));
                }
            }
            else if (call.Path == Folders && call.Method == "POST")
            {
                var form = call.Form();
                var folder = form["parentId"] == null ? _tree.Root : Node(form["parentId"]);
                if (folder == null || !folder.IsDir)
                    call.Text(404, "Folder not found");
                else
                    Xml(call, FolderXml(call, _tree.Add(folder, form["name"], true, null), false));
            }
            else if ((rest = call.Tail(Folders + "/file/")) != null)
                Entry(call, rest, false);
            else if ((rest = call.Tail(Folders + "/")) != null)
                Entry(call, rest, true);
        }

        /// <summary>
        /// GET (XML), rename, move or delete (JSON status) of the file or folder "id[/action]".
        /// </summary>
        private void Entry(Call call, string rest, bool isDir)
        {
            var id = rest.Split('/')[0];
            var node = Node(id);
            if (node != null && node.IsDir != isDir)
                node = null;
            if (call.Method == "GET")
                Xml(call, node == null ? new XElement(isDir ? "folder" : "file", Error("404", (isDir ? "Folder " : "File ") + id + " not found")) : isDir ? FolderXml(call, node, true) : FileXml(call, node));
            else if (node == null)
                Status(call, call.Method == "DELETE" ? "File has already been marked as deleted." : "This file has been deleted.");
            else if (node == _tree.Root)
                Status(call, "The root folder can't be changed");
            else if (call.Method == "DELETE")
            {
                _tree.Delete(node);
                Status(call, null);
            }
            else if (rest == id + "/rename")
            {
                _tree.Move(node, node.Parent, call.Query["name"]);
                Status(call, null);
            }
            else if (rest == id + "/move")
            {
                var folder = Node(call.Query["parentId"] ?? "");
                if (folder == null || !folder.IsDir || (folder.Path + "/").StartsWith(node.Path + "/", StringComparison.OrdinalIgnoreCase))
                    Status(call, "Invalid parent folder");
                else
                {
                    _tree.Move(node, folder, node.Name);
                    Status(call, null);
                }
            }
        }

        private void SignedIn(Call call, string address, string zssid)
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = address;
            call.Json(200, new { Profile = new { addr = address, firstName = "Stand-in", lastName = "User" }, authtoken = token, AcctMaxFileSize = MaxFileSizeMB, Success = zssid });
        }

        private static void Xml(Call call, XElement element)
        {
            call.Text(200, element.ToString(), "text/xml");
        }

        /// <summary>
        /// The JSON reply of rename, move and delete: status OK, or the error with its message.
        /// </summary>
        private static void Status(Call call, string error)
        {
            if (error == null)
                call.Json(200, new { status = "OK" });
            else
                call.Json(200, new { status = "ERROR", errorStatus = new { message = error, code = "400" } });
        }

        private static XElement Error(string code, string message)
        {
            return new XElement("errorStatus", new XElement("code", code), new XElement("message", message));
        }

        /// <summary>
        /// The entry with id; the root's is "0".
        /// </summary>
        private FileTree.Node Node(string id)
        {
            return id == "0" ? _tree.Root : _tree.ById(id);
        }

        private object[] Common(FileTree.Node node)
        {
            return new object[]
            {
                new XAttribute("id", node == _tree.Root ? "0" : node.Id),
                new XElement("createdOn", node.Created.ToString("s") + "Z"),
                new XElement("name", node.Name),
                node.Parent == null ? null : new XElement("parentid", node.Parent == _tree.Root ? "0" : node.Parent.Id),
                new XElement("size", node.IsDir ? node.Children.Sum(child => child.Length) : node.Length),
            };
        }

        private XElement FileXml(Call call, FileTree.Node node)
        {
            return new XElement("file", Common(node),
                new XElement("clickableDownloadUrl", call.BaseUrl + "/obvoria/s/" + _tree.Share(node)),
                new XElement("lastUpdatedOn", node.Modified.ToString("s") + "Z"),
                new XElement("downloadUrl", "/download/" + node.Id));
        }

        /// <summary>
        /// A folder; with contents, its files and sub-folders (the counts are those of the lists).
        /// </summary>
        private XElement FolderXml(Call call, FileTree.Node node, bool contents)
        {
            var files = node.Children.Where(child => !child.IsDir).ToArray();
            var folders = node.Children.Where(child => child.IsDir).ToArray();
            return new XElement("folder", Common(node),
                new XElement("fileCount", files.Length),
                contents ? new XElement("files", files.Select(file => FileXml(call, file))) : null,
                new XElement("folderCount", folders.Length),
                contents ? new XElement("folders", folders.Select(folder => FolderXml(call, folder, false))) : null,
                new XElement("type", "folder"),
                new XElement("updatedOn", node.Modified.ToString("s") + "Z"));
        }

        /// <summary>
        /// The parts of a multipart/form-data body by name: the file name (null for a field) and bytes.
        /// </summary>
        private static Dictionary<string, KeyValuePair<string, byte[]>> Parts(Call call)
        {
            var parts = new Dictionary<string, KeyValuePair<string, byte[]>>();
            var boundary = Regex.Match(call.Headers["Content-Type"] ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            var latin1 = Encoding.GetEncoding(28591); // one char a byte
            foreach (var part in latin1.GetString(call.Body).Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
            {
                var headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (boundary.Length == 0 || headEnd < 0)
                    continue; // the closing "--"
                var head = Encoding.UTF8.GetString(latin1.GetBytes(part.Substring(0, headEnd)));
                var file = Regex.Match(head, "filename=\"([^\"]*)\"");
                parts[Regex.Match(head, "; *name=\"([^\"]*)\"").Groups[1].Value] = new KeyValuePair<string, byte[]>(
                    file.Success ? file.Groups[1].Value : null, latin1.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 6)));
            }
            return parts;
        }
    }
}
