// Stand-in for the vendor's version and download server, which can't be had. It serves what
// SoftPublishVersionRestProxy asks for from a packages folder that holds <productId>/<version>.zip,
// each beside <productId>/<version>.json (title, content, lowestRevitVersion2Support,
// highestRevitVersion2Support, winPlatform2Support); version, fileSize, fileHash (QETag) and
// fileKey (<productId>/<version>.zip) it works out itself.
// Start: mono VersionServer.exe <port> <packages folder>
using HWHTTPClient.common;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace VersionServer
{
    public class Program
    {
        private static string packages;
        private static readonly object reportLocker = new object();

        public static void Main(string[] args)
        {
            packages = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("VersionServer: port " + args[0] + ", packages " + packages);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            try
            {
                string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                string action = parts.Length > 1 ? parts[1] : "";
                if (parts[0] == "files")
                {
                    SendFile(context, string.Join("/", parts.Skip(1)));
                }
                else if (action == "softPublishVersion" && parts.Length == 6)
                {
                    Reply(context, VersionInfo(parts[2], parts[3]));
                }
                else if (action == "URL4DownloadSoftPublishVersion")
                {
                    string fileKey = context.Request.QueryString["fileKey"] ?? "";
                    bool known = fileKey != "" && File.Exists(Path.Combine(packages, fileKey));
                    string url = known ? context.Request.Url.GetLeftPart(UriPartial.Authority) + "/files/" + fileKey : "";
                    Reply(context, new JObject { ["str"] = url });
                }
                else if (action == "reportInstallClient" || action == "reportUpdateClient")
                {
                    lock (reportLocker)
                    {
                        File.AppendAllText(Path.Combine(packages, "reports.log"), string.Join(" ", parts.Skip(1)) + Environment.NewLine);
                    }
                    Reply(context, new JObject { ["str"] = "ok" });
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        /// <summary>
        /// The newest package of the product for "0.0.0", else the one of that version; {} when
        /// there is none.
        /// </summary>
        private static JObject VersionInfo(string productId, string version)
        {
            string dir = Path.Combine(packages, productId);
            if (version == "0.0.0" && Directory.Exists(dir))
            {
                version = Directory.GetFiles(dir, "*.zip").Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(name => new Version(name)).LastOrDefault();
            }
            string zip = Path.Combine(dir, version + ".zip");
            if (version == null || !File.Exists(zip))
            {
                return new JObject();
            }
            JObject info = JObject.Parse(File.ReadAllText(Path.ChangeExtension(zip, ".json")));
            info["version"] = version;
            info["fileSize"] = new FileInfo(zip).Length;
            info["fileHash"] = QETag.calcETag(zip);
            info["fileKey"] = productId + "/" + version + ".zip";
            return info;
        }

        /// <summary>
        /// Honours "Range: bytes=N-" with 206 and the rest of the file.
        /// </summary>
        private static void SendFile(HttpListenerContext context, string fileKey)
        {
            string path = Path.Combine(packages, fileKey);
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }
            using (FileStream file = File.OpenRead(path))
            {
                string range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    long start = long.Parse(range.Substring(6).Split('-')[0]);
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", "bytes " + start + "-" + (file.Length - 1) + "/" + file.Length);
                    file.Seek(start, SeekOrigin.Begin);
                }
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = file.Length - file.Position;
                file.CopyTo(context.Response.OutputStream);
            }
        }

        private static void Reply(HttpListenerContext context, JObject json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json.ToString());
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
