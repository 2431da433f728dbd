/*
 * Computes the hash string that the downloader compares with a file's expected FileHash. A file of
 * at most 4 MiB gets a SHA-1 of its whole content. A larger file gets a SHA-1 of each 4 MiB block,
 * and those digests, joined in order, are hashed again. Either 20-byte digest gets one leading
 * byte, and the 21 bytes are Base64-encoded with + and / replaced. A missing file gives an empty
 * string.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace HWHTTPClient.common
{
    /*
     * 计算qetag的程序。
     * 这款程序根据https://github.com/qiniu/csharp-sdk/tree/master/Qiniu/Examples/QETag进行移植。
     */
    public class QETag
    {
        /// <summary>
        /// 4194304 bytes. A file of exactly this size still takes the single-hash path, because the
        /// check below uses &lt;=.
        /// </summary>
        private static int CHUNK_SIZE = 1024 * 1024 * 4;

        private static byte[] sha1(byte[] data)
        {
            var sha1 = SHA1.Create();

            return sha1.ComputeHash(data);
        }

        private static string urlSafeBase64Encode(byte[] data)
        {
            var ret = Convert.ToBase64String(data);
            // Only + and / are replaced and any '=' padding is kept. A 21-byte input encodes to 28
            // characters, which has no padding.
            ret = ret.Replace('+', '-').Replace('/', '_');
            return ret;
        }

        public static string calcETag(string filePath)
        {
            // A missing file returns an empty string instead of throwing, so the caller's
            // comparison simply fails.
            if (!System.IO.File.Exists(filePath))
            {
                return "";
            }
            string qiniuEtag = "";
            System.IO.FileStream fileStream = null;
            try
            {
                fileStream = System.IO.File.OpenRead(filePath);
                long fileLength = fileStream.Length;
                if (fileLength <= QETag.CHUNK_SIZE)
                {
                    // The whole file fits in one array, and because its length is at most
                    // CHUNK_SIZE, the cast to int cannot overflow.
                    Byte[] fileData = new byte[fileLength];
                    fileStream.Read(fileData, 0, (int)fileLength);
                    byte[] sha1result = QETag.sha1(fileData);
                    int sha1Length = sha1result.Length;
                    byte[] sha1result21 = new byte[sha1Length + 1];
                    System.Array.Copy(sha1result, 0, sha1result21, 1, sha1Length);
                    /* The code below assumes that URL_SAFE_BASE64_BYTE[0] has a value just greater than 20 and less than 128. */
                    sha1result21[0] = 22; /* 0x16 */
                    qiniuEtag = QETag.urlSafeBase64Encode(sha1result21);
                }
                else
                {
                    // The block count is rounded up. A 10 MiB file gives 2 full blocks plus a 2
                    // MiB remainder, so 3 blocks, and their 60 bytes of digests are hashed again.
                    int count = (int)(fileLength / QETag.CHUNK_SIZE);
                    if (fileLength % QETag.CHUNK_SIZE != 0)
                    {
                        count += 1;
                    }
                    byte[] sha1All = new byte[0];
                    for (int i = 0; i < count; i++)
                    {
                        Byte[] chunk = new byte[QETag.CHUNK_SIZE];
                        // The last block may be short, so only the bc bytes actually read are
                        // hashed.
                        int bc = fileStream.Read(chunk, 0, QETag.CHUNK_SIZE);
                        byte[] chunk2Bytes = new byte[bc];
                        System.Array.Copy(chunk, 0, chunk2Bytes, 0, bc);
                        byte[] sha1result = QETag.sha1(chunk2Bytes);
                        // The joined digests grow by a copy on each block, keeping the digests in
                        // block order.
                        byte[] sha1All2 = new byte[sha1result.Length + sha1All.Length];
                        System.Array.Copy(sha1All, 0, sha1All2, 0, sha1All.Length);
                        System.Array.Copy(sha1result, 0, sha1All2, sha1All.Length, sha1result.Length);
                        sha1All = sha1All2;
                    }
                    byte[] sha1resultBig = QETag.sha1(sha1All);
                    byte[] sha1resultBig21 = new byte[sha1resultBig.Length + 1];
                    System.Array.Copy(sha1resultBig, 0, sha1resultBig21, 1, sha1resultBig.Length);
                    /* The code below assumes that URL_SAFE_BASE64_BYTE[0] has a value just greater than 20 and less than 128. */
                    sha1resultBig21[0] = 150; // 0x96
                    qiniuEtag = QETag.urlSafeBase64Encode(sha1resultBig21);
                }
                fileStream.Close();
                fileStream = null;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            
            return qiniuEtag;
        }
    }
}
