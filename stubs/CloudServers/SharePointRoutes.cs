// Stands in for a SharePoint site and SharePoint Online's sign-in, as CloudStorageService.SharePoint
// calls them:
//   /sharepoint/site/_vti_bin/Lists.asmx      SOAP 1.1 by the body's operation: GetListCollection, GetList,
//                                             AddList, DeleteList, GetListItems (Folder, FileLeafRef query,
//                                             paging), UpdateListItems (New folder, Update = rename, Move, Delete)
//   /sharepoint/site/_vti_bin/usergroup.asmx  SOAP: GetUserInfo
//   /sharepoint/site/<escaped path>           GET, HEAD and PUT of the libraries' files
//   /sharepoint/site/_forms/default.aspx      Online: takes the token service's token, sets FedAuth and rtFa
//   /sharepoint/login/extSTS.srf              Online: the security token service (grants at once)
// The site is the web /sharepoint/site; its document libraries are the top folders of its FileTree.
// Windows sign-in (NTLM) binds to the connection. Here the client's NetworkCredential arrives as Basic
// "DOMAIN\user:password" for the one account STANDIN\user, password "secret", and a HEAD that signed in
// leaves its client signed in for its next request (the client uploads with a HEAD, then an unbuffered
// PUT, which Mono may send on another of its pooled connections). Online requests carry a FedAuth cookie given out here. Else: 401.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CloudServers
{
    /// <summary>
    /// Answers SOAP, file and sign-in calls for one web over a single FileTree whose top folders
    /// are the document libraries, each registered in _lists under a braced upper-case GUID list
    /// id. Handle recomputes the web path from the base URL on every call. It answers the token
    /// service and the sign-in form with no user check, and replies 401 with a Basic challenge to
    /// any other site path whose User check fails. User first removes any sign-in an earlier HEAD
    /// left for the calling client. It then takes the user from Basic credentials, else from the
    /// FedAuth cookie, else from that earlier sign-in, and keeps the user for the client again only
    /// when the current request is a HEAD. Lists.asmx calls are chosen by the local name of the
    /// first element inside the SOAP Body, and all replies and faults are built as strings inside
    /// one envelope.
    /// </summary>
    public class SharePointRoutes : IRoutes
    {
        private const string Account = "STANDIN\\user", Password = "secret";
        private const string Lists = "http://schemas.microsoft.com/sharepoint/soap/";
        private static readonly char[] RefusedCharacters = "~\"#%&*:<>?/\\{|}".ToCharArray();

        private readonly FileTree _tree = new FileTree();
        private readonly Dictionary<string, FileTree.Node> _lists = new Dictionary<string, FileTree.Node>(); // libraries by list id
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>(); // the token service's, to their user
        private readonly Dictionary<string, string> _fedAuth = new Dictionary<string, string>(); // cookies to their user
        private readonly Dictionary<string, string> _signedIn = new Dictionary<string, string>(); // clients to their user
        private string _web;

        public SharePointRoutes()
        {
            // Started on its own, the tree's sample folder is a library too.
            foreach (var samples in _tree.Root.Children.ToList())
                _lists["{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"] = samples;
            AddLibrary("Documents");
        }

        public void Handle(Call call)
        {
            string path, user;
            _web = new Uri(call.BaseUrl).AbsolutePath + "/site";
            if (call.Path == "/login/extSTS.srf")
                IssueToken(call);
            else if ((path = call.Tail("/site/")) == null)
                return;
            else if (path == "_forms/default.aspx")
                SignIn(call);
            else if ((user = User(call)) == null)
            {
                call.Text(401, "401 UNAUTHORIZED");
                call.ReplyHeaders["WWW-Authenticate"] = "Basic realm=\"SharePoint\"";
            }
            else if (path == "_vti_bin/Lists.asmx")
                ListsService(call, Operation(call));
            else if (path == "_vti_bin/usergroup.asmx")
            {
                var op = Operation(call);
                // Apart from LoginName, this user record is fixed (ID 1, one SID, one email, site
                // admin), whereas a real site returns the stored attributes of the account it
                // looks up.
                if (string.Equals(Arg(op, "userLoginName"), user, StringComparison.OrdinalIgnoreCase))
                    Soap(call, Lists + "directory/", "GetUserInfo", "<GetUserInfo><User ID=\"1\" Sid=\"S-1-5-21-1-1-1-1000\" Name=\"user\" LoginName=\"" + Escape(user) + "\" Email=\"user@127.0.0.1\" Notes=\"\" IsSiteAdmin=\"True\" IsDomainGroup=\"False\" Flags=\"0\" /></GetUserInfo>");
                else
                    Fault(call, "0x80131600", "User cannot be found.");
            }
            else
                Files(call, path);
        }

        /// <summary>
        /// The signed-in user of the call, or null.
        /// </summary>
        private string User(Call call)
        {
            string user;
            var signedIn = _signedIn.TryGetValue(call.Client, out user);
            _signedIn.Remove(call.Client);
            var authorization = call.Headers["Authorization"] ?? "";
            var fedAuth = Regex.Match(call.Headers["Cookie"] ?? "", "FedAuth=([^;]*)");
            if (authorization.StartsWith("Basic "))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
                user = string.Equals(pair[0], Account, StringComparison.OrdinalIgnoreCase) && pair.Length == 2 && pair[1] == Password ? Account : null;
            }
            else if (fedAuth.Success)
                _fedAuth.TryGetValue(fedAuth.Groups[1].Value, out user);
            else if (!signedIn)
                user = null;
            if (user != null && call.Method == "HEAD")
                _signedIn[call.Client] = user;
            return user;
        }

        private void IssueToken(Call call)
        {
            var envelope = XDocument.Parse(Encoding.UTF8.GetString(call.Body));
            var token = "t=" + Guid.NewGuid().ToString("N");
            _tokens[token] = envelope.Descendants().First(e => e.Name.LocalName == "Username").Value;
            var now = DateTime.UtcNow;
            call.Text(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?><S:Envelope xmlns:S=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"><S:Body><wst:RequestSecurityTokenResponse><wst:TokenType>urn:passport:compact</wst:TokenType>" +
                "<wst:Lifetime><wsu:Created>" + now.ToString("s") + "Z</wsu:Created><wsu:Expires>" + now.AddHours(1).ToString("s") + "Z</wsu:Expires></wst:Lifetime>" +
                "<wst:RequestedSecurityToken><wsse:BinarySecurityToken Id=\"Compact0\">" + token + "</wsse:BinarySecurityToken></wst:RequestedSecurityToken></wst:RequestSecurityTokenResponse></S:Body></S:Envelope>", "application/soap+xml; charset=utf-8");
        }

        private void SignIn(Call call)
        {
            string user;
            if (!_tokens.TryGetValue(Encoding.UTF8.GetString(call.Body), out user))
            {
                call.Text(403, "403 FORBIDDEN");
                return;
            }
            var fedAuth = Guid.NewGuid().ToString("N");
            _fedAuth[fedAuth] = user;
            call.Redirect(call.BaseUrl + "/site/");
            call.ReplyHeaders.Add("Set-Cookie", "FedAuth=" + fedAuth + "; path=/; secure; HttpOnly");
            call.ReplyHeaders.Add("Set-Cookie", "rtFa=" + Guid.NewGuid().ToString("N") + "; path=/; secure; HttpOnly");
        }

        private void ListsService(Call call, XElement op)
        {
            var library = op.Name.LocalName == "GetListCollection" || op.Name.LocalName == "AddList" ? null : Library(Arg(op, "listName"));
            switch (op.Name.LocalName)
            {
                case "GetListCollection":
                    Soap(call, Lists, "GetListCollection", "<Lists>" + string.Concat(_lists.Values.Select(List)) + "</Lists>");
                    return;
                case "AddList":
                    var name = Arg(op, "listName");
                    if (name.Length == 0 || name.IndexOfAny(RefusedCharacters) >= 0 || _tree.Child(_tree.Root, name) != null)
                        Fault(call, "0x81020012", "A list, survey, discussion board, or document library with the specified title already exists in this Web site, or the title is not valid.");
                    else
                        Soap(call, Lists, "AddList", List(AddLibrary(name)));
                    return;
            }
            if (library == null)
                Fault(call, "0x82000006", "List does not exist. The page you selected contains a list that does not exist.");
            else if (op.Name.LocalName == "GetList")
                Soap(call, Lists, "GetList", List(library));
            else if (op.Name.LocalName == "DeleteList")
            {
                _lists.Remove(ListId(library));
                _tree.Delete(library);
                Soap(call, Lists, "DeleteList", null);
            }
            else if (op.Name.LocalName == "GetListItems")
            {
                // The folder is a web-relative path in the library; the query may ask for one name.
                var folderPath = Arg(op, "Folder");
                var folder = string.IsNullOrEmpty(folderPath) ? library : _tree.Find(folderPath);
                if (folder == null || !folder.IsDir || !Within(folder, library, true))
                    folder = null;
                var name = Arg(op, "Value");
                var rows = (folder == null ? new List<FileTree.Node>() : folder.Children).Where(node => name == null || string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase));
                var position = Regex.Match(op.Descendants().Where(e => e.Name.LocalName == "Paging").Select(e => (string)e.Attribute("ListItemCollectionPositionNext")).FirstOrDefault() ?? "", "p_ID=(\\d+)");
                if (position.Success)
                    rows = rows.SkipWhile(node => node.Id != position.Groups[1].Value).Skip(1);
                var limit = int.Parse(Arg(op, "rowLimit") ?? "100");
                var page = rows.Take(limit + 1).ToList();
                var next = page.Count > limit ? " ListItemCollectionPositionNext=\"Paged=TRUE&amp;p_ID=" + page[limit - 1].Id + "\"" : "";
                page = page.Take(limit).ToList();
                Soap(call, Lists, "GetListItems", "<listitems xmlns:rs=\"urn:schemas-microsoft-com:rowset\" xmlns:z=\"#RowsetSchema\"><rs:data ItemCount=\"" + page.Count + "\"" + next + ">" + string.Concat(page.Select(Row)) + "</rs:data></listitems>");
            }
            else if (op.Name.LocalName == "UpdateListItems")
                Soap(call, Lists, "UpdateListItems", "<Results>" + string.Concat(op.Descendants().Where(e => e.Name.LocalName == "Method").Select(method => Update(library, method))) + "</Results>");
            else
                Fault(call, "0x80004005", "Unknown operation " + op.Name.LocalName);
        }

        /// <summary>
        /// One Method of an UpdateListItems batch, done, as its Result.
        /// </summary>
        private string Update(FileTree.Node library, XElement method)
        {
            var fields = method.Elements().Where(e => e.Name.LocalName == "Field").ToDictionary(e => (string)e.Attribute("Name"), e => e.Value);
            var cmd = (string)method.Attribute("Cmd");
            var result = "<Result ID=\"" + Escape((string)method.Attribute("ID") + "," + cmd) + "\">";
            var node = cmd == "New" ? null : cmd == "Move" ? _tree.Find(fields["FileRef"]) : _tree.ById(fields["ID"]);
            if (cmd != "New" && (node == null || !Within(node, library, false)))
                return result + Error("0x81020016", "Item does not exist. It may have been deleted by another user.");
            string name;
            FileTree.Node folder;
            if (cmd == "Delete")
            {
                _tree.Delete(node);
                return result + "<ErrorCode>0x00000000</ErrorCode></Result>";
            }
            else if (cmd == "New" && fields["FSObjType"] == "1")
            {
                // BaseName is the new folder's path in the library.
                var path = fields["BaseName"].Trim('/');
                name = path.Substring(path.LastIndexOf('/') + 1);
                folder = _tree.Find(library.Path + "/" + path.Substring(0, Math.Max(path.LastIndexOf('/'), 0)));
                if (folder == null || !folder.IsDir)
                    return result + Error("0x81020020", "The folder does not exist.");
            }
            else if (cmd == "Move")
            {
                // FileRef and MoveNewUrl are the item's site paths, before and after.
                var path = fields["MoveNewUrl"].Trim('/');
                name = path.Substring(path.LastIndexOf('/') + 1);
                folder = _tree.Find(path.Substring(0, Math.Max(path.LastIndexOf('/'), 0)));
                if (folder == null || !folder.IsDir || !_lists.Values.Any(list => Within(folder, list, true)))
                    return result + Error("0x81020020", "The folder does not exist.");
            }
            else if (cmd == "Update")
            {
                // A file's BaseName leaves out its extension, which it keeps.
                folder = node.Parent;
                name = fields["BaseName"] + (node.IsDir || node.Name.LastIndexOf('.') < 0 ? "" : node.Name.Substring(node.Name.LastIndexOf('.')));
            }
            else
                return result + Error("0x80004005", "The command is not supported.");
            if (name.Length == 0 || name.IndexOfAny(RefusedCharacters) >= 0)
                return result + Error("0x81020073", "The file or folder name contains characters that are not permitted. Please use a different name.");
            var existing = _tree.Child(folder, name);
            if (existing != null && existing != node)
                return result + Error("0x8107090d", "A file or folder with the name " + name + " already exists.");
            if (node == null)
                node = _tree.Add(folder, name, true, null);
            else
                _tree.Move(node, folder, name);
            return result + "<ErrorCode>0x00000000</ErrorCode><ID />" + Row(node) + "</Result>";
        }

        private void Files(Call call, string path)
        {
            var node = _tree.Find(path);
            var library = _lists.Values.FirstOrDefault(list => node != null && Within(node, list, false));
            if (call.Method == "GET" || call.Method == "HEAD")
            {
                if (library == null || node.IsDir)
                    call.Text(404, "404 NOT FOUND");
                else
                    call.Reply(200, "application/octet-stream", node.Data);
            }
            else if (call.Method == "PUT")
            {
                var slash = path.LastIndexOf('/');
                var folder = slash < 0 ? null : _tree.Find(path.Substring(0, slash));
                var name = path.Substring(slash + 1);
                if (folder == null || !folder.IsDir || !_lists.Values.Any(list => Within(folder, list, true)) || (node != null && node.IsDir))
                    call.Text(409, "409 CONFLICT");
                else if (name.Length == 0 || name.IndexOfAny(RefusedCharacters) >= 0)
                    call.Text(400, "400 BAD REQUEST");
                else if (node == null)
                {
                    _tree.Add(folder, name, false, call.Body);
                    call.Text(201, "");
                }
                else
                {
                    _tree.Write(node, call.Body);
                    call.Text(200, "");
                }
            }
        }

        private FileTree.Node AddLibrary(string name)
        {
            var library = _tree.Add(_tree.Root, name, true, null);
            _lists["{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"] = library;
            return library;
        }

        /// <summary>
        /// The library named by its list id or its title, or null.
        /// </summary>
        private FileTree.Node Library(string listName)
        {
            FileTree.Node library;
            return _lists.TryGetValue(listName ?? "", out library) ? library : _lists.Values.FirstOrDefault(list => string.Equals(list.Name, listName, StringComparison.OrdinalIgnoreCase));
        }

        private string ListId(FileTree.Node library)
        {
            return _lists.First(list => list.Value == library).Key;
        }

        private static bool Within(FileTree.Node node, FileTree.Node library, bool orSame)
        {
            for (var parent = orSame ? node : node.Parent; parent != null; parent = parent.Parent)
                if (parent == library)
                    return true;
            return false;
        }

        private string List(FileTree.Node library)
        {
            return "<List DocTemplateUrl=\"\" DefaultViewUrl=\"" + Escape(_web + library.Path + "/Forms/AllItems.aspx") + "\" ID=\"" + ListId(library) + "\" Title=\"" + Escape(library.Name) + "\" Description=\"\" BaseType=\"1\" ServerTemplate=\"101\"" +
                " Created=\"" + library.Created.ToString("yyyyMMdd HH:mm:ss") + "\" Modified=\"" + library.Modified.ToString("yyyyMMdd HH:mm:ss") + "\" WebFullUrl=\"" + Escape(_web) + "\" />";
        }

        /// <summary>
        /// An item as a rowset row; its fields are "ID;#value" pairs, its FileRef server-relative.
        /// </summary>
        private string Row(FileTree.Node node)
        {
            var id = node.Id + ";#";
            return "<z:row xmlns:z=\"#RowsetSchema\" ows_ID=\"" + node.Id + "\" ows_FSObjType=\"" + id + (node.IsDir ? "1" : "0") + "\" ows_FileRef=\"" + id + Escape(_web.TrimStart('/') + node.Path) + "\" ows_FileLeafRef=\"" + id + Escape(node.Name) +
                "\" ows_Created_x0020_Date=\"" + id + node.Created.ToString("yyyy-MM-dd HH:mm:ss") + "\" ows_Last_x0020_Modified=\"" + id + node.Modified.ToString("yyyy-MM-dd HH:mm:ss") + "\"" + (node.IsDir ? "" : " ows_FileSizeDisplay=\"" + node.Length + "\"") + " />";
        }

        private static string Error(string code, string text)
        {
            return "<ErrorCode>" + code + "</ErrorCode><ErrorText>" + Escape(text) + "</ErrorText></Result>";
        }

        private static XElement Operation(Call call)
        {
            return XDocument.Parse(Encoding.UTF8.GetString(call.Body)).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        }

        /// <summary>
        /// The text of op's first element named name, at any depth, or null.
        /// </summary>
        private static string Arg(XElement op, string name)
        {
            return op.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value.Trim()).FirstOrDefault();
        }

        private static string Escape(string text)
        {
            return SecurityElement.Escape(text);
        }

        private static void Soap(Call call, string ns, string op, string result)
        {
            Envelope(call, 200, "<" + op + "Response xmlns=\"" + ns + "\">" + (result == null ? "" : "<" + op + "Result>" + result + "</" + op + "Result>") + "</" + op + "Response>");
        }

        private static void Fault(Call call, string code, string text)
        {
            Envelope(call, 500, "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown.</faultstring><detail>" +
                "<errorstring xmlns=\"" + Lists + "\">" + Escape(text) + "</errorstring><errorcode xmlns=\"" + Lists + "\">" + code + "</errorcode></detail></soap:Fault>");
        }

        private static void Envelope(Call call, int status, string body)
        {
            call.Text(status, "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>" + body + "</soap:Body></soap:Envelope>", "text/xml; charset=utf-8");
        }
    }
}
