/*
 * Request timeout and response timeout in milliseconds, plus a retry count, all starting at
 * HWRestExecutor's defaults of 10000, 10000 and 2.
 */
using HWHTTPClient.core.rest;

namespace HWHTTPClient.bean
{
    public class NetParam
    {
        public NetParam()
        {
            requestTimeout = HWRestExecutor.REQUEST_TIMEOUT;
            responseTimeout = HWRestExecutor.RESPONSE_TIMEOUT;
            requestRetryTimes = HWRestExecutor.REQUEST_RETRY_TIME;
        }

        //请求超时
        public int requestTimeout { get; set; }

        //响应超时
        public int responseTimeout { get; set; }

        //重试次数
        public int requestRetryTimes { get; set; }
    }
}
