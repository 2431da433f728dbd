/*
 * Tests HWFileDownloadClient against the version server's package 1/2.0.0 and against
 * TestHttpServer replies: one task per URL, rising progress sizes, resuming a partial file, gzip
 * bodies, a hash mismatch that forces a fresh download, and a reported cancel. Every expected size
 * and hash is taken from the package file itself.
 */
using HWHTTPClient;
using HWHTTPClient.bean;
using HWHTTPClient.common;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class HWFileDownloadClientTests
    {
        private static FileBasicInfo Package(string url)
        {
            // FileSize and FileHash come from the package on disk, so the downloader's checks
            // compare against the exact bytes each server here sends.
            string path = VersionServerHost.PackagePath(1, "2.0.0");
            return new FileBasicInfo { FileKey = "1/2.0.0.zip", Filename = "2.0.0.zip", FileSize = new FileInfo(path).Length, FileHash = QETag.calcETag(path), FileUrl = url };
        }

        private static string LocalPath()
        {
            // Each call names a new temp folder that is not created here, so a download into it
            // also has to make the folder.
            return Path.Combine(Path.GetTempPath(), "down-" + Guid.NewGuid(), "2.0.0.zip");
        }

        [Fact]
        public async Task DownloadsOncePerUrlAndChecksTheHash()
        {
            FileBasicInfo file = Package(VersionServerHost.FileUrl(1, "2.0.0"));
            string localPath = LocalPath();

            Task<bool> first = HWFileDownloadClient.getInstance().DownAsync(file, localPath, null, CancellationToken.None);
            // The URL padded with spaces still finds the first entry because DownAsync trims it,
            // and this second local path goes unused; both calls come before any await, so the
            // first download is expected to be still in the map when the second looks it up.
            Task<bool> second = HWFileDownloadClient.getInstance().DownAsync(Package(" " + file.FileUrl + " "), LocalPath(), null, CancellationToken.None);

            Assert.Same(first, second);
            Assert.True(await first);
            Assert.Equal(file.FileHash, QETag.calcETag(localPath));
        }

        [Fact]
        public async Task EachReportKeepsTheSizeOfItsMomentAndOnlyTheLastIsTheFileSize()
        {
            FileBasicInfo file = Package(VersionServerHost.FileUrl(1, "2.0.0"));
            List<FileDownResult> reports = new List<FileDownResult>();

            Assert.True(await HWFileDownloadClient.getInstance().DownAsync(file, LocalPath(), new SyncProgress<FileDownResult>(reports.Add), CancellationToken.None));

            List<long> sizes = reports.Select(r => r.fileSize4HasDownloaded).ToList();
            Assert.True(sizes.Count > 2);
            // Distinct and sorted equals the list only when sizes strictly rise; one report object
            // reused and updated later would repeat a size and fail this.
            Assert.Equal(sizes.Distinct().OrderBy(s => s), sizes);
            Assert.Equal(file.FileSize, sizes.Last());
            Assert.All(sizes.Take(sizes.Count - 1), s => Assert.True(s < file.FileSize));
        }

        [Fact]
        public async Task APartialFileIsResumedWithOnlyTheRest()
        {
            FileBasicInfo file = Package(VersionServerHost.FileUrl(1, "2.0.0"));
            string localPath = LocalPath();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            // The first 100000 bytes make a partial file to resume from.
            File.WriteAllBytes(localPath, File.ReadAllBytes(VersionServerHost.PackagePath(1, "2.0.0")).Take(100000).ToArray());
            List<long> sizes = new List<long>();
            List<FileDownError> errors = new List<FileDownError>();

            await HWFileDownloadClient.getInstance().DownAsync(file, localPath, new SyncProgress<FileDownResult>(r => { sizes.Add(r.fileSize4HasDownloaded); errors.Add(r.fileDownError); }), CancellationToken.None);

            Assert.All(errors, Assert.Null);
            // The first report lying between 100001 and 110240 bytes shows the download starts
            // from the bytes on disk and adds at most 10240 before reporting.
            Assert.InRange(sizes.First(), 100001, 100000 + 10240);
            Assert.Equal(file.FileHash, QETag.calcETag(localPath));

            // A server that ignores the range sends the whole file, which replaces the partial one.
            int calls = 0;
            using (TestHttpServer server = new TestHttpServer((request, response) => { Interlocked.Increment(ref calls); return File.ReadAllBytes(VersionServerHost.PackagePath(1, "2.0.0")); }))
            {
                // The path is cut back to 100000 bytes, since the first part left it complete.
                File.WriteAllBytes(localPath, File.ReadAllBytes(VersionServerHost.PackagePath(1, "2.0.0")).Take(100000).ToArray());
                errors.Clear();

                // The test server's URL is a new key, so DownAsync starts a new task for it.
                Assert.True(await HWFileDownloadClient.getInstance().DownAsync(Package("http://" + server.Host + "/2.0.0.zip"), localPath, new SyncProgress<FileDownResult>(r => errors.Add(r.fileDownError)), CancellationToken.None));

                // One call shows the whole-body reply was kept as it came, not fetched again.
                Assert.Equal(1, calls);
                Assert.All(errors, Assert.Null);
                Assert.Equal(file.FileHash, QETag.calcETag(localPath));
            }
        }

        [Fact]
        public async Task ACompressedBodyIsSavedDecompressed()
        {
            byte[] package = File.ReadAllBytes(VersionServerHost.PackagePath(1, "2.0.0"));
            using (TestHttpServer server = new TestHttpServer((request, response) =>
            {
                MemoryStream gzip = new MemoryStream();
                using (GZipStream zip = new GZipStream(gzip, CompressionMode.Compress))
                {
                    zip.Write(package, 0, package.Length);
                }
                // The header tells the client the body is gzip; Package still gives the
                // uncompressed size and hash, so the saved file must be the decompressed bytes.
                response.AddHeader("Content-Encoding", "gzip");
                return gzip.ToArray();
            }))
            {
                string localPath = LocalPath();

                Assert.True(await HWFileDownloadClient.getInstance().DownAsync(Package("http://" + server.Host + "/2.0.0.zip"), localPath, null, CancellationToken.None));
                Assert.Equal(QETag.calcETag(VersionServerHost.PackagePath(1, "2.0.0")), QETag.calcETag(localPath));
            }
        }

        [Fact]
        public async Task AWrongHashDeletesTheFileAndDownloadsItAgain()
        {
            byte[] package = File.ReadAllBytes(VersionServerHost.PackagePath(1, "2.0.0"));
            // Reversed bytes keep the package's length, so only the hash, not the size, shows the
            // file is wrong.
            byte[] corrupt = package.Reverse().ToArray();
            string localPath = LocalPath();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            File.WriteAllBytes(localPath, corrupt);

            Assert.True(await HWFileDownloadClient.getInstance().DownAsync(Package(VersionServerHost.FileUrl(1, "2.0.0")), localPath, null, CancellationToken.None));
            Assert.Equal(QETag.calcETag(VersionServerHost.PackagePath(1, "2.0.0")), QETag.calcETag(localPath));

            int calls = 0;
            List<string> errors = new List<string>();
            // The first request gets the corrupt bytes and every later one the package, so two
            // calls mean one failed hash check and one fresh download.
            using (TestHttpServer server = new TestHttpServer((request, response) => Interlocked.Increment(ref calls) == 1 ? corrupt : package))
            {
                FileBasicInfo file = Package("http://" + server.Host + "/2.0.0.zip");
                localPath = LocalPath();

                Assert.True(await HWFileDownloadClient.getInstance().DownAsync(file, localPath, new SyncProgress<FileDownResult>(r => errors.Add(r.fileDownError?.message)), CancellationToken.None));

                Assert.Equal(2, calls);
                // errors also holds nulls from reports without an error; one entry with the
                // mismatch message is enough.
                Assert.Contains("文件指纹错误", errors);
                Assert.Equal(file.FileHash, QETag.calcETag(localPath));
            }
        }

        [Fact]
        public async Task ACancelIsReported()
        {
            CancellationTokenSource cancel = new CancellationTokenSource();
            // The token is cancelled before DownAsync is called.
            cancel.Cancel();
            string message = null;

            Assert.True(await HWFileDownloadClient.getInstance().DownAsync(Package(VersionServerHost.FileUrl(1, "2.0.0")), LocalPath(),
                new SyncProgress<FileDownResult>(r => message = r.fileDownError?.message), cancel.Token));

            // message keeps only the last report's text, so the cancel message must arrive in the
            // final report.
            Assert.Equal("已取消下载", message);
        }
    }
}
