// Stand-in for the vendor's server: the listener, the routing of REST resources and the faults.
// Resources are [HWResource] methods of the partial class HWRestServer, one source file per area.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace HWServer
{
    /// <summary>
    /// 启动参数
    /// </summary>
    public class HWServerOptions
    {
        /// <summary>0 = 任一空闲端口</summary>
        public int Port { get; set; }
        public string DataFolder { get; set; }
        /// <summary>是否要求客户端加密请求（/s/info 的 needEncryptRequest），并加密响应</summary>
        public bool Encrypt { get; set; }
        /// <summary>全局上传锁的有效期（秒）</summary>
        public const int LockSeconds = 120;
        /// <summary>令牌的 lifeCycle4Minutes</summary>
        public const int TokenMinutes = 15;
        public const bool CdnEnabled = false;
        public const string Bucket = "hwsync";
        public const string OssEndpoint = "oss-cn-local.aliyuncs.com";
    }

    /// <summary>
    /// 标记一个资源方法：object Method(HWServerRequest req)
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class HWResourceAttribute : Attribute
    {
        public string Verb { get; private set; }
        public string Path { get; private set; }
        /// <summary>为true时即使服务器要求加密也接受明文请求（/s/info、文件、OSS回调）</summary>
        public bool Plain { get; set; }

        public HWResourceAttribute(string verb, string path)
        {
            Verb = verb;
            Path = path;
        }
    }

    /// <summary>
    /// 业务错误：以 X-Fault-Name 头和 HWFault 响应体返回给客户端
    /// </summary>
    public class HWServerFault : Exception
    {
        public string FaultName { get; private set; }
        public string FaultCode { get; private set; }

        public HWServerFault(string faultName, string message, string faultCode) : base(message)
        {
            FaultName = faultName;
            FaultCode = faultCode;
        }
    }

    /// <summary>
    /// 一次请求：已解密的资源路径、占位符/查询参数和请求体
    /// </summary>
    public class HWServerRequest
    {
        private string bodyText;

        public HttpListenerContext Context { get; internal set; }
        public string Verb { get; internal set; }
        public string Path { get; internal set; }
        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();
        /// <summary>资源方法已自己写完响应时置为true</summary>
        public bool Handled { get; set; }
        internal HWServerSecurity Security { get; set; }

        /// <summary>请求体文本，HWRequestBody 开头的先解密</summary>
        public string BodyText
        {
            get
            {
                if (bodyText == null)
                {
                    using (var reader = new StreamReader(Context.Request.InputStream, Encoding.UTF8))
                    {
                        bodyText = reader.ReadToEnd();
                    }
                    if (bodyText.StartsWith(HWServerSecurity.REQUEST_BODY_PREFIX))
                    {
                        bodyText = Security.DecryptRequestBody(bodyText);
                    }
                }
                return bodyText;
            }
        }

        public T Body<T>()
        {
            try
            {
                T body = JsonConvert.DeserializeObject<T>(BodyText);
                if (body == null)
                {
                    throw new HWServerFault("WarnNotice", "请求体不能为空", "400");
                }
                return body;
            }
            catch (JsonException e)
            {
                throw new HWServerFault("WarnNotice", "请求体不是有效的JSON：" + e.Message, "400");
            }
        }

        public string Header(string name)
        {
            return Context.Request.Headers[name];
        }
    }

    /// <summary>
    /// 供应商服务器的替身
    /// </summary>
    public partial class HWRestServer
    {
        private class Route
        {
            public string Verb;
            public string[] Segments;
            public MethodInfo Method;
            public bool Plain;
        }

        private readonly List<Route> routes = new List<Route>();
        private readonly HttpListener listener = new HttpListener();
        private readonly HWServerSecurity security = new HWServerSecurity();

        public HWServerOptions Options { get; private set; }
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        public HWRestServer(HWServerOptions options)
        {
            Options = options;
            Directory.CreateDirectory(options.DataFolder);
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (HWResourceAttribute resource in method.GetCustomAttributes<HWResourceAttribute>())
                {
                    routes.Add(new Route { Verb = resource.Verb, Segments = resource.Path.Trim('/').Split('/'), Method = method, Plain = resource.Plain });
                }
            }
        }

        // Ports already served on by this process: a client keeps what it learnt of a server (its key,
        // its encryption) per address, so a later server never takes an earlier one's port.
        private static readonly HashSet<int> usedPorts = new HashSet<int>();

        public void Start()
        {
            Port = Options.Port;
            if (Port == 0)
            {
                lock (usedPorts)
                {
                    do
                    {
                        var probe = new TcpListener(IPAddress.Loopback, 0);
                        probe.Start();
                        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                        probe.Stop();
                    } while (!usedPorts.Add(Port));
                }
            }
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "HWServer" }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = new HWServerRequest { Context = context, Verb = context.Request.HttpMethod.ToUpperInvariant(), Security = security };
            try
            {
                object result;
                try
                {
                    result = Dispatch(request);
                }
                catch (TargetInvocationException e) when (e.InnerException is HWServerFault)
                {
                    throw e.InnerException;
                }
                if (!request.Handled)
                {
                    WriteJson(request, 200, result, null);
                }
            }
            catch (HWServerFault fault)
            {
                // 206：客户端约定的业务错误状态，X-Fault-Name 头说明是哪种错误
                var body = new { faultCode = fault.FaultCode, faultStr = fault.Message, faultName = fault.FaultName, go2URL = (string)null };
                TryWrite(() => WriteJson(request, 206, body, fault.FaultName));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("HWServer: " + context.Request.RawUrl + ": " + e);
                TryWrite(() =>
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                });
            }
        }

        private static void TryWrite(Action write)
        {
            try
            {
                write();
            }
            catch (Exception)
            {
                // 客户端已断开
            }
        }

        private object Dispatch(HWServerRequest request)
        {
            string rawUrl = request.Context.Request.RawUrl.TrimStart('/');
            // 加密的资源：hwapi=<URL安全Base64的RSA密文>
            bool encrypted = rawUrl.StartsWith(HWServerSecurity.REQUEST_URL_PREFIX);
            if (encrypted)
            {
                rawUrl = security.DecryptRequestURL(rawUrl.Substring(HWServerSecurity.REQUEST_URL_PREFIX.Length)).TrimStart('/');
            }
            string query = null;
            int queryStart = rawUrl.IndexOf('?');
            if (queryStart >= 0)
            {
                query = rawUrl.Substring(queryStart + 1);
                rawUrl = rawUrl.Substring(0, queryStart);
            }
            request.Path = rawUrl;
            string[] segments = rawUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

            bool pathKnown = false;
            foreach (Route route in routes)
            {
                var values = Match(route.Segments, segments, rawUrl.EndsWith("/"));
                if (values == null)
                {
                    continue;
                }
                pathKnown = true;
                if (route.Verb != request.Verb)
                {
                    continue;
                }
                if (Options.Encrypt && !route.Plain && !encrypted)
                {
                    throw new HWServerFault("NoPermission", "服务器要求加密请求，资源【" + rawUrl + "】的请求未加密", "403");
                }
                foreach (var pair in values)
                {
                    request.Params[pair.Key] = pair.Value;
                }
                if (query != null)
                {
                    foreach (string part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = part.Split(new[] { '=' }, 2);
                        request.Params[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                    }
                }
                return route.Method.Invoke(this, new object[] { request });
            }
            throw new HWServerFault("WarnNotice", pathKnown ? "资源【" + rawUrl + "】不支持" + request.Verb + "请求" : "资源【" + rawUrl + "】不存在", "404");
        }

        /// <summary>
        /// 按段匹配：{name} 匹配一段，{*name} 匹配余下的所有段（可为空）
        /// </summary>
        private static Dictionary<string, string> Match(string[] pattern, string[] segments, bool trailingSlash)
        {
            var values = new Dictionary<string, string>();
            for (int i = 0; i < pattern.Length; i++)
            {
                string p = pattern[i];
                if (p.StartsWith("{*"))
                {
                    string rest = string.Join("/", segments.Skip(i));
                    values[p.Substring(2, p.Length - 3)] = rest.Length > 0 && trailingSlash ? rest + "/" : rest;
                    return values;
                }
                if (i >= segments.Length)
                {
                    return null;
                }
                if (p.StartsWith("{"))
                {
                    values[p.Substring(1, p.Length - 2)] = segments[i];
                }
                else if (!string.Equals(p, segments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return pattern.Length == segments.Length ? values : null;
        }

        /// <summary>
        /// 写JSON响应；客户端带了公钥（X-C-Public/X-C-Key/X-C-RCode）且服务器要求加密时，加密并签名
        /// </summary>
        private void WriteJson(HWServerRequest request, int status, object body, string faultName)
        {
            HttpListenerResponse response = request.Context.Response;
            string text = JsonConvert.SerializeObject(body);
            string clientPublic = request.Header("X-C-Public");
            string clientKey = request.Header("X-C-Key");
            string rCode = request.Header("X-C-RCode");
            if (Options.Encrypt && !string.IsNullOrEmpty(clientPublic) && !string.IsNullOrEmpty(clientKey) && !string.IsNullOrEmpty(rCode))
            {
                var headers = new Dictionary<string, string>();
                text = security.EncryptResponseBody(text, clientPublic.Substring(1) + clientKey.Substring(1), rCode, headers);
                foreach (var header in headers)
                {
                    response.AddHeader(header.Key, header.Value);
                }
            }
            if (faultName != null)
            {
                response.AddHeader("X-Fault-Name", faultName);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "application/json;charset=UTF-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        internal static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        [HWResource("GET", "s/info", Plain = true)]
        private object GetServerInfo(HWServerRequest request)
        {
            return new { serverTime = Now(), needEncryptRequest = Options.Encrypt, publicKey4URLSafe = security.PublicKey4URLSafe };
        }
    }
}
