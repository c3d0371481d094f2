/*
 * Network settings for a request: two timeouts, a retry count and optional headers. The
 * constructor sets both timeouts to 10000, retries to 2 and headers to null. The properties are
 * plain, so any value, including zero or a negative number, is kept as given.
 */
using System;
using System.Collections.Generic;

namespace JalviRix.bean
{
    /// <summary>
    /// 网络请求参数
    /// </summary>
    public class NetParam
    {
        public NetParam()
        {
            this.requestTimeout = 10000;
            this.responseTimeout = 10000;
            this.requestRetryTimes = 2;
            this.requestHeaders = null;
        }

        /// <summary>
        /// 请求送出最大等待时间
        /// </summary>
        public int requestTimeout { get; set; }

        /// <summary>
        /// 请求送出之后对方服务器处理的最大等待时间
        /// </summary>
        public int responseTimeout { get; set; }

        /// <summary>
        /// 失败后的重试次数
        /// </summary>
        public int requestRetryTimes { get; set; }


        /// <summary>
        /// 请求头
        /// </summary>
        public Dictionary<String, String> requestHeaders { get; set; }

    }
}
