/*
 * Sends a plain GET with HttpWebRequest and returns the raw response, which the caller must
 * dispose.
 */
using System.Net;

namespace JalviRix.common
{
    /// <summary>
    /// 原生HttpWebRequest请求工具
    /// </summary>
    internal class HttpWebResponseUtil
    {
        /// <summary>
        /// 创建GET方式的HTTP请求。非2xx的响应以WebException抛出。
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="timeout">超时时长（毫秒）</param>
        /// <param name="userAgent">未使用（调用方传入null）</param>
        /// <param name="cookies">未使用（调用方传入null）</param>
        /// <returns></returns>
        public static HttpWebResponse CreateGetHttpResponse(string url, int timeout, string userAgent, CookieCollection cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // The timeout, in milliseconds, bounds the wait for GetResponse.
            request.Timeout = timeout;
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
