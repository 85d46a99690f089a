using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    /// <summary>
    /// The CdnServer stand-in, started once on a free port over a temp folder; every request,
    /// telemetry included, reaches it through the default proxy.
    /// </summary>
    public static class TestCdn
    {
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public static readonly CdnServer.CdnServer Server;

        static TestCdn()
        {
            int port = FreePort();
            Server = new CdnServer.CdnServer(Folder, port);
            Server.Start();
            WebRequest.DefaultWebProxy = new WebProxy(string.Format("http://127.0.0.1:{0}/", port));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Puts the bytes on the CDN and gives their URL.
        /// </summary>
        public static string Publish(string name, byte[] contents)
        {
            File.WriteAllBytes(Path.Combine(Folder, name), contents);
            return "http://cdn.example/" + name;
        }

        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            new System.Random(count).NextBytes(bytes);
            return bytes;
        }
    }
}
