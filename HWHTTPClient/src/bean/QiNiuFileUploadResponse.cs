namespace HWHTTPClient.bean
{
    /// <summary>
    /// Hash and key of a stored file, as plain JSON-bindable properties.
    /// </summary>
    public class QiNiuFileUploadResponse
    {
        /// <summary>
        ///文件HASH
        /// </summary>
        public string hash { get; set; }
	
        /// <summary>
        /// 文件名称
        /// </summary>
        public string key { get; set; }

    }
}
