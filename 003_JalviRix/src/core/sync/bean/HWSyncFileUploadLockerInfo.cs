/*
 * Records who holds a file's upload lock: file and user ids, hardware code, apply time and two IP
 * fields; passed by reference across AppDomains with a never-expiring lease.
 */
using System;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件上传锁信息
    /// </summary> 
    public class HWSyncFileUploadLockerInfo : MarshalByRefObject
    {
        public string fileId { get; set; }
        public string uid { get; set; }
        public string hardwareCode { get; set; }
        public long applyTime { get; set; }

        public string clientIP { get; set; }

        public string requestIP { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
