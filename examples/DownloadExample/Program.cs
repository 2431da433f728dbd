// The library's example: asks a version server for the newest version of a product with
// HWRestClient, downloads its file with HWFileDownloadClient, printing the progress, and prints
// the downloaded file's QETag.
// Run: mono DownloadExample.exe <server host:port> <productId>
using HWHTTPClient;
using HWHTTPClient.bean;
using HWHTTPClient.common;
using System;
using System.IO;
using System.Threading;

namespace DownloadExample
{
    /// <summary>
    /// Property names follow the lowercase JSON fields of the version reply that ExecuteGet4Json
    /// fills into this class; fileHash can be compared with the QETag printed at the end.
    /// </summary>
    class VersionInfo
    {
        public string version { get; set; }
        public long fileSize { get; set; }
        public string fileKey { get; set; }
        public string fileHash { get; set; }
    }

    /// <summary>
    /// The download-URL reply carries the URL in its str field.
    /// </summary>
    class UrlResult
    {
        public string str { get; set; }
    }

    /// <summary>
    /// Each report begins with "\r", so it overwrites the previous one on the same console line;
    /// the WriteLine after the download ends that line.
    /// </summary>
    class ConsoleProgress : IProgress<FileDownResult>
    {
        public void Report(FileDownResult result)
        {
            Console.Write("\r" + result.fileSize4HasDownloaded + "/" + result.fileBasicInfo.FileSize + " bytes");
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            // args[0] is the server's host:port and args[1] the product id; nothing checks them,
            // so a missing argument throws IndexOutOfRangeException.
            string server = args[0];
            // Each Placeholder replaces the {name} of the same name in the path with its value.
            VersionInfo info = HWRestClient.getInstance().ExecuteGet4Json<VersionInfo>(server,
                "/common/softPublishVersion/{productId}/{version2Get}/{winPlatform2Get}/{userId}",
                new Placeholder { name = "productId", value = args[1] },
                new Placeholder { name = "version2Get", value = "0.0.0" },
                new Placeholder { name = "winPlatform2Get", value = "64" },
                new Placeholder { name = "userId", value = "youke" });
            Console.WriteLine("version " + info.version + ": " + info.fileKey + ", " + info.fileSize + " bytes");

            UrlResult url = HWRestClient.getInstance().ExecuteGet4Json<UrlResult>(server,
                "/common/URL4DownloadSoftPublishVersion?fileKey={fileKey}",
                new Placeholder { name = "fileKey", value = info.fileKey });
            // Slashes in the file key become underscores, so "2/1.4.0.zip" is saved as
            // "2_1.4.0.zip" directly in the temp folder, not in a subfolder.
            FileBasicInfo file = new FileBasicInfo
            {
                FileKey = info.fileKey,
                Filename = info.fileKey.Replace('/', '_'),
                FileSize = info.fileSize,
                FileHash = info.fileHash,
                FileUrl = url.str
            };
            string localPath = Path.Combine(Path.GetTempPath(), file.Filename);
            // Wait blocks Main until the task ends; its bool result is not read, and a fault
            // surfaces as an AggregateException.
            HWFileDownloadClient.getInstance().DownAsync(file, localPath, new ConsoleProgress(), CancellationToken.None).Wait();
            Console.WriteLine();
            Console.WriteLine(localPath + " QETag " + QETag.calcETag(localPath));
        }
    }
}
