/*
 * Declares a contract for sending GET, DELETE, POST and PUT requests to a server named by a domain
 * string. Each call returns a result of type T, which must have a public parameterless
 * constructor. Every verb has both a blocking form and a Task-returning form. Resource paths take
 * trailing Placeholder arguments, and some GET and POST overloads also take a NetParam. The
 * generic Execute methods accept a prebuilt RestSharp RestRequest, and a separate method clears
 * cookies for one domain name.
 */
using HWHTTPClient.bean;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace HWHTTPClient.core.rest
{
    /// <summary>
    /// REST API
    /// </summary>
    public interface IHWRestClient
    {
        #region GET请求
        /// <summary>
        /// Placeholders are a params array, so callers may pass none, several, or a ready-made
        /// array.
        /// </summary>
        T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// Adds a NetParam ahead of the placeholders; here only GET and POST offer this form.
        /// </summary>
        T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();
        #endregion

        #region DELETE请求
        T ExecuteDelete4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        Task<T> ExecuteDelete4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();
        #endregion

        #region POST请求
        /// <summary>
        /// The request body is typed as Object, so the interface puts no limit on what value is
        /// passed.
        /// </summary>
        T ExecutePost4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        T ExecutePost4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();
        #endregion

        #region PUT请求
        T ExecutePut4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        Task<T> ExecutePut4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();
        #endregion

        #region 通用方法
        /// <summary>
        /// Takes a caller-built RestRequest in place of a resource string and placeholders.
        /// </summary>
        T Execute<T>(string serverDomainName, RestRequest request) where T : new();

        Task<T> ExecuteAsync<T>(string serverDomainName, RestRequest request) where T : new();

        /// <summary>
        /// Takes only the server domain name, the same first argument the request methods receive.
        /// </summary>
        void ClearCookieContainer(string serverDomainName);
        #endregion
    }
}
