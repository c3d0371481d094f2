/*
 * Whether CDN use is enabled, together with a hardware code; passed by reference across AppDomains
 * with a lease that never expires.
 */
using System;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件同步CDN状态
    /// </summary> 
    public class HWSyncFileCDNStatus : MarshalByRefObject
    {
        public bool enabled { get; set; }

        /// <summary>
        /// 硬件码
        /// </summary> 
        public string hardwareCode { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
