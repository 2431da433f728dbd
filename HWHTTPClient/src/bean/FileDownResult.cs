namespace HWHTTPClient.bean
{
    /**
     * 下载结果
     */
    public class FileDownResult
    {
        /**
         * 下载的文件
         */
        public FileBasicInfo fileBasicInfo { get; set; }

        /**
         * 	已经下载了的文件大小，单位：字节
         */
        public long fileSize4HasDownloaded { get; set; }

        /**
         * 下载到了本地的什么路径
         */
        public string FileLocalPath2Saved { get; set; }

        /**
         * 下载时发生的异常
         */
        public FileDownError fileDownError { get; set; }
	
    }
}
