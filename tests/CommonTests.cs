/*
 * Tests the common helpers: QETag on files at and above 4 MiB, log4net setup catching the
 * library's request log, the network check and a JSON round trip.
 */
using HWHTTPClient;
using HWHTTPClient.bean;
using HWHTTPClient.common;
using HWHTTPClient.Log4Net;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Builds an expected tag: the prefix byte, then the 20-byte SHA-1, in Base64 with '+' and
        /// '/' swapped for '-' and '_'; 21 bytes give 28 characters with no padding.
        /// </summary>
        private static string Tag(byte prefix, byte[] sha1)
        {
            return Convert.ToBase64String(new[] { prefix }.Concat(sha1).ToArray()).Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void QETagHashesOneBlockUpTo4MiBAndTheBlockHashesAbove()
        {
            SHA1 sha1 = SHA1.Create();
            string path = Path.Combine(Path.GetTempPath(), "etag-" + Guid.NewGuid());
            byte[] data = new byte[5 * 1024 * 1024];
            new Random(1).NextBytes(data);
            // Exactly 4 MiB is still hashed as one block; the 5 MiB file splits into this block
            // and a 1 MiB rest, whose two SHA-1s are hashed again.
            byte[] oneBlock = data.Take(4 * 1024 * 1024).ToArray();

            File.WriteAllBytes(path, oneBlock);
            Assert.Equal(Tag(0x16, sha1.ComputeHash(oneBlock)), QETag.calcETag(path));

            File.WriteAllBytes(path, data);
            byte[] blockHashes = sha1.ComputeHash(oneBlock).Concat(sha1.ComputeHash(data.Skip(oneBlock.Length).ToArray())).ToArray();
            Assert.Equal(Tag(0x96, sha1.ComputeHash(blockHashes)), QETag.calcETag(path));

            // A missing file gives "" instead of throwing.
            Assert.Equal("", QETag.calcETag(path + ".missing"));
        }

        [Fact]
        public void InitLog4NetWritesTheLibrarysLogIntoTheRootLogFolder()
        {
            MyLog4Net.initLog4Net("tests.log");
            HWRestClient.getInstance().ExecuteGet4Json<Placeholder>(VersionServerHost.Server, "/log4net/check");

            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "tests.log");
            // FileShare.ReadWrite lets the read open the log while another handle still has it
            // open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("【/log4net/check】请求开始执行", reader.ReadToEnd());
            }
        }

        [Fact]
        public void NetUtilSeesTheNetworkAndJsonUtilRoundTrips()
        {
            Assert.True(HWNetUtil.isConnected());
            Assert.True(HWNetUtil.isConnected(3, 1));
            // Assert.Throws wants exactly System.Exception, so a subclass thrown here would fail
            // the test.
            Assert.Throws<Exception>(() => HWNetUtil.isConnected(0, 1));

            Placeholder back = HWJsonUtil.Deserialize<Placeholder>(HWJsonUtil.Serialize(new Placeholder { name = "id", value = "7" }));
            Assert.Equal("id", back.name);
            Assert.Equal("7", back.value);
        }
    }
}
