/*
 * Holds one remote file's key, name, size, URL and hash. The downloader fetches FileUrl and uses
 * FileSize and FileHash to judge whether a local file is complete.
 */
namespace HWHTTPClient.bean
{
    public class FileBasicInfo
    {
        private string fileKey;
        public string FileKey
        {
            get { return fileKey; }
            set
            {
                fileKey = value;
            }
        }

        private string filename;
        public string Filename
        {
            get { return filename; }
            set
            {
                filename = value;
            }
        }
        /// <summary>
        /// Size in bytes, compared with the local file's length to choose between skipping,
        /// restarting and resuming.
        /// </summary>
        private long fileSize;
        public long FileSize
        {
            get { return fileSize; }
            set
            {
                fileSize = value;
            }
        }

        private string fileUrl;
        public string FileUrl
        {
            get { return fileUrl; }
            set
            {
                fileUrl = value;
            }
        }

        /// <summary>
        /// Compared by exact string equality with the result of QETag.calcETag.
        /// </summary>
        private string fileHash;
        public string FileHash
        {
            get { return fileHash; }
            set
            {
                fileHash = value;
            }
        }
    }
}
