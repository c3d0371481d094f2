using System.Net;

namespace JalviRix.common
{
    /// <summary>
    /// 原生HttpWebRequest请求工具
    /// </summary>
    internal class HttpWebResponseUtil
    {
        /// <summary>
        /// 创建GET方式的HTTP请求。userAgent和cookies为空时不设置；非2xx的响应以WebException抛出。
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="timeout">超时时长（毫秒）</param>
        /// <param name="userAgent">请求的客户端浏览器信息，可以为空</param>
        /// <param name="cookies">随同HTTP请求发送的Cookie信息，可以为空</param>
        /// <returns></returns>
        public static HttpWebResponse CreateGetHttpResponse(string url, int timeout, string userAgent, CookieCollection cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = timeout;
            if (!string.IsNullOrEmpty(userAgent))
            {
                request.UserAgent = userAgent;
            }
            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
