/*
 * Provides the HTTP servers the tests call. VersionServerHost seeds a temp packages folder with
 * zip and json pairs, then starts VersionServer on a background thread from its static
 * constructor, so the first access to any of its members does both once per process.
 * TestHttpServer runs an HttpListener on a free loopback port and answers each request with the
 * bytes its callback returns. FreePort is used by both servers. SyncProgress runs each report
 * directly on the calling thread.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// VersionServer from stubs/, started once on 127.0.0.1 over a packages folder of its own.
    /// </summary>
    static class VersionServerHost
    {
        public static readonly string Packages = Path.Combine(Path.GetTempPath(), "packages-" + Guid.NewGuid());
        public static readonly string Server;

        static VersionServerHost()
        {
            // Product 1 gets two raw random blobs, products 2 and 3 get one-entry zips, and
            // product 3's 0.9.0 gets the non-numeric lowest year "20x6".
            AddPackage(1, "1.0.0", RandomBytes(1000));
            AddPackage(1, "2.0.0", RandomBytes(300000));
            AddPackage(2, "3.0.5", Zip("HWBuildingMaster4JZ.exe"));
            AddPackage(3, "2.1.0", Zip("HWBuildingMaster4JD.exe"));
            AddPackage(3, "0.9.0", Zip("HWBuildingMaster4JD.exe"), "20x6");
            int port = TestHttpServer.FreePort();
            Server = "127.0.0.1:" + port;
            // Read here: the server's thread would wait for this constructor to read the field.
            string[] args = { port.ToString(), Packages };
            // Main receives the port and the packages folder.
            new Thread(() => VersionServer.Program.Main(args)) { IsBackground = true }.Start();
            // Polls at most 100 times, 100 ms apart, until a connection succeeds; after about 10 s
            // the loop ends and the constructor returns anyway.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static string PackagePath(int productId, string version)
        {
            // Layout on disk: Packages/<productId>/<version>.zip.
            return Path.Combine(Packages, productId.ToString(), version + ".zip");
        }

        public static string FileUrl(int productId, string version)
        {
            return "http://" + Server + "/files/" + productId + "/" + version + ".zip";
        }

        private static byte[] RandomBytes(int size)
        {
            byte[] data = new byte[size];
            // Seeding Random with the size gives the same bytes on every run.
            new Random(size).NextBytes(data);
            return data;
        }

        /// <summary>
        /// A zip holding one file, whose text is its name.
        /// </summary>
        private static byte[] Zip(string entryName)
        {
            MemoryStream memory = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal
            // writes the zip's directory, which must happen before ToArray.
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
            {
                writer.Write(entryName);
            }
            return memory.ToArray();
        }

        private static void AddPackage(int productId, string version, byte[] data, string lowestRevitVersion = "2016")
        {
            Directory.CreateDirectory(Path.Combine(Packages, productId.ToString()));
            File.WriteAllBytes(PackagePath(productId, version), data);
            // The json sidecar has the zip's path with a .json extension.
            File.WriteAllText(Path.ChangeExtension(PackagePath(productId, version), ".json"),
                "{\"title\":\"V" + version + "\",\"content\":\"notes\",\"lowestRevitVersion2Support\":\"" + lowestRevitVersion + "\",\"highestRevitVersion2Support\":\"2020\",\"winPlatform2Support\":\"64\"}");
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 whose answers the test writes.
    /// </summary>
    class TestHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Host;

        public TestHttpServer(Func<HttpListenerRequest, HttpListenerResponse, byte[]> answer)
        {
            Host = "127.0.0.1:" + FreePort();
            listener.Prefixes.Add("http://" + Host + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once Dispose closes the listener, and returning then
                        // ends the thread.
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // The callback runs on this one thread, so requests are answered one at a
                    // time.
                    byte[] body = answer(context.Request, context.Response);
                    // The length is set before any body bytes are written.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS assign a free port, and Stop releases it for the caller to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Reports on the reporting thread, in order (Progress&lt;T&gt; posts them elsewhere).
    /// </summary>
    class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> action;

        public SyncProgress(Action<T> action)
        {
            this.action = action;
        }

        public void Report(T value)
        {
            action(value);
        }
    }
}
