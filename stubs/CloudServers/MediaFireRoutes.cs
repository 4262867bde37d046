// Stands in for MediaFire's servers (API 1.x, response_format=json), as CloudStorageService.MediaFire
// calls them:
//   /mediafire/www/api/...   www.mediafire.com: user, folder, file and upload calls (16 routes
//                            for the client's 17 calls)
//   /mediafire/www/file/...  the download links that file/get_links gives out (direct and normal)
// One account, Email/Password below; get_session_token gives a session token that every other API
// call must carry. The SHA1 signature and the SHA-256 hashes are accepted unchecked. Errors are
// {"response":{"error":code,"message":...}} with status 400, in the codes and words the client maps.
// No reply can keep the client waiting: uploads are done when their last byte arrives (poll_upload
// answers status 99 at once), listings give a chunk_size above 0, pre_upload gives either
// resumable_upload (with at least one unit, its bitmap covering every unit and never the last one
// while an earlier one is missing) or the quickkey of the same file already in the folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace CloudServers
{
    public class MediaFireRoutes : IRoutes
    {
        public const string Email = "user@127.0.0.1", Password = "stand-in";
        private const long Quota = 10L << 30, MaxUpload = 200L << 20, UnitSize = 1L << 20;
        private const int ChunkSize = 2; // small, so that a few entries take several chunks
        private static readonly char[] RefusedCharacters = "/\\:*?\"<>|".ToCharArray();

        private readonly FileTree _tree = new FileTree();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, FileTree.Node> _polls = new Dictionary<string, FileTree.Node>(); // upload key: the file, null while unfinished
        private readonly Dictionary<string, byte[][]> _partials = new Dictionary<string, byte[][]>(); // units received, by the file's hash

        public void Handle(Call call)
        {
            var q = call.Query;
            var api = call.Tail("/www/api/");
            var download = call.Tail("/www/file/");
            FileTree.Node node, folder;
            if (download != null)
            {
                node = _tree.ById(download.Split('/')[0]);
                if (node != null && !node.IsDir)
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if (api == null)
                return;
            else if (api == "user/get_session_token.php")
            {
                if (!string.Equals(q["email"], Email, StringComparison.OrdinalIgnoreCase) || q["password"] != Password)
                    Error(call, 107, "The Credentials you entered are invalid");
                else
                {
                    var token = Guid.NewGuid().ToString("N");
                    _tokens.Add(token);
                    Ok(call, api, "session_token", token);
                }
            }
            else if (q["session_token"] == null)
                Error(call, 104, "Session Token is missing");
            else if (!_tokens.Contains(q["session_token"]))
                Error(call, 105, "The supplied Session Token is expired or invalid");
            else if (api == "user/get_info.php")
                Ok(call, api, "user_info", new
                {
                    email = Email,
                    first_name = "Stand-in",
                    last_name = "User",
                    display_name = "Stand-in User",
                    location = "US",
                    premium = "No",
                    storage_limit = Quota,
                    used_storage_size = _tree.Used,
                    max_upload_size = MaxUpload,
                });
            else if (api == "folder/get_info.php")
            {
                if ((node = Found(call, q["folder_key"], true, true)) != null)
                    Ok(call, api, "folder_info", Info(node));
            }
            else if (api == "folder/get_content.php")
            {
                if ((node = Found(call, q["folder_key"], true, true)) == null)
                    return;
                var files = q["content_type"] == "files";
                var chunk = int.Parse(q["chunk"] ?? "1");
                var content = new Dictionary<string, object> { { "chunk_size", ChunkSize }, { "chunk_number", chunk }, { "content_type", q["content_type"] } };
                content[files ? "files" : "folders"] = node.Children.Where(child => child.IsDir != files).Skip((chunk - 1) * ChunkSize).Take(ChunkSize).Select(Info).ToArray();
                Ok(call, api, "folder_content", content);
            }
            else if (api == "folder/create.php")
            {
                var name = q["foldername"];
                if ((folder = Found(call, q["parent_key"], true, true)) != null && Valid(call, name))
                {
                    node = _tree.Add(folder, name, true, null);
                    Ok(call, api, "folder_key", node.Id, "name", name, "created", Date(node), "parent_folderkey", Key(folder));
                }
            }
            else if (api == "folder/update.php" || api == "file/update.php")
            {
                var isDir = api.StartsWith("folder");
                var name = q[isDir ? "foldername" : "filename"];
                if ((node = Found(call, q[isDir ? "folder_key" : "quick_key"], isDir, false)) != null && Valid(call, name))
                {
                    _tree.Move(node, node.Parent, name);
                    Ok(call, api);
                }
            }
            else if (api == "folder/move.php" || api == "file/move.php")
            {
                var isDir = api.StartsWith("folder");
                if ((node = Found(call, q[isDir ? "folder_key_src" : "quick_key"], isDir, false)) == null
                    || (folder = Found(call, q[isDir ? "folder_key_dst" : "folder_key"], true, true)) == null)
                    return;
                for (var above = folder; above != null; above = above.Parent)
                    if (above == node)
                    {
                        Error(call, 114, "A folder can't be moved into itself");
                        return;
                    }
                _tree.Move(node, folder, node.Name);
                Ok(call, api);
            }
            else if (api == "folder/delete.php" || api == "file/delete.php")
            {
                var isDir = api.StartsWith("folder");
                if ((node = Found(call, q[isDir ? "folder_key" : "quick_key"], isDir, false)) != null)
                {
                    _tree.Delete(node);
                    Ok(call, api);
                }
            }
            else if (api == "file/get_info.php")
            {
                if ((node = Found(call, q["quick_key"], false, false)) != null)
                    Ok(call, api, "file_info", Info(node));
            }
            else if (api == "file/get_links.php")
            {
                // Each asked key gets its own entry; an unknown key's entry carries the error.
                node = Node(q["quick_key"], false, false);
                // The whole quick_key value is looked up as one key, so a comma-separated list,
                // which MediaFire answers key by key, gets a single error entry; normal_download
                // here gives the bytes themselves, just as direct_download does, where MediaFire's
                // normal link leads to a download page.
                var link = node == null ? null : call.BaseUrl + "/www/file/" + node.Id + "/" + Uri.EscapeDataString(node.Name);
                Ok(call, api, "links", new[] { node == null
                    ? (object)new { quickkey = q["quick_key"], error = "Invalid QuickKey" }
                    : new { quickkey = node.Id, normal_download = link, direct_download = link } });
            }
            else if (api == "upload/pre_upload.php")
            {
                if ((folder = Found(call, q["upload_folder_key"], true, true)) == null)
                    return;
                var hash = q["hash"];
                var same = folder.Children.FirstOrDefault(child => !child.IsDir && child.Name == q["filename"] && Hash(child.Data) == hash);
                if (same != null)
                {
                    Ok(call, api, "quickkey", same.Id);
                    return;
                }
                var units = Units(hash, long.Parse(q["size"]));
                // The client sends the missing units in order and ends with the last one, so the
                // last is never reported while an earlier one is missing (it would send forever).
                var words = new int[(units.Length + 15) / 16];
                for (var i = 0; i < units.Length - 1; i++)
                    if (units[i] != null)
                        words[i / 16] |= 1 << (i % 16);
                Ok(call, api, "resumable_upload", new { all_units_ready = "no", number_of_units = units.Length, unit_size = UnitSize, bitmap = new { count = words.Length, words } });
            }
            else if (api == "upload/upload.php")
            {
                // Unknown targets are refused in the doupload result, with the not-found code.
                folder = Node(q["uploadkey"], true, true);
                var quickKey = q["quickkey"];
                var existing = quickKey == null ? null : Node(quickKey, false, false);
                var name = Uri.UnescapeDataString(call.Headers["x-filename"] ?? "");
                var key = Guid.NewGuid().ToString("N").Substring(0, 11);
                if (folder == null || quickKey != null && existing == null)
                    Ok(call, api, "doupload", new { result = -203 });
                else if (Valid(call, name))
                {
                    var data = call.Body;
                    if (call.Headers["x-unit-id"] != null)
                    {
                        var hash = call.Headers["x-filehash"];
                        var units = Units(hash, long.Parse(call.Headers["x-filesize"]));
                        units[int.Parse(call.Headers["x-unit-id"])] = data;
                        data = units.Contains(null) ? null : units.SelectMany(unit => unit).ToArray();
                        if (data != null)
                            _partials.Remove(hash);
                    }
                    _polls[key] = data == null ? null : existing == null ? _tree.Add(folder, name, false, data) : Written(existing, data);
                    Ok(call, api, "doupload", new { result = 0, key });
                }
            }
            else if (api == "upload/poll_upload.php")
            {
                if (!_polls.TryGetValue(q["key"] ?? "", out node) || node == null)
                    Ok(call, api, "doupload", new { result = "-20", status = "99", description = "Unknown or unfinished upload key", fileerror = "" });
                else
                    Ok(call, api, "doupload", new { result = "0", status = "99", description = "No more requests for this key", fileerror = "", quickkey = node.Id, filename = node.Name, created = Date(node), size = node.Length.ToString() });
            }
        }

        /// <summary>
        /// {"response":{"action":..., names[0]:values[0], ..., "result":"Success"}}
        /// </summary>
        private static void Ok(Call call, string api, params object[] namesAndValues)
        {
            var response = new Dictionary<string, object> { { "action", api.Replace(".php", "") } };
            for (var i = 0; i < namesAndValues.Length; i += 2)
                response[(string)namesAndValues[i]] = namesAndValues[i + 1];
            response["result"] = "Success";
            call.Json(200, new { response });
        }

        private static void Error(Call call, int code, string message)
        {
            call.Json(400, new { response = new { action = call.Tail("/www/api/").Replace(".php", ""), message, error = code, result = "Error" } });
        }

        /// <summary>
        /// The folder (isDir) or file that key names; "myfiles" is the root where rootToo.
        /// </summary>
        private FileTree.Node Node(string key, bool isDir, bool rootToo)
        {
            var node = rootToo && key == "myfiles" ? _tree.Root : _tree.ById(key ?? "");
            return node == null || node.IsDir != isDir || node == _tree.Root && !rootToo ? null : node;
        }

        /// <summary>
        /// As Node, or null after replying the unknown-key error.
        /// </summary>
        private FileTree.Node Found(Call call, string key, bool isDir, bool rootToo)
        {
            var node = Node(key, isDir, rootToo);
            if (node == null)
                Error(call, isDir ? 112 : 110, isDir ? "Unknown or Invalid FolderKey" : "Unknown or Invalid QuickKey");
            return node;
        }

        private static bool Valid(Call call, string name)
        {
            if (!string.IsNullOrWhiteSpace(name) && name.IndexOfAny(RefusedCharacters) < 0)
                return true;
            Error(call, 118, "The File Name specified is invalid");
            return false;
        }

        private byte[][] Units(string hash, long size)
        {
            byte[][] units;
            if (!_partials.TryGetValue(hash, out units))
                _partials[hash] = units = new byte[Math.Max(1, (size + UnitSize - 1) / UnitSize)][];
            return units;
        }

        private FileTree.Node Written(FileTree.Node file, byte[] data)
        {
            _tree.Write(file, data);
            return file;
        }

        private string Key(FileTree.Node node)
        {
            return node == _tree.Root ? "myfiles" : node.Id;
        }

        private static string Date(FileTree.Node node)
        {
            return node.Created.ToString("s") + "Z";
        }

        private static string Hash(byte[] data)
        {
            return string.Concat(SHA256.Create().ComputeHash(data ?? new byte[0]).Select(b => b.ToString("x2")));
        }

        private object Info(FileTree.Node node)
        {
            if (node.IsDir)
                return new { folderkey = Key(node), name = node == _tree.Root ? "myfiles" : node.Name, created = Date(node) };
            // filetype is "document" for every file here; MediaFire reports the kind the file is,
            // such as image or video.
            return new { quickkey = node.Id, filename = node.Name, created = Date(node), size = node.Length, filetype = "document" };
        }
    }
}
