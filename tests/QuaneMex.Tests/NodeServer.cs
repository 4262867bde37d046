using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuaneMex.Tests
{
    /// <summary>
    /// A served stand-in from stubs/STUB (node start.js PORT ARGUMENTS, installed by .ci/run) on a
    /// free 127.0.0.1 port, with the given files ("path=text") under Data/files; setting is pointed
    /// at it. {0} in arguments is the port, {1} the Data folder.
    /// </summary>
    public class NodeServer : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "node-" + Guid.NewGuid().ToString("N"));
        readonly Process _process;
        // A service reads its address once: a stub started again keeps its first port.
        static readonly Dictionary<string, int> Ports = new Dictionary<string, int>();

        public NodeServer(string stub, string setting, string arguments, params string[] files)
        {
            foreach (var file in files)
            {
                var path = Path.Combine(Data, "files", file.Split('=')[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Split('=')[1]);
            }
            int port;
            if (!Ports.TryGetValue(stub, out port))
                Ports[stub] = port = CloudServerFixture.FreePort();
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs", stub)))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            _process = CloudServerFixture.StartServer(new ProcessStartInfo("node", string.Format("start.js {0} " + arguments, port, Data))
            { WorkingDirectory = Path.Combine(stubs, "stubs", stub) }, port);
            CloudServerFixture.AppSettings()[setting].Value = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            CloudServerFixture.StopServer(_process);
            Directory.Delete(Data, true);
        }
    }
}
