/*
 * Carries three delegate fields for applying for, refreshing and releasing a file's global upload
 * lock, so the lock behaviour is whatever methods are assigned to them. The fields start as null
 * and must be assigned before they are invoked. As a MarshalByRefObject it is used across domains
 * through a proxy.
 */
using System;
using static JalviRix.core.sync.locker.HWSyncFileGlobalUploadLockerDelegate;

namespace JalviRix.core.sync.locker
{
    /// <summary>
    /// 同步文件全局上传锁管理器：注意，默认都是异步执行
    /// -------------------
    /// 注意：由于申请上传锁有速度要求，应尽快执行，为此调用层可以提前申请上传锁
    /// 注意：然后，如果申请成功，才用ask方法进行上传询问
    /// -------------------
    /// </summary>
    internal class HWSyncFileGlobalUploadLockerManager : MarshalByRefObject
    {

        /// <summary>
        /// 申请上传锁的方法
        /// </summary>
        public ApplyUploadLocker ApplyUploadLocker;

        /// <summary>
        /// 刷新上传锁的方法
        /// </summary>
        public RefreshUploadLocker RefreshUploadLocker;

        /// <summary>
        /// 释放上传锁的方法
        /// </summary>
        public ReleaseUploadLocker ReleaseUploadLocker;

        #region 覆盖基类的无限生命时间--使用代理【此处是服务器端进程】则需要重写基类的InitializeLifetimeService()方法，实现永久生存期，否则代理调用时服务器进程会出现“因使用时间长而丢失链接的异常”！

        /// <summary>
        /// 重写基类的InitializeLifetimeService()方法，实现永久生存期，否则代理调用时服务器进程会出现“因使用时间长而丢失链接的异常”！
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // A null lease means the object never expires from inactivity.
            return null;
        }


        #endregion
    }
}
