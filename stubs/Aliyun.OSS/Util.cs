// Stand-in for the Aliyun OSS SDK's Aliyun.OSS.Util helpers (Aliyun.OSS.SDK), which no registry
// here serves. The callback headers are Base64 JSON, read back by OssClient.PutObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Aliyun.OSS.Util
{
    public static class OssUtils
    {
        /// <summary>
        /// Base64 of the MD5 of the next partSize bytes of input.
        /// </summary>
        public static string ComputeContentMd5(Stream input, long partSize)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] buffer = new byte[8192];
                long left = partSize;
                int read;
                while (left > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                {
                    md5.TransformBlock(buffer, 0, read, null, 0);
                    left -= read;
                }
                md5.TransformFinalBlock(buffer, 0, 0);
                return Convert.ToBase64String(md5.Hash);
            }
        }
    }

    public static class HttpHeaders
    {
        public const string Callback = "x-oss-callback";
        public const string CallbackVar = "x-oss-callback-var";
    }

    public enum CallbackBodyType
    {
        Url,
        Json
    }

    public class CallbackHeaderBuilder
    {
        private readonly string callbackUrl;
        private readonly string callbackBody;

        public CallbackHeaderBuilder(string callbackUrl, string callbackBody)
        {
            this.callbackUrl = callbackUrl;
            this.callbackBody = callbackBody;
        }

        public CallbackBodyType CallbackBodyType { get; set; }

        public string Build()
        {
            string bodyType = CallbackBodyType == CallbackBodyType.Json ? "application/json" : "application/x-www-form-urlencoded";
            var header = new Dictionary<string, string> { { "callbackUrl", callbackUrl }, { "callbackBody", callbackBody }, { "callbackBodyType", bodyType } };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header)));
        }
    }

    public class CallbackVariableHeaderBuilder
    {
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>();

        public CallbackVariableHeaderBuilder AddCallbackVariable(string key, string value)
        {
            variables[key] = value;
            return this;
        }

        public string Build()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(variables)));
        }
    }
}
