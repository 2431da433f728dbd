/*
 * Sends RestSharp requests with retries and builds requests whose resource paths carry {name}
 * placeholders. ExecuteWithRetry fills in default timeouts, then on each try checks the network
 * and runs the request through one shared RestClient per normalized server address. It sleeps one
 * second longer before each new try. It returns the deserialized Data on success and default(T)
 * when the tries run out or a non-network error occurs. getSingletonRestClient and
 * clearCookieContainer both pass the address through handlerServerDomainName, so they reach the
 * same cached client and its cookie container.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using RestSharp;
using System.Net;
using HWHTTPClient.bean;
using log4net;
using System.Reflection;
using HWHTTPClient.common;

namespace HWHTTPClient.core.rest
{
    class HWRestExecutor
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);   //日志管理器
        //默认请求超时时间和读取超时时间都是10秒，重试2次
        private const String DEFAULT_DATE_PARAMETER_FORMAT = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Defaults in milliseconds, also used when a caller passes a value of zero or below.
        /// </summary>
        public const int REQUEST_TIMEOUT = 10000;
        public const int RESPONSE_TIMEOUT = 10000;//这个是读取响应的数据流的超时
        /// <summary>
        /// Retries after the first try, so the default gives three tries in all.
        /// </summary>
        public const int REQUEST_RETRY_TIME = 2;
        /**
         * 发送REST请求
         * serverDomainName-服务器名称，包括端口信息和服务器域名信息
         */
        public static T ExecuteWithRetry<T>(string serverDomainName, RestRequest request,
            int requestTimeout = REQUEST_TIMEOUT, int responseTimeout = RESPONSE_TIMEOUT, int requestRetryTimes = REQUEST_RETRY_TIME) where T : new()
        {
            DateTime start = DateTime.Now;
            log.Info("【" + request.Resource + "】" + "请求开始执行。");

            //校验参数
            if (requestTimeout <= 0)
            {
                requestTimeout = REQUEST_TIMEOUT;
            }
            if (responseTimeout <= 0)
            {
                responseTimeout = RESPONSE_TIMEOUT;
            }
            if (requestRetryTimes < 0)
            {
                requestRetryTimes = REQUEST_RETRY_TIME;
            }

            // Timeouts go on the request rather than the shared client, so callers with different
            // timeouts can share one RestClient.
            request.Timeout = requestTimeout;
            request.ReadWriteTimeout = responseTimeout;

            log.Info("【" + request.Resource + "】" + "请求的网络参数情况【请求超时时间："+requestTimeout+"毫秒，响应超时时间："+responseTimeout+"毫秒，重试次数："+requestRetryTimes
				+"，Attempts="+request.Attempts
				+ "】。");

            bool isConnected = true;//网络状况
            IRestResponse<T> response = null;//响应体
            Exception exception = null;//REST处理异常
            bool isSuccess = false;//当前请求是不是处理成功了
            // Tries run from 0 to requestRetryTimes, and a failed try i sleeps (i+1) seconds. With
            // the default of 2 retries, that means a 1-second wait, then a 2-second wait before
            // the third and last try.
            for (int i = 0; i <= requestRetryTimes; i++)
            {
                isConnected = HWNetUtil.isConnected();

                if (isConnected && !isSuccess)
                {
                    // A response with no ErrorException counts as a success whatever its HTTP
                    // status.
                    response = getSingletonRestClient(serverDomainName).Execute<T>(request);//也会把连接网络报出的异常写到response.ErrorException的

                    if (response.ErrorException != null)
                    {
                        try
                        {
                            exception = response.ErrorException;
                            // Rethrowing the stored exception lets the catch clauses sort it by
                            // type: a WebException is retried, and anything else ends the call
                            // with default(T).
                            throw exception;
                        }
                        catch (WebException e)
                        {
                            // On the last try a WebException returns default(T) instead of
                            // sleeping.
                            if (i == requestRetryTimes)
                            {
                                log.Error("【" + request.Resource + "】" + "无法连接到网络，请检查！",e);
                                return default(T);
                            }
                            else//更新重置的网络状态并重试
                            {
                                System.Threading.Thread.Sleep((i+1)*1000);//客户端等待后重试
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("【" + request.Resource + "】" + "Rest调用发生异常：", e);
                            return default(T);
                        }
                        finally
                        {
							log.Info("【" + request.Resource + "】" + "请求失败，耗时【" + (DateTime.Now - start).TotalMilliseconds + "】毫秒，待重试。");
                        }
                    }
                    else 
                    {
						log.Info("【" + request.Resource + "】" + "请求成功，耗时【" + (DateTime.Now - start).TotalMilliseconds + "】毫秒。");
                        isSuccess = true;
                        break;//当前执行成功，退出
                    }
                }
                else//没有网络，尝试
                {
                    if (i == requestRetryTimes)//尝试了次数
					{
						log.Info("【" + request.Resource + "】" + "请求彻底失败，耗时【" + (DateTime.Now - start).TotalMilliseconds + "】毫秒，不再重试。");
						log.Error("【" + request.Resource + "】" + "无法连接到网络，请检查！");
						return default(T);
                    }
                    else
                    {
						log.Info("【" + request.Resource + "】" + "请求失败，耗时【" + (DateTime.Now - start).TotalMilliseconds + "】毫秒，等待【"+(i+1)*1000+"】毫秒后重试。");
                        System.Threading.Thread.Sleep((i+1) * 1000);//客户端等待后重试
                    }
                }
            }
			// Only a success gets past the loop, because every failed last try returns inside it,
			// so response is always set here.
			log.Info("【" + request.Resource + "】" + "请求结束，耗时【" + (DateTime.Now - start).TotalMilliseconds + "】毫秒");
            return response.Data;
        }

        //按照Cookie切换登录用户
        public static void clearCookieContainer(string serverDomainName)
        {
            // Uses the same normalization as getSingletonRestClient, so the lookup finds the
            // client that requests used. If no client is cached, nothing happens.
            serverDomainName = handlerServerDomainName(serverDomainName);
            RestClient restClient;
            if (restClientMap.ContainsKey(serverDomainName))
            {
                restClient = restClientMap[serverDomainName];

                // With a fresh container, later requests through this client send none of the
                // cookies gathered before.
                restClient.CookieContainer = new CookieContainer();//线程不安全，如果是Web应用的话，这个地方是要加关键字的
            }
        }

        /**
         * 根据REST资源路径和参数【占位参数】构建一个RestRequest对象--URI
         * placeholders4URI是参数占位符列表
         */
        public static RestRequest initRestRequest(String resource4URI, params Placeholder[] placeholders4URI)
        {

            //1-校验参数正确性
            if (String.IsNullOrEmpty(resource4URI) || String.IsNullOrWhiteSpace(resource4URI))
            {
                // Null, empty and whitespace-only paths are refused.
                throw new Exception("URI资源不能为空值！");
            }

            //          2-解析助记符
            ISet<String> placeholderError4URI = HWStringUtil.getPlaceholders(resource4URI, '{', '}');

            //3-构建URI(resource4URI)
            RestRequest request = new RestRequest();
            request.Resource = resource4URI;

            request.DateFormat = DEFAULT_DATE_PARAMETER_FORMAT;

            // Each supplied name must still be in the set. A name absent from the path throws, and
            // so does a name given twice, because its first use removed it.
            foreach (Placeholder pkv in placeholders4URI)
            {
                if (placeholderError4URI.Contains(pkv.name))
                {
                    request.AddUrlSegment(pkv.name, pkv.value);
                    placeholderError4URI.Remove(pkv.name);
                }
                else
                {
                    throw new Exception("参数设置错误：不允许给URI资源参数resource4URI中不包含标识为{" + pkv.name + "}的占位符赋值！");
                }
            }
            // Names left in the set were never given a value. For example, path
            // "files/{id}/{part}" with only id supplied throws, naming {part}.
            int unassignedCount = placeholderError4URI.Count();//集合中没赋值的占位符的个数
            if (unassignedCount > 0)
            {
                StringBuilder sb = new StringBuilder();
                int s = 0;
                foreach (String placeholder in placeholderError4URI)
                {
                    sb.Append("{");
                    sb.Append(placeholder);
                    sb.Append("}");
                    s++;
                    if (s != unassignedCount)
                    {
                        sb.Append(",");
                    }
                }
                throw new Exception("参数设置错误：URI资源参数resource4URI中还有" + sb.ToString() + "占位符未赋值！");
            }
            return request;
        }

        //处理字符串
        private static string handlerServerDomainName(string serverDomainName)
        {
            // The scheme stays in the result (http when none is given), so an https host is never
            // asked over http.
            string scheme = serverDomainName.StartsWith("https://", true, null) ? "https://" : "http://";
            serverDomainName = serverDomainName.StartsWith("http://", true, null) ? serverDomainName.Substring(7) : serverDomainName;
            serverDomainName = serverDomainName.StartsWith("https://", true, null) ? serverDomainName.Substring(8) : serverDomainName;
            serverDomainName = serverDomainName.EndsWith("/") ? serverDomainName.Substring(0, serverDomainName.Length - 1) : serverDomainName;

            String[] domainArray = serverDomainName.Split('/');
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < domainArray.Length; i++)
            {
                if (i == 0)
                {
                    sb.Append(domainArray[i].ToLower());
                }
                else
                {
                    sb.Append("/");
                    sb.Append(domainArray[i]);
                }
            }
            return scheme + sb.ToString();


        }

        //每个域名（或者URL）都创建一个单实例的RestClient
        //ip:port
        static readonly object locker = new object();
        private static ConcurrentDictionary<string, RestClient> restClientMap = new ConcurrentDictionary<string, RestClient>();
        private static RestClient getSingletonRestClient(string serverDomainName)
        {
            RestClient restClient = null;
            //去除必要的客户端的头信息
            serverDomainName = handlerServerDomainName(serverDomainName);


            // Double-checked: the unlocked ContainsKey skips the lock once a client exists. The
            // recheck inside the lock stops two threads from each building a client for the same
            // key.
            if (!restClientMap.ContainsKey(serverDomainName))
            {
                lock (locker)
                {
                    if (!restClientMap.ContainsKey(serverDomainName))
                    {
                        //该域名（或者URL）第一次使用，需要构建RestClient实例
                        restClient = new RestClient(serverDomainName);

                        //设置cookie存储对象
                        restClient.CookieContainer = new CookieContainer();//线程不安全，如果是Web应用的话，这个地方是要加关键字的

                        //设置用户代理
                        restClient.UserAgent = "hwclient";

                        //不在这个处设置超时时间，在调用的时候设置
                        restClientMap[serverDomainName] = restClient;
                    }
                }
            }

            // Reading the client after the lock finds it whether this thread or another one
            // created it.
            restClient = restClientMap[serverDomainName];
            log.Info("【" + serverDomainName + "】" + "对应的单例RestClient的超时设置为【请求超时：" + restClient.Timeout + "毫秒，响应超时：" + restClient.ReadWriteTimeout + "毫秒】");

            log.Info("restClientMap中RestClient的个数为：" + restClientMap.Count);
            return restClient;
        }
    }
}
