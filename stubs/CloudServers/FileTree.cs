// Part of the cloud servers' stand-in (see CloudServer.cs): a service's files, kept in memory as a
// tree of folders and files, found by path ("/a/b", names compared without case) or by id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudServers
{
    public class FileTree
    {
        public class Node
        {
            public string Id, Name;
            public Node Parent;
            public bool IsDir;
            public byte[] Data;
            public DateTime Created, Modified;
            public readonly List<Node> Children = new List<Node>();

            /// <summary>
            /// "/a/b"; the root's is "".
            /// </summary>
            public string Path
            {
                get { return Parent == null ? "" : Parent.Path + "/" + Name; }
            }

            public long Length
            {
                get { return Data == null ? 0 : Data.Length; }
            }
        }

        private readonly Dictionary<string, Node> _ids = new Dictionary<string, Node>();
        private readonly Dictionary<string, Node> _shares = new Dictionary<string, Node>();
        private int _lastId;
        public readonly Node Root;

        /// <summary>
        /// Set when the stand-in is started on its own (for the examples): each tree then starts
        /// with a little sample content.
        /// </summary>
        public static bool WithSamples;

        public FileTree()
        {
            Root = Add(null, "", true, null);
            if (!WithSamples)
                return;
            var samples = Add(Root, "Samples", true, null);
            Add(samples, "hello.txt", false, System.Text.Encoding.UTF8.GetBytes("Hello from the cloud stand-in.\n"));
            Add(Add(samples, "Notes", true, null), "readme.txt", false, System.Text.Encoding.UTF8.GetBytes("A file in a sub-folder.\n"));
        }

        public Node ById(string id)
        {
            Node node;
            return _ids.TryGetValue(id, out node) ? node : null;
        }

        public Node Child(Node folder, string name)
        {
            return folder.Children.FirstOrDefault(child => string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The entry at path, or null.
        /// </summary>
        public Node Find(string path)
        {
            var node = Root;
            foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if ((node = node.IsDir ? Child(node, name) : null) == null)
                    return null;
            return node;
        }

        /// <summary>
        /// The folder at path, made with its parents where they are missing; null where a file
        /// stands in the way.
        /// </summary>
        public Node MakeFolders(string path)
        {
            var node = Root;
            foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (!(node = Child(node, name) ?? Add(node, name, true, null)).IsDir)
                    return null;
            return node;
        }

        /// <summary>
        /// A new folder or file (data: its bytes) in folder; names are not checked.
        /// </summary>
        public Node Add(Node folder, string name, bool isDir, byte[] data)
        {
            var node = new Node { Id = (++_lastId).ToString(), Name = name, Parent = folder, IsDir = isDir, Data = data, Created = DateTime.UtcNow };
            node.Modified = node.Created;
            _ids[node.Id] = node;
            if (folder != null)
                folder.Children.Add(node);
            return node;
        }

        public void Write(Node file, byte[] data)
        {
            file.Data = data;
            file.Modified = DateTime.UtcNow;
        }

        public void Move(Node node, Node folder, string name)
        {
            node.Parent.Children.Remove(node);
            folder.Children.Add(node);
            node.Parent = folder;
            node.Name = name;
            node.Modified = DateTime.UtcNow;
        }

        public void Delete(Node node)
        {
            node.Parent.Children.Remove(node);
            foreach (var gone in All(node))
                _ids.Remove(gone.Id);
        }

        /// <summary>
        /// A token that names node in a shared link; the same for every call.
        /// </summary>
        public string Share(Node node)
        {
            var token = "s" + node.Id;
            _shares[token] = node;
            return token;
        }

        /// <summary>
        /// The entry a shared link names, or null once it is deleted.
        /// </summary>
        public Node Shared(string token)
        {
            Node node;
            return _shares.TryGetValue(token, out node) && _ids.ContainsKey(node.Id) ? node : null;
        }

        /// <summary>
        /// The bytes of every file in the tree.
        /// </summary>
        public long Used
        {
            get { return _ids.Values.Sum(node => node.Length); }
        }

        private static IEnumerable<Node> All(Node node)
        {
            return new[] { node }.Concat(node.Children.SelectMany(All));
        }
    }
}
