using Qiniu.RPC;

namespace HWHTTPClient.bean
{
    /// <summary>
    /// An upload's state, as each progress report hands it.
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
