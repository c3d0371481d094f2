using JalviRix.bean;
using RestSharp;
using System;
using System.Threading.Tasks;

namespace JalviRix.core.rest
{
    /// <summary>
    /// CRUD代表：增删改查，增（创建）CRE=POST，G=GET（读取），U=PUT（修改），D=DELETE（删除），该请求客户端定义为无状态：即每次请求都会重新生成cookie，hwclienttoken之类的公共请求头。极大的适用于web，如果适用于C/S的话，每次请求都会因为新的HWClientToken而无法令客户端与服务器保持一致行
    /// </summary>
    public interface IHWRestClient
    {
        /// <summary>
        /// 同步执行GET请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="resource4URI">以“接口名.动词”表示，示例：“user.get”，用于标识服务器对应的资源，该值用于生成URI对应的资源部分</param>
        /// <param name="serverDomainName">服务器域名，用户生成url对应的服务器域名部分</param>
        /// <param name="placeholders4URI">URI中可能存在的占位符及其值对</param>
        /// <returns></returns>
        T ExecuteGet4Json<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// Overloads with a NetParam set timeouts, retries and headers for the call. The shorter
        /// overloads leave those choices to the implementation.
        /// </summary>
        T ExecuteGet4Json<T>(String serverDomainName, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// 异步执行GET请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName"></param>
        /// <param name="resource"></param>
        /// <param name="placeholders"></param>
        /// <returns></returns>
        Task<T> ExecuteGet4JsonAsync<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// Asynchronous variant. T needs a parameterless constructor so the JSON body can be mapped
        /// into a new instance.
        /// </summary>
        Task<T> ExecuteGet4JsonAsync<T>(String serverDomainName, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();


        /// <summary>
        /// 同步执行DELETE请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="resource4URI">以“接口名.动词”表示，示例：“user.get”，用于标识服务器对应的资源，该值用于生成URI对应的资源部分</param>
        /// <param name="serverDomainName">服务器域名，用户生成url对应的服务器域名部分</param>
        /// <param name="placeholders4URI">URI中可能存在的占位符及其值对</param>
        /// <returns></returns>
        T ExecuteDelete4Json<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// DELETE carries no body, so placeholders alone must identify the resource.
        /// </summary>
        T ExecuteDelete4Json<T>(String serverDomainName, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// 异步执行DELETE请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName"></param>
        /// <param name="resource"></param>
        /// <param name="placeholders"></param>
        /// <returns></returns>
        Task<T> ExecuteDelete4JsonAsync<T>(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// The async DELETE has the same contract as the sync one.
        /// </summary>
        Task<T> ExecuteDelete4JsonAsync<T>(String serverDomainName, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// 同步执行POST请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName"></param>
        /// <param name="obj4RequestBody"></param>
        /// <param name="resource"></param>
        /// <param name="placeholders"></param>
        /// <returns></returns>
        T ExecutePost4Json<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// obj4RequestBody comes before the resource here, unlike the GET and DELETE signatures, so
        /// check argument order when switching verbs.
        /// </summary>
        T ExecutePost4Json<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();


        /// <summary>
        /// 异步执行POST请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName"></param>
        /// <param name="obj4RequestBody"></param>
        /// <param name="resource"></param>
        /// <param name="placeholders"></param>
        /// <returns></returns>
        Task<T> ExecutePost4JsonAsync<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// Async POST. The argument order matches the sync POST.
        /// </summary>
        Task<T> ExecutePost4JsonAsync<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();


        /// <summary>
        /// 同步执行PUT请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName"></param>
        /// <param name="obj4RequestBody"></param>
        /// <param name="resource"></param>
        /// <param name="placeholder4URIs"></param>
        /// <returns></returns>
        T ExecutePut4Json<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// The parameter name differs from the other overloads. Named arguments must use this exact
        /// spelling.
        /// </summary>
        T ExecutePut4Json<T>(String serverDomainName, Object obj4RequestBody, String resource4URII, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// 异步执行PUT请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName"></param>
        /// <param name="obj4RequestBody"></param>
        /// <param name="resource"></param>
        /// <param name="placeholder4URIs"></param>
        /// <returns></returns>
        Task<T> ExecutePut4JsonAsync<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, params Placeholder[] placeholders4URI) where T : new();
        /// <summary>
        /// Async PUT with NetParam. The argument order matches the sync PUT.
        /// </summary>
        Task<T> ExecutePut4JsonAsync<T>(String serverDomainName, Object obj4RequestBody, String resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// 同步执行Execute请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="resource4URI">以“接口名.动词”表示，示例：“user.get”，用于标识服务器对应的资源，该值用于生成URI对应的资源部分</param>
        /// <param name="serverDomainName">服务器域名，用户生成url对应的服务器域名部分</param>
        /// <param name="request">具体请求对象</param>
        /// <returns></returns>
        T Execute<T>(String serverDomainName, RestRequest request) where T : new();

        /// <summary>
        /// 异步执行请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<T> ExecuteAsync<T>(String serverDomainName, RestRequest request) where T : new();

        /// <summary>
        /// 清除某个服务器域名的cookies
        /// </summary>
        /// <param name="serverDomainName"></param>
        void ClearCookieContainer(String serverDomainName);
    }
}
