/*
 * Result of requesting a file-sync token: a success flag and error text, the serialized token, its
 * lifetime in minutes and its server-side creation time. It is passed by reference between
 * AppDomains, with a lease that never expires.
 */
using System;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件同步token申请结果
    /// </summary> 
    public class HWFileSyncTokenApplyResult : MarshalByRefObject
    {
        public bool success { get; set; }

        public string error { get; set; }

        /// <summary>
        /// 序列化的文件同步token字符串
        /// </summary> 
        public string tokenCode { get; set; }

        /// <summary>
        /// token生命周期（单位：分钟）
        /// </summary> 
        public long lifeCycle4Minutes { get; set; }

        /// <summary>
        /// token创建时间（服务端时间）
        /// </summary> 
        public long createTimeInServer { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
