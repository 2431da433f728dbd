using Qiniu.RPC;

namespace HWHTTPClient.bean
{
    /// <summary>
    /// One mutable instance is reused for every report of a single upload.
    /// </summary>
    public class QiNiuFileUploadResult
    {
        public CallRet callRet { get; set; }

        public float progress { get; set; }

        public string key { get; set; }

        public string filename { get; set; }

        public bool isFinished { get; set; }
	
        public string message { get; set; }
    }
}
