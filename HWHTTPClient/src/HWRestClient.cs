/*
 * Exposes a REST client that turns typed GET, DELETE, POST and PUT calls into RestSharp requests
 * and hands each one to HWRestExecutor, which runs it with timeouts and retries and returns a
 * result of type T. Each verb method builds the request through HWRestExecutor.initRestRequest
 * from the resource path and placeholders, then sets the HTTP method. POST and PUT also attach a
 * JSON body before the request goes to ExecuteWithRetry. Timeouts and the retry count come from
 * the executor's constants unless a non-null NetParam supplies them. The async variants run the
 * synchronous versions on the thread pool, and one static instance is shared through getInstance.
 */
using HWHTTPClient.bean;
using HWHTTPClient.core.rest;
using RestSharp;
using System;
using System.Threading.Tasks;

namespace HWHTTPClient
{
    /// <summary>
    /// Holds no instance state, since its only field is static, so the shared instance and any
    /// newly created one behave the same.
    /// </summary>
    public class HWRestClient : IHWRestClient
    {
        #region 发送HTTP GET请求

        public T ExecuteGet4Json<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            RestRequest request = HWRestExecutor.initRestRequest(resource4URI, placeholders4URI);
            request.Method = Method.GET;
            // Uses the executor's default request timeout, response timeout and retry count.
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT,
                                                            HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public T ExecuteGet4Json<T>(String serverDomainName, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            RestRequest request = HWRestExecutor.initRestRequest(resource4URI, placeholders4URI);
            request.Method = Method.GET;
            // A null NetParam gives the same defaults as the overload without it. Otherwise all
            // three values come from NetParam, so any field the caller leaves unset is passed
            // through as it is.
            if (null == netParam)
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT,
                                                            HWRestExecutor.REQUEST_RETRY_TIME);
            else
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes);
        }

        public async Task<T> ExecuteGet4JsonAsync<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            // Task.Run moves the blocking call onto a thread-pool thread. The await frees only the
            // caller, not the thread doing the network work, and any exception from the
            // synchronous call surfaces when the task is awaited.
            return await Task.Run<T>(() => ExecuteGet4Json<T>(serverDomainName, resource4URI, placeholders4URI));
        }

        public async Task<T> ExecuteGet4JsonAsync<T>(String serverDomainName, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            return await Task.Run<T>(() => ExecuteGet4Json<T>(serverDomainName, resource4URI, netParam, placeholders4URI));
        }
        #endregion


        #region 发送HTTP DELETE请求

        /// <summary>
        /// DELETE sends no body and has no NetParam overload, so it always uses the executor
        /// defaults.
        /// </summary>
        public T ExecuteDelete4Json<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            RestRequest request = HWRestExecutor.initRestRequest(resource4URI, placeholders4URI);
            request.Method = Method.DELETE;
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT,
                                                            HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public async Task<T> ExecuteDelete4JsonAsync<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            return await Task.Run<T>(() => ExecuteDelete4Json<T>(serverDomainName, resource4URI, placeholders4URI));
        }
        #endregion


        #region 发送HTTP POST请求

        public T ExecutePost4Json<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            RestRequest request = HWRestExecutor.initRestRequest(resource4URI, placeholders4URI);
            request.Method = Method.POST;
            // RestSharp serializes obj4RequestBody as the request's JSON body.
            request.AddJsonBody(obj4RequestBody);
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT,
                                                            HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public T ExecutePost4Json<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            RestRequest request = HWRestExecutor.initRestRequest(resource4URI, placeholders4URI);
            request.Method = Method.POST;
            request.AddJsonBody(obj4RequestBody);
            // Uses the same null fallback as the GET overload that takes a NetParam.
            if (null == netParam)
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT,
                                                            HWRestExecutor.REQUEST_RETRY_TIME);
            else
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes);
        }

        public async Task<T> ExecutePost4JsonAsync<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            return await Task.Run<T>(() => ExecutePost4Json<T>(serverDomainName, obj4RequestBody, resource4URI, placeholders4URI));
        }

        public async Task<T> ExecutePost4JsonAsync<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            return await Task.Run<T>(() => ExecutePost4Json<T>(serverDomainName, obj4RequestBody, resource4URI, netParam, placeholders4URI));
        }

        #endregion


        #region 发送HTTP PUT请求

        /// <summary>
        /// Follows the POST path but has no NetParam overload, so timeouts and retries are always
        /// the defaults.
        /// </summary>
        public T ExecutePut4Json<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            RestRequest request = HWRestExecutor.initRestRequest(resource4URI, placeholders4URI);
            request.Method = Method.PUT;
            request.AddJsonBody(obj4RequestBody);
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT,
                                                            HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public async Task<T> ExecutePut4JsonAsync<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            return await Task.Run<T>(() => ExecutePut4Json<T>(serverDomainName, obj4RequestBody, resource4URI, placeholders4URI));
        }
        #endregion

        /// <summary>
        /// Runs a request built by the caller without changing it. The caller must set its method,
        /// resource and body, because this method sets none of them.
        /// </summary>
        public T Execute<T>(String serverDomainName, RestRequest request) where T : new()
        {
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT,
                                                            HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public async Task<T> ExecuteAsync<T>(String serverDomainName, RestRequest request) where T : new()
        {
            // Wraps Execute on the thread pool in the same way as the other async variants.
            return await Task.Run<T>(() => Execute<T>(serverDomainName, request));
        }

        /// <summary>
        /// 清理指定域名的cookie
        /// </summary>
        /// <param name="serverDomainName"></param>
        public void ClearCookieContainer(String serverDomainName)
        {
            // The call is static, so clearing affects later requests to that domain made through
            // any HWRestClient instance.
            HWRestExecutor.clearCookieContainer(serverDomainName);
        }

        /// <summary>
        /// Created when the type is initialized; getInstance always returns this same object.
        /// </summary>
        private static IHWRestClient myHWRestClient = new HWRestClient();

        public static IHWRestClient getInstance() { return myHWRestClient; }
    }
}
