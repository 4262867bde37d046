// Stands in for SugarSync's XML API server (api.sugarsync.com), as CloudStorageService.SugarSync
// calls it:
//   /sugarsync/api  app-authorization (refresh token) and authorization (access token), both given
//                   in the Location header; user; the sync folders; folder/{id}[/contents];
//                   file/{id}[/data]
//   /sugarsync/www  public links (pf/{token})
// One account: user@127.0.0.1, password "secret"; the application's keys are not checked. The
// replies keep the element order that the client's DataContract shapes read. Ids are ":sc:1:<n>";
// a deleted entry moves into the Deleted Files collection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace CloudServers
{
    public class SugarSyncRoutes : IRoutes
    {
        private const string Email = "user@127.0.0.1", Password = "secret", IdPrefix = ":sc:1:";
        private const long Quota = 2L << 30;
        private const int PageSize = 4; // small, so that listings take several pages

        private readonly FileTree _tree = new FileTree();
        private readonly FileTree.Node _magicBriefcase, _webArchive, _mobilePhotos, _deleted;
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();
        private readonly Dictionary<FileTree.Node, string> _publicLinks = new Dictionary<FileTree.Node, string>();

        /// <summary>
        /// The tree's root holds the sync folders: the three special ones and a computer's folder.
        /// </summary>
        public SugarSyncRoutes()
        {
            _magicBriefcase = _tree.Add(_tree.Root, "Magic Briefcase", true, null);
            _webArchive = _tree.Add(_tree.Root, "Web Archive", true, null);
            _mobilePhotos = _tree.Add(_tree.Root, "Mobile Photos", true, null);
            _tree.Add(_tree.Root, "My Documents", true, null);
            _deleted = _tree.Add(null, "Deleted Files", true, null);
        }

        public void Handle(Call call)
        {
            string rest;
            if (call.Method == "POST" && call.Path == "/api/app-authorization")
            {
                var body = Body(call);
                if ((string)body.Element("username") == Email && (string)body.Element("password") == Password)
                    Created(call, NewToken(call, "/api/app-authorization/", _refreshTokens));
                else
                    call.Text(401, "Authentication failed");
            }
            else if (call.Method == "POST" && call.Path == "/api/authorization")
            {
                if (!_refreshTokens.Contains((string)Body(call).Element("refreshToken") ?? ""))
                    call.Text(401, "Authentication failed");
                else
                {
                    var token = NewToken(call, "/api/authorization/", _accessTokens);
                    // The expiration sent here is an hour ahead, but this stub never removes a
                    // token from _accessTokens, so a token it issued stays valid for as long as
                    // the server runs; the real service's access tokens expire at the time it
                    // gives.
                    Xml(call, 201, new XElement("authorization", new XElement("expiration", Date(DateTime.UtcNow.AddHours(1))), new XElement("user", call.BaseUrl + "/api/user")));
                    call.ReplyHeaders["Location"] = token;
                }
            }
            else if ((rest = call.Tail("/www/pf/")) != null)
            {
                var node = _tree.Shared(rest);
                if (node == null)
                    call.Text(404, "Not found");
                else
                    call.Reply(200, "application/octet-stream", node.Data ?? new byte[0]);
            }
            else if (!_accessTokens.Contains(call.Headers["Authorization"] ?? ""))
                call.Text(401, "Authorization required");
            else if (call.Path == "/api/user")
                Xml(call, 200, new XElement("user",
                    new XElement("username", Email),
                    new XElement("nickname", "Stand-in User"),
                    new XElement("quota", new XElement("limit", Quota), new XElement("usage", _tree.Used)),
                    new XElement("syncfolders", call.BaseUrl + "/api/user/1/folders/contents"),
                    new XElement("deleted", Ref(call, _deleted)),
                    new XElement("magicBriefcase", Ref(call, _magicBriefcase)),
                    new XElement("webArchive", Ref(call, _webArchive)),
                    new XElement("mobilePhotos", Ref(call, _mobilePhotos))));
            else if (call.Method == "GET" && call.Path == "/api/user/1/folders/contents")
                Contents(call, _tree.Root);
            else if ((rest = call.Tail("/api/folder/")) != null)
                Folder(call, rest.Split('/'));
            else if ((rest = call.Tail("/api/file/")) != null)
                File(call, rest.Split('/'));
        }

        private void Folder(Call call, string[] parts)
        {
            var folder = Find(call, parts[0], true);
            if (folder == null || parts.Length > 1 && (parts[1] != "contents" || call.Method != "GET"))
                return;
            if (parts.Length > 1)
                Contents(call, folder);
            else if (call.Method == "POST")
            {
                // A <file> or a <folder> with its displayName.
                var body = Body(call);
                var isDir = body.Name == "folder";
                Created(call, Ref(call, _tree.Add(folder, (string)body.Element("displayName"), isDir, isDir ? null : new byte[0])));
            }
            else
                Entry(call, folder);
        }

        private void File(Call call, string[] parts)
        {
            var file = Find(call, parts[0], false);
            if (file == null || parts.Length > 1 && parts[1] != "data")
                return;
            if (parts.Length == 1)
                Entry(call, file);
            else if (call.Method == "GET")
                call.Reply(200, "application/octet-stream", file.Data);
            else if (call.Method == "PUT")
            {
                _tree.Write(file, call.Body);
                call.Text(204, "");
            }
        }

        /// <summary>
        /// A file's or folder's details (GET), update (PUT: displayName, parent, publicLink) or
        /// delete (DELETE).
        /// </summary>
        private void Entry(Call call, FileTree.Node node)
        {
            if (call.Method == "GET")
                Xml(call, 200, Details(call, node));
            else if (call.Method == "PUT")
            {
                var body = Body(call);
                var parent = (string)body.Element("parent");
                var folder = parent == null ? node.Parent : Find(call, parent.Substring(parent.LastIndexOf('/') + 1), true);
                if (folder == null)
                    return;
                _tree.Move(node, folder, (string)body.Element("displayName") ?? node.Name);
                if (body.Element("publicLink") != null)
                    _publicLinks[node] = call.BaseUrl + "/www/pf/" + _tree.Share(node);
                call.Text(204, "");
            }
            else if (call.Method == "DELETE")
            {
                _tree.Move(node, _deleted, node.Name);
                call.Text(204, "");
            }
        }

        /// <summary>
        /// One page of the folder's contents (folders first), from the query's start.
        /// </summary>
        private void Contents(Call call, FileTree.Node folder)
        {
            // Only the start query parameter is read; a max parameter, which the real API takes to
            // size a page, is ignored here, and every page holds at most PageSize entries.
            var start = int.Parse(call.Query["start"] ?? "0");
            var page = folder.Children.Where(child => child.IsDir).Concat(folder.Children.Where(child => !child.IsDir)).Skip(start).Take(PageSize).ToList();
            Xml(call, 200, new XElement("collectionContents",
                new XAttribute("start", start), new XAttribute("hasMore", start + page.Count < folder.Children.Count), new XAttribute("end", start + page.Count - 1),
                page.Select(node => node.IsDir
                    ? new XElement("collection", new XElement("displayName", node.Name), new XElement("ref", Ref(call, node)), new XElement("contents", Ref(call, node) + "/contents"))
                    : new XElement("file", new XElement("displayName", node.Name), new XElement("ref", Ref(call, node)), new XElement("size", node.Length),
                        new XElement("lastModified", Date(node.Modified)), new XElement("fileData", Ref(call, node) + "/data")))));
        }

        /// <summary>
        /// A top-level collection (or one in no folder) has no parent element.
        /// </summary>
        private XElement Details(Call call, FileTree.Node node)
        {
            string link;
            return new XElement(node.IsDir ? "folder" : "file",
                new XElement("displayName", node.Name),
                new XElement("dsid", IdPrefix.Replace(':', '/') + node.Id),
                new XElement("timeCreated", Date(node.Created)),
                node.Parent == null || node.Parent == _tree.Root ? null : new XElement("parent", Ref(call, node.Parent)),
                node.IsDir ? null : new[] { new XElement("size", node.Length), new XElement("lastModified", Date(node.Modified)) },
                _publicLinks.TryGetValue(node, out link) ? new XElement("publicLink", new XAttribute("enabled", "true"), link) : null);
        }

        /// <summary>
        /// The folder (isDir) or file that id names, or null after replying 404.
        /// </summary>
        private FileTree.Node Find(Call call, string id, bool isDir)
        {
            var node = id.StartsWith(IdPrefix) ? _tree.ById(id.Substring(IdPrefix.Length)) : null;
            if (node == null || node.IsDir != isDir)
            {
                call.Text(404, "Not found");
                return null;
            }
            return node;
        }

        private static string Ref(Call call, FileTree.Node node)
        {
            return call.BaseUrl + (node.IsDir ? "/api/folder/" : "/api/file/") + IdPrefix + node.Id;
        }

        private static string NewToken(Call call, string path, HashSet<string> tokens)
        {
            var token = call.BaseUrl + path + Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return token;
        }

        private static XElement Body(Call call)
        {
            return XElement.Parse(Encoding.UTF8.GetString(call.Body));
        }

        private static void Created(Call call, string location)
        {
            call.Text(201, "");
            call.ReplyHeaders["Location"] = location;
        }

        private static void Xml(Call call, int status, XElement body)
        {
            call.Text(status, body.ToString(), "application/xml; charset=utf-8");
        }

        private static string Date(DateTime date)
        {
            return date.ToString("s") + "Z";
        }
    }
}
