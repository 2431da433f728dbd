/*
 * Wraps the REST calls to the publish-version service. Each method fills the named placeholders of
 * a path template and sends it as a GET through the shared HWRestClient instance to the host in
 * _serverDomainName, reading the answer as JSON. GetSoftPublishVersion normalizes its inputs
 * first, and applyDownloadURL4SoftPublishVersion turns a file key into a download URL. The two
 * report methods send install and update notices and discard the response.
 */
using TalnoRix.api.bean;
using HWHTTPClient;
using HWHTTPClient.bean;
using System;

namespace TalnoRix.api.rest
{
    class SoftPublishVersionRestProxy
    {
        /// <summary>
        ///获得和用户注册码绑定了的产品不同版本的软件
        /// 服务器端返回的结果表示用户注册码绑定的软件的版本信息
        /// 当用户注册码有新的绑定，该接口会返回新的结果
        /// </summary>
        /// <param name="userId">用户的注册码</param>
        /// <returns>注册码绑定的不同软件信息</returns>
        public SoftPublishVersionInfo GetSoftPublishVersion(int productId, string version2Get, string winPlatform2Get, string userId)
        {
            // An empty version becomes 0.0.0, and any other value is trimmed before it goes into
            // the path.
            if (string.IsNullOrEmpty(version2Get))
            {
                version2Get = "0.0.0";
            }
            else
            {
                version2Get = version2Get.Trim();
            }

            // Without a platform no request is sent and the method returns null.
            if (string.IsNullOrEmpty(winPlatform2Get))
            {
                return null;
            }
            else
            {
                winPlatform2Get = winPlatform2Get.Trim();

            }

           
            // An empty user id is replaced by the fixed value below, and any other value is
            // trimmed.
            if (string.IsNullOrEmpty(userId))
            {
                userId = "youke"; //这个只适用于个人版
            }
            else
            {
                userId = userId.Trim();
            }

            // Each {name} segment is matched by the Placeholder with that name; for example,
            // product 2 with an empty version sends 2 and 0.0.0 in the first two segments.
            string requestUrl = "/common/softPublishVersion/{productId}/{version2Get}/{winPlatform2Get}/{userId}";

            Placeholder placeholderProductId = new Placeholder { name = "productId", value = "" + productId };
            Placeholder placeholderVersion2Get = new Placeholder { name = "version2Get", value = version2Get };
            Placeholder placeholderWinPlatform2Get = new Placeholder { name = "winPlatform2Get", value = winPlatform2Get };
            Placeholder placeholderUserId = new Placeholder { name = "userId", value = userId };
            Placeholder [] placeholders = {placeholderProductId, placeholderVersion2Get,  placeholderWinPlatform2Get, placeholderUserId };

            return HWRestClient.getInstance().ExecuteGet4Json<SoftPublishVersionInfo>(_serverDomainName, requestUrl, placeholders);
        }

        /// <summary>
        /// 获得软件发布版本文件的下载URL
        /// </summary>
        /// <param name="fileKey"></param>
        /// <param name="url4DownloadSoftFile"></param>
        /// <returns></returns>
        public bool applyDownloadURL4SoftPublishVersion(string fileKey, out string url4DownloadSoftFile)
        {
            // Here the placeholder fills a query-string value rather than a path segment.
            string requestURL = "/common/URL4DownloadSoftPublishVersion?fileKey={fileKey}";

            Placeholder placeholderFileKey = new Placeholder { name = "fileKey", value = fileKey };
            Result4ReturnString result = HWRestClient.getInstance().ExecuteGet4Json<Result4ReturnString>(_serverDomainName, requestURL, new Placeholder[] { placeholderFileKey });
            // A null response or an empty str both count as failure, leaving the out value null
            // and returning false.
            if(result==null || string.IsNullOrEmpty(result.str))
            {
                url4DownloadSoftFile = null;
                return false;
            }
            else
            {
                url4DownloadSoftFile = result.str;
                return true;
            }
           
        }

        /// <summary>
        /// The response is read as Result4ReturnString but discarded, so callers get no success
        /// signal from either report method.
        /// </summary>
        public void reportInstallClient(int productId, string version2Install, string hardwareCode)
        {
            string requestURL = "/common/reportInstallClient/{productId}/{version2Install}/{hardwareCode}";

            Placeholder placeholderProductId = new Placeholder { name = "productId", value = "" + productId };
            Placeholder placeholderVersion2Install = new Placeholder { name = "version2Install", value = version2Install };
            Placeholder placeholderHardwareCode = new Placeholder { name = "hardwareCode", value = hardwareCode };
            HWRestClient.getInstance().ExecuteGet4Json<Result4ReturnString>(_serverDomainName, requestURL, new Placeholder[] { placeholderProductId, placeholderVersion2Install, placeholderHardwareCode });

        }

        public void reportUpdateClient(int productId, string userId, string version2Update, string hardwareCode)
        {
            string requestURL = "/common/reportUpdateClient/{productId}/{userId}/{version2Update}/{hardwareCode}";
            Placeholder placeholderProductId = new Placeholder { name = "productId", value = "" + productId };
            Placeholder placeholderUserId = new Placeholder { name = "userId", value = userId };
            Placeholder placeholderVersion2Update = new Placeholder { name = "version2Update", value = version2Update };
            Placeholder placeholderHardwareCode = new Placeholder { name = "hardwareCode", value = hardwareCode };
            HWRestClient.getInstance().ExecuteGet4Json<Result4ReturnString>(_serverDomainName, requestURL, new Placeholder[] {placeholderProductId,placeholderUserId,placeholderVersion2Update,placeholderHardwareCode });

        }

        /// <summary>
        /// This is public and static, so every instance and any other code share it and can change
        /// the host used by all requests.
        /// </summary>
        public static string _serverDomainName = "common.product-site.example"; 
    }
}
