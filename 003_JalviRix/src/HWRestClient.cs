/*
 * A shared HTTP REST client built on RestSharp. It turns a server domain, a relative resource and
 * placeholder values into a request through HWRestExecutor.initRestRequest, sets the verb, and
 * hands the request to HWRestExecutor.ExecuteWithRetry, which returns the response as T. GET and
 * DELETE send no body. POST and PUT first ask HWHTTPSecurity.getServerInfo whether the server
 * wants encrypted requests; if it does, the plain JSON body is replaced by an encrypted envelope
 * built with the server's public key. Each verb has an overload taking NetParam, whose timeouts,
 * retry count and headers are passed on when it is not null, and an Async twin that runs the
 * synchronous method on a thread-pool thread. One static instance is exposed through GetInstance.
 */
using JalviRix.bean;
using JalviRix.common;
using JalviRix.constant;
using JalviRix.core.rest;
using JalviRix.security;
using JalviRix.security.rsa;
using log4net;
using RestSharp;
using System;
using System.Threading.Tasks;

namespace JalviRix
{
    /// <summary>
    /// 说明：自定义的DalnoRix Http rest client。
    /// </summary>
    public class HWRestClient : IHWRestClient
    {

        /// <summary>
        /// RestClient的唯一实例。
        /// </summary>
        private static IHWRestClient myHWRestClient = new HWRestClient();

        #region rest client's method...

        #region GET

        /// <summary>
        /// http get请求获得JSON格式的响应体。不设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            //设置请求方式
            request.Method = Method.GET;
            // The two-argument ExecuteWithRetry passes no timeout, retry or header settings, so
            // whatever HWRestExecutor applies without them governs this call.
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
        }

        /// <summary>
        /// http get请求获得JSON格式的响应体。设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            //设置请求方式
            request.Method = Method.GET;
            // With a null netParam this overload behaves exactly like the one without it.
            if (netParam == null)
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
            }
            else
            {
                // The four NetParam fields are forwarded unchanged; this method does no range
                // checks on the timeouts or retry count.
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes, netParam.requestHeaders);
            }
        }

        /// <summary>
        /// 异步的：http get请求获得JSON格式的响应体。不设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            // Task.Run moves the blocking call off the caller's thread, but a pool thread is still
            // occupied for the whole request and its retries. The awaited task yields T or
            // rethrows what the synchronous method threw.
            return await Task.Run(() =>
            {
                return ExecuteGet4Json<T>(serverDomainName, resource4URI, placeholders4URI);
            });
        }

        /// <summary>
        /// 异步的：http get请求获得JSON格式的响应体。设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>        
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            // Wraps the NetParam overload the same way, so a null netParam still falls back to the
            // executor's own settings.
            return await Task.Run(() =>
            {
                return ExecuteGet4Json<T>(serverDomainName, resource4URI, netParam, placeholders4URI);
            });
        }

        #endregion

        #region DELETE

        /// <summary>
        /// http delete请求获得JSON格式的响应体。不设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecuteDelete4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            //设置请求方式
            request.Method = Method.DELETE;
            // DELETE, like GET, carries no body, so no server policy lookup or encryption happens
            // on this path.
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
        }

        /// <summary>
        /// http delete请求获得JSON格式的响应体。设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecuteDelete4Json<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            //设置请求方式
            request.Method = Method.DELETE;
            // The null check mirrors the GET overload and picks between the plain and the
            // parameterised executor calls.
            if (netParam == null)
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
            }
            else
            {
                // Forwards timeouts, retries and headers from netParam; nothing else on the
                // request differs from the plain DELETE.
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes, netParam.requestHeaders);
            }
        }

        /// <summary>
        /// 异步的：http delete请求获得JSON格式的响应体。不设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecuteDelete4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            // Thread-pool wrapper around the plain DELETE; exceptions propagate through the await.
            return await Task.Run(() =>
            {
                return ExecuteDelete4Json<T>(serverDomainName, resource4URI, placeholders4URI);
            });
        }

        /// <summary>
        /// 异步的：http delete请求获得JSON格式的响应体。设置请求头。请求/响应都没有加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecuteDelete4JsonAsync<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            // Thread-pool wrapper around the NetParam DELETE overload.
            return await Task.Run(() =>
            {
                return ExecuteDelete4Json<T>(serverDomainName, resource4URI, netParam, placeholders4URI);
            });
        }

        #endregion

        #region POST

        /// <summary>
        /// http post请求获得JSON格式的响应体。不设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecutePost4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);

            //设置请求方式
            request.Method = Method.POST;

            //获取远端服务器信息
            var serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            //无安全策略则直接把请求实体完成json序列化，否则加密请求体。
            if (serverInfo == null || !serverInfo.needEncryptRequest)
            {
                // serverInfo is null when encryption is disabled for this domain in
                // HWRestClientSetting or when fetching /s/info failed. In either case, or when the
                // server reports needEncryptRequest false, RestSharp sends the object as an
                // ordinary JSON body.
                request.AddJsonBody(obj4RequestBody);
            }
            else
            {
                //==获取请求body的json字符串
                string jsonStrR = request.JsonSerializer.Serialize(obj4RequestBody);
                //==获取服务器端java格式的公钥
                string serverJavaPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                //==加密（对称加密和非对称加密）请求body
                string encryptRequestBody = HWHTTPSecurity.encryptRequestBody(jsonStrR, serverJavaPublicKey);
                // The body is serialised with the request's own serializer, so encrypted and plain
                // requests start from the same JSON text. The server's key arrives as URL-safe
                // Base64 of a Java-format key and is turned into standard Base64 and then .NET
                // form before encryptRequestBody uses it. The resulting envelope string is sent
                // raw as the body under a JSON content type.
                request.AddParameter("application/json;charset=UTF-8", encryptRequestBody, ParameterType.RequestBody);
            }

            // The body is attached before this call, so the executor receives a complete request
            // and applies no settings of its own beyond the defaults.
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
        }

        /// <summary>
        /// http post请求获得JSON格式的响应体。设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecutePost4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);

            //设置请求方式
            request.Method = Method.POST;

            //获取远端服务器信息
            var serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            //无安全策略则直接把请求实体完成json序列化，否则加密请求体。
            if (serverInfo == null || !serverInfo.needEncryptRequest)
            {
                // Same choice as the plain POST: either no policy is known or the server does not
                // require encryption, so the object goes out as JSON.
                request.AddJsonBody(obj4RequestBody);
            }
            else
            {
                //==获取请求body的json字符串
                string jsonStrR = request.JsonSerializer.Serialize(obj4RequestBody);
                //==获取服务器端java格式的公钥
                string serverJavaPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                //==加密（对称加密和非对称加密）请求body
                string encryptRequestBody = HWHTTPSecurity.encryptRequestBody(jsonStrR, serverJavaPublicKey);
                // Same envelope as the plain POST, built from the cached server key for this
                // domain.
                request.AddParameter("application/json;charset=UTF-8", encryptRequestBody, ParameterType.RequestBody);
            }

            // NetParam only affects how the request is executed; the encryption decision above is
            // made the same way whether it is null or not.
            if (netParam == null)
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
            }
            else
            {
                // Timeouts, retry count and headers from netParam are passed through unchanged.
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes, netParam.requestHeaders);
            }
        }

        /// <summary>
        /// 异步的：http post请求获得JSON格式的响应体。不设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            // Runs the plain POST, including any /s/info lookup on the first call for a domain, on
            // a thread-pool thread.
            return await Task.Run(() =>
            {
                return ExecutePost4Json<T>(serverDomainName, obj4RequestBody, resource4URI, placeholders4URI);
            });
        }

        /// <summary>
        /// 异步的：http post请求获得JSON格式的响应体。设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            // Thread-pool wrapper around the NetParam POST overload; its result or exception comes
            // back through the await.
            return await Task.Run(() =>
            {
                return ExecutePost4Json<T>(serverDomainName, obj4RequestBody, resource4URI, netParam, placeholders4URI);
            });
        }

        #endregion

        #region PUT

        /// <summary>
        /// http put请求获得JSON格式的响应体。不设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecutePut4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);

            //设置请求方式
            request.Method = Method.PUT;

            //获取远端服务器信息
            var serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            //无安全策略则直接把请求实体完成json序列化，否则加密请求体。
            if (serverInfo == null || !serverInfo.needEncryptRequest)
            {
                // PUT follows the POST rules exactly: with no policy, or a policy not requiring
                // encryption, the object is sent as plain JSON.
                request.AddJsonBody(obj4RequestBody);
            }
            else
            {
                //==获取请求body的json字符串
                string jsonStrR = request.JsonSerializer.Serialize(obj4RequestBody);
                //==获取服务器端java格式的公钥
                string serverJavaPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                //==加密（对称加密和非对称加密）请求body
                string encryptRequestBody = HWHTTPSecurity.encryptRequestBody(jsonStrR, serverJavaPublicKey);
                // The encrypted envelope replaces the JSON body, and the content type still
                // declares JSON.
                request.AddParameter("application/json;charset=UTF-8", encryptRequestBody, ParameterType.RequestBody);
            }

            // Executed with no NetParam settings, as in the plain POST.
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
        }

        /// <summary>
        /// http put请求获得JSON格式的响应体。设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public T ExecutePut4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            //构建原始请求。注意：已经设置了必要的请求头。
            var request = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);   //重载的方法一定要用 params 修饰数组...

            //设置请求方式
            request.Method = Method.PUT;

            //获取远端服务器信息
            var serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            //无安全策略则直接把请求实体完成json序列化，否则加密请求体。
            if (serverInfo == null || !serverInfo.needEncryptRequest)
            {
                // Same plain-JSON branch as the other PUT overload.
                request.AddJsonBody(obj4RequestBody);
            }
            else
            {
                //==获取请求body的json字符串
                string jsonStrR = request.JsonSerializer.Serialize(obj4RequestBody);
                //==获取服务器端java格式的公钥
                string serverJavaPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                //==加密（对称加密和非对称加密）请求body
                string encryptRequestBody = HWHTTPSecurity.encryptRequestBody(jsonStrR, serverJavaPublicKey);
                // Same envelope construction as above.
                request.AddParameter("application/json;charset=UTF-8", encryptRequestBody, ParameterType.RequestBody);
            }

            // A null netParam falls back to the two-argument executor call.
            if (netParam == null)
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
            }
            else
            {
                // Forwards the NetParam settings unchanged.
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes, netParam.requestHeaders);
            }
        }

        /// <summary>
        /// 异步的：http put请求获得JSON格式的响应体。不设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecutePut4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            // Thread-pool wrapper around the plain PUT.
            return await Task.Run(() =>
            {
                return ExecutePut4Json<T>(serverDomainName, obj4RequestBody, resource4URI, placeholders4URI);
            });
        }

        /// <summary>
        /// 异步的：http put请求获得JSON格式的响应体。设置请求头。请求/响应做了加密。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="obj4RequestBody">请求体</param>
        /// <param name="resource4URI">请求的相对URL</param>
        /// <param name="netParam">请求相关设置</param>
        /// <param name="placeholders4URI">URL上的参数和值数组</param>
        /// <returns>目标对象</returns>
        public async Task<T> ExecutePut4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            // Thread-pool wrapper around the NetParam PUT overload.
            return await Task.Run(() =>
            {
                return ExecutePut4Json<T>(serverDomainName, obj4RequestBody, resource4URI, netParam, placeholders4URI);
            });
        }

        #endregion

        #region Execute

        /// <summary>
        /// 执行http请求、反序列化成相应的实体。进行了安全验证。
        /// 提供给那些想自定义请求对象的使用者的使用方法。
        /// 注意：必须在返回之前关闭响应输入流以及httpclient实例。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="request"></param>
        /// <returns></returns>
        public T Execute<T>(string serverDomainName, RestRequest request) where T : new()
        {
            // The caller's request is sent as built: no verb is set and no body encryption is
            // applied here, unlike the Post and Put methods.
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request);
        }

        /// <summary>
        /// 异步的：执行http请求、反序列化成相应的实体。进行了安全验证。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serverDomainName">目标服务器域名</param>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<T> ExecuteAsync<T>(string serverDomainName, RestRequest request) where T : new()
        {
            // Thread-pool wrapper around Execute, so the request object is used from the pool
            // thread.
            return await Task.Run(() =>
            {
                return Execute<T>(serverDomainName, request);
            });
        }


        #endregion

        /// <summary>
        /// 清空服务器集群的cookie容器，或者说只是清空cookie容器中的请求加密的公钥字符串。
        /// </summary>
        /// <param name="serverDomainName">服务器域名</param>
        public void ClearCookieContainer(string serverDomainName)
        {
            // Delegates entirely to HWRestExecutor; what is cleared for the domain is decided
            // there.
            HWRestExecutor.clearCookieContainer(serverDomainName);
        }

        /// <summary>
        /// 返回唯一的rest client实例...过期的方法。统一使用“属性”命名方式。
        /// </summary>
        /// <returns></returns>
        public static IHWRestClient getInstance()
        {
            // Returns the same static instance as GetInstance.
            return myHWRestClient;
        }

        public static IHWRestClient GetInstance()
        {
            return myHWRestClient;
        }

        #endregion

    }

}
