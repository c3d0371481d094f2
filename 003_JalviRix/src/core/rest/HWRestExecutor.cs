/*
 * Builds and sends REST requests through RestSharp, keeping one shared RestClient per normalized
 * server domain. A caller first builds a request with initRestRequest, which fills the URI
 * placeholders, adds the client identity and split public-key headers, encrypts the path when the
 * server asks for it, and installs a hook that decrypts marked response bodies. The caller then
 * passes the request to ExecuteWithRetry with the same domain name. Both steps normalize the
 * domain through handlerServerDomainName, which records the first protocol seen for each domain in
 * serverDomainProtocolMap and rejects a later switch between http and https. ExecuteWithRetry
 * retries only connection-level failures, waiting longer each time, and turns server faults, other
 * exceptions and error status codes into HWFaultException.
 */
using JalviRix.bean;
using JalviRix.common;
using JalviRix.fault;
using JalviRix.security;
using JalviRix.security.rsa;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace JalviRix.core.rest
{
    /// <summary>
    /// HTTP协议相关的全局工具方法
    /// </summary>
    class HWRestExecutor
    {
        /// <summary>
        /// 用于与服务端约定通信标识的键值
        /// </summary>
        public const string X_REQUESTED_WITH = "RestSharpHttpRequest";

        /// <summary>
        /// Set once on each RestClient when getSingletonRestClient creates it, so it is sent on
        /// every request to that domain.
        /// </summary>
        private const string USER_AGENT = "hwclient";

        /// <summary>
        /// 日志
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 定义RestClient的静态对象映射
        /// 对于线程安全的要求，Map的操作方式应该是不变的，即每次初始化赋值，然后后续可以更新Map中的Value值（这里使用RestClient），但是不应该重新赋值拿到一个新的Map
        /// </summary>
        private static ConcurrentDictionary<String, RestClient> restClientMap = new ConcurrentDictionary<string, RestClient>();

        /// <summary>
        /// 更改URL的Date参数序列化格式
        /// </summary>
        private const string DEFAULT_DATE_PARAMETER_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// 与服务端通信的客户端实例唯一标识
        /// </summary>
        public static string HWREST_CLIENT_INSTANCE_ID = Guid.NewGuid().ToString("N").ToUpper().Trim();

        /// <summary>
        /// 请求超时默认10秒
        /// </summary>
        private const int REQUEST_TIMEOUT = 10000;

        /// <summary>
        /// 默认响应超时10秒
        /// </summary>
        private const int RESPONSE_TIMEOUT = 10000;

        /// <summary>
        /// 重试次数 2次
        /// </summary>
        public const int REQUEST_RETRY_TIME = 2;

        /// <summary>
        /// Maps a normalized domain (no scheme, lower-case host) to "http" or "https". The first
        /// protocol recorded for a domain wins, and getSingletonRestClient reads this entry to
        /// build the client's base URL.
        /// </summary>
        public static ConcurrentDictionary<string, string> serverDomainProtocolMap = new ConcurrentDictionary<string, string>();

        #region 执行Rest请求，内部会进行重试，且会在客户端显示超时（Execute同步请求似乎是没有超时功能的）
        /// <summary>
        /// 执行Rest请求，内部会进行重试，且会在客户端显示超时（Execute同步请求似乎是没有超时功能的）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <param name="requestTimeout">请求超时单位毫秒</param>
        /// <param name="responseTimeout">响应超时单位毫秒</param>
        /// <param name="requestRetryTimes">请求重试次数，为2则最多尝试3次，每次等待时不断增加</param>
        /// <returns></returns>
        protected internal static T ExecuteWithRetry<T>(String serverDomainName, RestRequest request, int requestTimeout = REQUEST_TIMEOUT, int responseTimeout = RESPONSE_TIMEOUT, int requestRetryTimes = REQUEST_RETRY_TIME,Dictionary<String,String> requestHeaders = null) where T : new()
        {
            //请求开始时间点
            var t1 = DateTime.Now;
            // The start time t1 feeds every elapsed-time log below, so each duration covers all
            // attempts and waits so far.
            log.Info("【"+request.Resource+"】请求开始执行。");

            //1.获取超时设置参数
            if (requestTimeout <= 0)
            {
                // A zero or negative timeout falls back to the 10000 ms default.
                requestTimeout = REQUEST_TIMEOUT;
            }
            if (responseTimeout <= 0)
            {
                responseTimeout = RESPONSE_TIMEOUT;
            }
            // Only a negative retry count is replaced: 0 is kept and means exactly one attempt.
            if (requestRetryTimes < 0)
            {
                requestRetryTimes = REQUEST_RETRY_TIME;
            }
            //2.设置超时时间
            request.Timeout = requestTimeout;
            // Timeouts go on the request and not on the shared client, so concurrent calls to the
            // same domain can use different limits without affecting each other.
            request.ReadWriteTimeout = responseTimeout;
            log.Info("【" + request.Resource + "】请求的网络参数情况【请求超时时间：" + requestTimeout + "毫秒，响应超时时间：" + responseTimeout + "毫秒，重试次数：" + requestRetryTimes + "，Attempts=" + request.Attempts + "】。");

            // response stays null until the first Execute, and the final return reads
            // response.Data from the last successful attempt.
            IRestResponse<T> response = null;

            //第一次尝试需要真正与服务器通信
            //如果第一次是通信成功的，那么后续就是无效的通信了，及时退出
            bool hasRealConnected2Host = false;

            //设置附件请求头信息
            if (requestHeaders != null && requestHeaders.Count > 0)
            {
                foreach (string key in requestHeaders.Keys)
                {
                    string value = requestHeaders[key];
                    // Headers whose value is null or empty are skipped, not sent blank.
                    if(!String.IsNullOrEmpty(value))
                    {
                        request.AddHeader(key, value);
                    }
                }
            }

            // The loop runs requestRetryTimes + 1 times: with the default 2, attempts 0, 1 and 2
            // happen, with waits of 1000 ms and 2000 ms between them.
            for (int times = 0; times <= requestRetryTimes; times++)
            {
                //3.判断网络是否正常
                if (!hasRealConnected2Host)
                {
                    //4.执行请求，【注意】对于.Net的请求，如果网络没有正常工作没有任何反馈
                    //一定要确保网络正常，也可以通过捕获IO异常修改应用权限，来考虑无网络状态修改样式
                    response = getSingletonRestClient(serverDomainName).Execute<T>(request);
                    //5.获取http响应码
                    String responseStatusCode = response.StatusCode.ToString();
                    // Every path inside this block throws, continues or breaks, so each iteration
                    // makes exactly one Execute call.
                    log.Debug(@"【" + request.Resource + "】响应状态码为【" + responseStatusCode + "】");
                    //6.处理status=206，处理业务中的错误

                    //6.1如果是自定义的异常头信息中包含X-Fault-Name就是异常，需要抛出
                    if (response.Headers.ToList().Find(x => string.Compare(x.Name.Trim(), "X-Fault-Name".Trim(), true) == 0) != null)
                    {
                        //响应内容
                        String responseContent = response.Content;
                        log.Debug(@"【" + request.Resource + "】响应内容为【" + responseContent + "】");
                        HWFault hwFault = null;
                        HWFaultName faultName;
                        try
                        {
                            // The body must be JSON with the HWFault shape; a parse error is
                            // logged and passed on to the caller.
                            hwFault = JsonConvert.DeserializeObject<HWFault>(responseContent);
                        }
                        catch (Exception ex)
                        {
                            log.Error("发生异常：", ex);
                            throw ex;
                        }

                        try
                        {
                            // The name is parsed ignoring case, so "networkerror" matches
                            // NetworkError; a name that is not an HWFaultName member raises
                            // ArgumentException.
                            faultName = (HWFaultName)Enum.Parse(typeof(HWFaultName), hwFault.faultName, true);

                        }
                        catch (ArgumentException ex)
                        {
                            log.Error("发生异常：", ex);
                            throw ex;
                        }

                        // The server's faultStr becomes the exception message, e.g. faultName
                        // "WarnNotice" with faultStr "x" gives HWFaultException(WarnNotice, "x").
                        throw new HWFaultException(faultName, hwFault.faultStr);
                    }

                    //7.通信失败抛出异常，上面的代码中没有处理请求超时等异常
                    if (response.ErrorException != null)
                    {
                        //根据异常类型分别处理
                        try
                        {
                            // Rethrowing the stored exception lets the catch clauses below sort it
                            // by type.
                            throw response.ErrorException;
                        }
                        catch (WebException wex)//无法连接到网络，会抛出HTTP/301，HTTP/403或者no route to host之类的错误
                        {
                            // A WebException is retried; only on the last attempt is it turned
                            // into the shared network-error fault.
                            if (times == requestRetryTimes)
                            {
                                log.Error(@"【" + request.Resource + "】无法连接到网络，请检查！", wex);
                                throw GetNetworkErrorException();
                            }
                            //retry
                            Thread.Sleep((times + 1) * 1000);
                            // The next attempt resends the same request object, so the headers and
                            // the decryption hook already on it are reused.
                            continue;
                        }
                        catch (SocketException socketex)
                        {
                            // A SocketException is handled the same way as a WebException: wait
                            // (times + 1) seconds and retry until the last attempt.
                            if (times == requestRetryTimes)
                            {
                                log.Error(@"【" + request.Resource + "】无法连接到网络，请检查！", socketex);
                                throw GetNetworkErrorException();
                            }
                            //retry
                            Thread.Sleep((times + 1) * 1000);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception type is not retried and immediately becomes a
                            // network-error fault.
                            log.Error(@"【" + request.Resource + "】Rest调用发生异常：", ex);
                            throw GetNetworkErrorException();
                        }
                        finally
                        {
                            // The finally block also runs when a catch continues the loop, so a
                            // "failed" line is logged after every failed attempt as well as after
                            // the final one.
                            var t2f = DateTime.Now - t1;
                            log.Info(@"【" + request.Resource + "】请求失败，耗时【" + t2f.TotalMilliseconds + "】毫秒。（finally）");
                        }
                    }

                    //8.没有X-Fault-Name头的错误状态码（如404、500）同样是请求失败，不能当作成功返回空数据
                    if (!response.IsSuccessful)
                    {
                        log.Error(@"【" + request.Resource + "】请求失败，响应状态码为【" + responseStatusCode + "】");
                        // The status is cast to int for the message, e.g. a 404 response reads
                        // "【404】".
                        throw new HWFaultException(HWFaultName.WarnNotice, "服务器响应异常，状态码为【" + (int)response.StatusCode + "】。");
                    }

                    var t2s = DateTime.Now - t1;
                    log.Info("【"+request.Resource+"】请求成功，耗时【" + t2s.TotalMilliseconds + "】毫秒。");

                    hasRealConnected2Host = true;

                    // Success leaves the loop at once; no further attempt is made.
                    break;
                }

                //没网的情况下最多进行times次重试
                if (times == requestRetryTimes)
                {
                    var t2 = DateTime.Now - t1;
                    log.Info("【" + request.Resource + "】请求彻底失败，耗时【" + t2.TotalMilliseconds + "】毫秒，不再重试。");
                    log.Error(@"【" + request.Resource + "】无法连接到网络，请检查！");
                    throw GetNetworkErrorException();
                }
                //每次重试前先等待一下
                var t2w = DateTime.Now - t1;
                log.Info("【" + request.Resource + "】请求失败，耗时【" + t2w.TotalMilliseconds + "】毫秒，等待【" + (times + 1) * 1000 + "】毫秒后重试。");
                Thread.Sleep((times + 1) * 1000);
            }

            var t2p = DateTime.Now - t1;
            log.Info("【" + request.Resource + "】请求结束，耗时【" + t2p.TotalMilliseconds + "】毫秒");

            // Data is the T deserialized by RestSharp, and it is read after
            // OnBeforeDeserialization has swapped in the decrypted body.
            return response.Data;
        }
        #endregion

        /// <summary>
        /// 清理保存的Cookie
        /// </summary>
        protected internal static void clearCookieContainer(string serverDomainName)
        {
            // Normalizing here yields the same map key that getSingletonRestClient used; it also
            // registers the domain's protocol if the domain is new.
            serverDomainName = handlerServerDomainName(serverDomainName);
            //清理当前发起请求的对象的Cookie
            if (restClientMap.ContainsKey(serverDomainName))
            {
                // The client is shared, so the fresh, empty container applies to every later
                // request sent to this domain.
                restClientMap[serverDomainName].CookieContainer = new CookieContainer();
                log.Info("清理【"+ serverDomainName + "】的单例RestClient的CookieContainer");
            }
        }

        /// <summary>
        /// 初始化RestRequest，不要直接使用new RestRequest
        /// </summary>
        /// <param name="placeholders4URI">有序参数，与resource4URL中占位符{}的name按照先后顺序对应起来，因为，","分割的占位符中的名称并不一定按照先后顺序</param>
        protected internal static RestRequest initRestRequest(string serverDomainName,string resource4URI, params Placeholder[] placeholders4URI)
        {
            //0.判断参数
            if (String.IsNullOrEmpty(resource4URI) || String.IsNullOrWhiteSpace(resource4URI))
            {
                // Null, empty and whitespace-only resources are all rejected before any parsing.
                throw new Exception("URI资源不能为空值！");
            }
            // All spaces are removed first, so "a/{ id }" becomes "a/{id}" before placeholder
            // names are read.
            resource4URI = resource4URI.Replace(" ", "");
            //1. 获取有序的占位符变量的所有name，可以保证顺序是按照参数出现的顺序
            ISet<string> placeholderNameSet = HWStringUtil.getPlaceholders(resource4URI, '{', '}');

            // The request starts without a method set, so RestSharp's default method applies
            // unless the caller changes it.
            RestRequest request = new RestRequest();

            //2.设置date参数序列化格式，DateTimeFormat是用来在QueryParameter序列化成url的字符串时格式化时间变量的时候的--统一格式化为：yyyy-MM-dd HH:mm:ss 哈希令牌有关的验证出错的原理
            request.DateFormat = DEFAULT_DATE_PARAMETER_FORMAT;
            //2.1加密请求体时用request.JsonSerializer序列化，RestSharp 106.10之后不再默认设置它
            request.JsonSerializer = new RestSharp.Serialization.Json.JsonSerializer();

            //2.2请求头中添加一个随机串，用于加强安全性
            request.AddHeader("X-Requested-With", X_REQUESTED_WITH);

            //2.3添加唯一的客户端签名
            request.AddHeader("X-C-RCode", HWREST_CLIENT_INSTANCE_ID);

            //3.构造期望的URI请求格式
            //3.1 格式化URL-url替换点位符号和值


            foreach (Placeholder placeholder in placeholders4URI)
            {
                //3.1.1.替换掉已经给定的占位符（：路径参数）对应的占位符（发送请求时、RestClient的BaseUrl设置之后作为完整请求地址的一部分）
                if (placeholderNameSet.Contains(placeholder.name))
                {
                    // Example: "user/{id}/item/{no}" with placeholders id=7 and no=3 becomes
                    // "user/7/item/3".
                    resource4URI = resource4URI.Replace("{" + placeholder.name + "}", placeholder.value);
                    //3.1.2.替换掉已经给定的占位符之后，将当前的占位符的name从列表中移除，剩余的占位符则视为没有赋值的情况了
                    placeholderNameSet.Remove(placeholder.name);
                }
                else
                {
                    // Supplying a value for a name that does not appear in the resource is an
                    // error, not silently ignored.
                    throw new Exception("参数设置错误：不允许给URI资源参数resource4URI中不包含标识为{" + placeholder.name + "}的占位符赋值！");
                }
            }
            //3.1.3.最终剩余没有赋值的占位符不为空，则抛出异常提示用户赋值
            int leftPlaceholderNum = placeholderNameSet.Count();
            // The leftover names are joined as "{a},{b}"; the counter is there only to skip the
            // comma after the last one.
            var errorPlaceholders = new StringBuilder();// 此时URI中格式错误不预期的占位符
            if (leftPlaceholderNum > 0)
            {
                int index4placeholderName = 0;
                foreach (string placeholderName in placeholderNameSet)
                {
                    errorPlaceholders.Append("{");
                    errorPlaceholders.Append(placeholderName);
                    errorPlaceholders.Append("}");
                    index4placeholderName++;
                    if (index4placeholderName != leftPlaceholderNum)
                    {
                        errorPlaceholders.Append(",");
                    }
                }
                throw new Exception("参数设置错误：URI资源参数resource4URI中还有" + errorPlaceholders.ToString() + "占位符未赋值！");
            }

            //加密通道是单向的，所在此将前次同启动之后的第一次请求的业务应用写为Native，不进行加密，这样就可以先完成协商两端的公私钥，协商完成之后终止Native方式，使用加密方式通信
            String serverXmlPublicKey = null;

            //3.2优化WebRequest请求URL，请求安全性---对path segment路径片段进行加密

            JalviRix.bean.ServerInfo serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            // The path is encrypted only when server info exists and requests encryption;
            // otherwise serverXmlPublicKey stays null and the response hook later takes the server
            // key from the response headers.
            if(serverInfo != null && serverInfo.needEncryptRequest)
            {
                // The server key arrives as URL-safe Base64 in Java form and is converted to the
                // .NET XML key format that the encryption calls take.
                serverXmlPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                resource4URI = HWHTTPSecurity.encryptRequestURL(resource4URI, serverXmlPublicKey);
            }

            //3.3 优化WebRequest请求头，将公钥放到请求头中

            String clientKey = URLSafeBase64Util.encodeBase64String2SafeUrl(HWHTTPSecurityConfig.clientPublicKey);
            // The encoded client key is split in two halves, each sent with a one-letter prefix;
            // for a length of 11, middle is 5, so "X-C-Public" carries characters 0 to 4 and
            // "X-C-Key" carries 5 to 10, and an odd extra character goes to the second half.
            int clientKeyLength = clientKey.Length;
            int clientKeyMiddle = clientKeyLength / 2;
            request.AddHeader("X-C-Public", "H" + clientKey.Substring(0, clientKeyMiddle));
            request.AddHeader("X-C-Key", "W" + clientKey.Substring(clientKeyMiddle, clientKeyLength - clientKeyMiddle));

            request.Resource = resource4URI;
            // The hook runs before RestSharp deserializes T, and it captures serverXmlPublicKey,
            // so a key rebuilt from headers stays with this request object for any retries.
            request.OnBeforeDeserialization = resp =>
            {
                String responseContent = resp.Content;

                log.Debug("响应体为："+ responseContent);
                // Only bodies starting with "HWResponseBody" are decrypted; any other body is
                // deserialized as it is.
                if (responseContent.StartsWith("HWResponseBody"))
                {
                    if(serverXmlPublicKey == null)
                    {
                        // Both "X-S-Public" and "X-S-Key" must be present, since Find returns null
                        // for a missing header and reading Value would throw.
                        String s_Public4URLSafeBase64HasHWHTTPSecurityHeader = (String)resp.Headers.ToList().Find(x => string.Compare(x.Name.Trim(), "X-S-Public".Trim(), true) == 0).Value;
                        String s_Public4URLSafeBase64 = s_Public4URLSafeBase64HasHWHTTPSecurityHeader.Substring(1);
                        String s_Key4URLSafeBase64HasHWHTTPSecurityHeader = (String)resp.Headers.ToList().Find(x => string.Compare(x.Name.Trim(), "X-S-Key".Trim(), true) == 0).Value;
                        s_Key4URLSafeBase64HasHWHTTPSecurityHeader = s_Key4URLSafeBase64HasHWHTTPSecurityHeader.Substring(1);


                        // This reverses the client-side split: strip the one-character prefix from
                        // each half, join the halves, and decode from URL-safe Base64 before
                        // converting to the XML key.
                        String s_keyBase64 = URLSafeBase64Util.decodeBase64SafeUrl2Base64String(s_Public4URLSafeBase64 + s_Key4URLSafeBase64HasHWHTTPSecurityHeader);
                        serverXmlPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(s_keyBase64);
                    }

                    // The X-S-RCode value is passed along with the client private key and the
                    // server public key so the body can be decrypted.
                    String rCode = (String)resp.Headers.ToList().Find(x => string.Compare(x.Name.Trim(), "X-S-RCode".Trim(), true) == 0).Value;
                    String responseBody = HWHTTPSecurity.decryptResponseBody(responseContent, HWHTTPSecurityConfig.clientXmlPrivateKey, serverXmlPublicKey, rCode);
                    // Both RawBytes and Content are replaced so that the deserializer, whichever
                    // field it reads, sees the plaintext.
                    resp.RawBytes = Encoding.UTF8.GetBytes(responseBody);
                    resp.Content = responseBody;
                }
            };

            return request;
        }

        /// <summary>
        /// 处理域名入里面的可能的协议头和/ 
        /// </summary>
        /// <returns></returns>
        protected internal static String handlerServerDomainName(String serverDomainName)
        {
            string protocol = null;
            // The scheme check ignores case, and a name with no scheme counts as http.
            if( serverDomainName.StartsWith("https://", true, null))
            {
                protocol = "https";
            }
            else if(serverDomainName.StartsWith("http://", true, null))
            {
                protocol = "http";
            }
            else 
            {
                protocol = "http";
            }
            // Only the scheme prefix and one trailing slash are removed, so "host//" keeps one
            // slash.
            serverDomainName = serverDomainName.StartsWith(@"http://", true, null)  ? serverDomainName.Substring(7) : serverDomainName;
            serverDomainName = serverDomainName.StartsWith(@"https://", true, null) ? serverDomainName.Substring(8) : serverDomainName;
            serverDomainName = serverDomainName.EndsWith(@"/") ? serverDomainName.Substring(0,serverDomainName.Length - 1) : serverDomainName;

            //域名部分统一小写，路径部分保持原样
            string[] segments = serverDomainName.Split('/');
            StringBuilder domainBuilder = new StringBuilder();
            for (int i = 0; i < segments.Length; i++)
            {
                if (i == 0)
                {
                    domainBuilder.Append(segments[i].ToLower());
                }
                else
                {
                    domainBuilder.Append("/");
                    domainBuilder.Append(segments[i]);
                }
            }
            serverDomainName = domainBuilder.ToString();

            // ContainsKey followed by TryAdd can race, but TryAdd simply returns false for the
            // losing thread, so the first protocol stored stays in place.
            if (!serverDomainProtocolMap.ContainsKey(serverDomainName))
            {
                try
                {
                    serverDomainProtocolMap.TryAdd(serverDomainName, protocol);
                }
                catch (Exception e)
                {
                    log.Error("添加元素错误：", e);
                }
            }

            if (!string.Equals(serverDomainProtocolMap[serverDomainName], protocol, StringComparison.CurrentCultureIgnoreCase))
            {
                throw new Exception("Contoso客户端禁止同一个域名同时使用http/https！");
            }

            return serverDomainName;
        }

        /// <summary>
        /// 获得单例的RestClient
        /// key：浏览器向服务器发起请求时，如果浏览器中不是单例的HttpRequest，那么在同一域名下，会建立多条Socket连接，传输数据；
        /// 如果HttpRequest复用的话，SA中，只会在服务器上建立唯一Socket连接，传输数据，连接上的数据没有处理完之前，浏览器无法继续通过同一个HttpRequest发起请求
        /// 所以HttpRequest应该考虑设计为单例的---要么就是用多线程给每个待发送出去的请求单独创建线程，要么就是进行等待
        /// RestClient继承自RestSharp父类，是一个可复用的httpclient，所以可以单例
        /// </summary>
        private static RestClient getSingletonRestClient(String serverDomainName)
        {
            //这行代码不能放到if else的最后面，否则，只要if成立，Request就是每次new的
            RestClient restClient = null;

            // Normalizing also guarantees that the protocol map has an entry for this domain
            // before it is read to build the base URL.
            serverDomainName = handlerServerDomainName(serverDomainName);

            if (!restClientMap.ContainsKey(serverDomainName))
            {
                restClient = new RestClient(serverDomainProtocolMap[serverDomainName] + @"://" + serverDomainName);
                restClient.CookieContainer = new CookieContainer();

                //设置User-Agent
                restClient.UserAgent = USER_AGENT;

                try
                {
                    // Two threads can both build a client here; TryAdd keeps only the first one.
                    restClientMap.TryAdd(serverDomainName, restClient);
                }
                catch (Exception e)
                {
                    log.Error("添加元素错误：", e);
                }
            }

            // The client is read back from the map instead of using the local one, so racing
            // threads all end up with the same stored instance.
            restClient = restClientMap[serverDomainName];

            // These are the client-level timeouts; the per-call limits that ExecuteWithRetry sets
            // on the request are not shown here.
            log.Info("【" + serverDomainName + "】对应的单例RestClient的超时设置为【请求超时：" + restClient.Timeout + "毫秒，响应超时：" + restClient.ReadWriteTimeout + "毫秒】");
            log.Info("restClientMap中RestClient的个数为：" + restClientMap.Count);

            return restClient;
        }

        /// <summary>
        /// One fault with the NetworkError name and a fixed message is returned for every
        /// connectivity failure, so callers cannot tell the causes apart.
        /// </summary>
        private static HWFaultException GetNetworkErrorException()
        {
            return new HWFaultException(HWFaultName.NetworkError,"无法连接到服务器，请检查您的网络。");
        }
    }
}
