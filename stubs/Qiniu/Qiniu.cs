// Stand-in for the Qiniu SDK and its cloud bucket together, with only the members that
// FileUploader and QiNiuFileUploadResult use. PutFile stores the file, block by block, in a
// bucket folder under the temp folder, under the key's name, and answers as the bucket does:
// {"hash": <QETag of the stored file>, "key": <key>}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Qiniu.RPC
{
    public class CallRet : EventArgs
    {
        public bool OK { get; set; }
        public string Response { get; set; }
        public Exception Exception { get; set; }
    }
}

namespace Qiniu.IO.Resumable
{
    using Qiniu.RPC;

    public class Settings
    {
        public Settings(int chunkSize, int tryTimes)
        {
            ChunkSize = chunkSize;
            TryTimes = tryTimes;
        }

        public int ChunkSize { get; set; }
        /// <summary>
        /// This stub stores TryTimes but never reads it, so a failed read or write is not tried
        /// again; in the Qiniu SDK it sets how many times an upload is attempted.
        /// </summary>
        public int TryTimes { get; set; }
    }

    public class PutNotifyEvent : EventArgs
    {
        public int BlkIdx { get; set; }
    }

    public class PutNotifyErrorEvent : EventArgs
    {
        public string Error { get; set; }
    }

    public class ResumablePutExtra
    {
        public event EventHandler<PutNotifyEvent> Notify;
        public event EventHandler<PutNotifyErrorEvent> NotifyErr;

        internal void OnNotify(object sender, int blkIdx)
        {
            Notify?.Invoke(sender, new PutNotifyEvent { BlkIdx = blkIdx });
        }

        internal void OnNotifyErr(object sender, string error)
        {
            NotifyErr?.Invoke(sender, new PutNotifyErrorEvent { Error = error });
        }
    }

    public class ResumablePut
    {
        /// <summary>The bucket: a folder under the temp folder.</summary>
        public static readonly string BucketDirectory = Path.Combine(Path.GetTempPath(), "qiniu-bucket");

        private const int ETagBlockSize = 4 * 1024 * 1024;
        private readonly Settings settings;
        private readonly ResumablePutExtra extra;

        public ResumablePut(Settings settings, ResumablePutExtra extra)
        {
            this.settings = settings;
            this.extra = extra;
        }

        public event Action<float> Progress;
        public event EventHandler<CallRet> PutFinished;

        /// <summary>
        /// An exception thrown by a Progress handler (a cancel) leaves PutFile uncaught.
        /// </summary>
        public CallRet PutFile(string upToken, string localFile, string key)
        {
            CallRet ret;
            try
            {
                // Only a null or empty token is refused here, and any other string passes; the
                // real bucket service checks the upload token and rejects one that is not valid
                // for the bucket.
                if (string.IsNullOrEmpty(upToken))
                {
                    throw new UnauthorizedAccessException("upToken is empty");
                }
                string stored = Store(localFile, key);
                ret = new CallRet { OK = true, Response = JsonConvert.SerializeObject(new { hash = ETag(stored), key = key }) };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                extra.OnNotifyErr(this, e.Message);
                ret = new CallRet { OK = false, Response = "", Exception = e };
            }
            PutFinished?.Invoke(this, ret);
            return ret;
        }

        private string Store(string localFile, string key)
        {
            string stored = Path.Combine(BucketDirectory, key);
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            using (FileStream source = File.OpenRead(localFile))
            using (FileStream target = new FileStream(stored, FileMode.Create))
            {
                long length = source.Length;
                byte[] block = new byte[settings.ChunkSize];
                int blkIdx = 0;
                int read;
                while ((read = source.Read(block, 0, block.Length)) > 0)
                {
                    target.Write(block, 0, read);
                    extra.OnNotify(this, blkIdx++);
                    Progress?.Invoke((float)target.Length / length);
                }
                if (length == 0)
                {
                    Progress?.Invoke(1f);
                }
            }
            return stored;
        }

        /// <summary>
        /// The bucket's file hash: SHA-1 of one block up to 4 MiB behind 0x16, else SHA-1 of the
        /// blocks' SHA-1s behind 0x96, in URL-safe Base64.
        /// </summary>
        private static string ETag(string path)
        {
            List<byte[]> blockHashes = new List<byte[]>();
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] whole = File.ReadAllBytes(path);
                for (int offset = 0; offset < whole.Length || blockHashes.Count == 0; offset += ETagBlockSize)
                {
                    blockHashes.Add(sha1.ComputeHash(whole, offset, Math.Min(ETagBlockSize, whole.Length - offset)));
                }
                byte[] tag = new byte[21];
                if (blockHashes.Count == 1)
                {
                    tag[0] = 0x16;
                    blockHashes[0].CopyTo(tag, 1);
                }
                else
                {
                    byte[] all = new byte[blockHashes.Count * 20];
                    for (int i = 0; i < blockHashes.Count; i++)
                    {
                        blockHashes[i].CopyTo(all, i * 20);
                    }
                    tag[0] = 0x96;
                    sha1.ComputeHash(all).CopyTo(tag, 1);
                }
                return Convert.ToBase64String(tag).Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
