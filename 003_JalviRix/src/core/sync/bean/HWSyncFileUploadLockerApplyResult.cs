/*
 * Outcome of requesting an upload lock: success flag, message, the lock details and the server
 * time; passed by reference across AppDomains with a never-expiring lease.
 */
using System;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件上传锁申请结果
    /// </summary> 
    public class HWSyncFileUploadLockerApplyResult : MarshalByRefObject
    {
        public bool success { get; set; }

        public string message { get; set; }

        /// <summary>
        /// 文件上传锁信息
        /// </summary> 
        public HWSyncFileUploadLockerInfo lockerInfo { get; set; }

        public long serverTime { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
