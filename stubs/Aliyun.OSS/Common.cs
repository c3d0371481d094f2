// Stand-in for the Aliyun OSS SDK's Aliyun.OSS.Common types (Aliyun.OSS.SDK), which no registry
// here serves.
using System;

namespace Aliyun.OSS.Common
{
    public class ClientConfiguration
    {
        public bool IsCname { get; set; }
        public bool EnalbeMD5Check { get; set; }

        /// <summary>
        /// Bytes moved between two progress events.
        /// </summary>
        public long ProgressUpdateInterval { get; set; } = 8192;

        /// <summary>
        /// Milliseconds; used for the upload callback's request.
        /// </summary>
        public int ConnectionTimeout { get; set; } = -1;
        public int MaxErrorRetry { get; set; } = 3;
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string ProxyDomain { get; set; }
    }

    public class OssException : Exception
    {
        public OssException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
            RequestId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        public string ErrorCode { get; private set; }
        public string RequestId { get; private set; }
    }
}
