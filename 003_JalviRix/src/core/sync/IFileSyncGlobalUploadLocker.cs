using JalviRix.core.sync.bean;
using JalviRix.core.sync.constant;
using System;

namespace JalviRix.core.sync
{
    /// <summary>
    /// 文件在客户端与服务端同步时的锁：写锁的相关操作，写锁则是涉及全局，在网站文件被写入的终保障措施！
    /// </summary>
    public interface IFileSyncGlobalUploadLocker
    {
        /// <summary>
        /// 申请写锁
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        HWSyncFileUploadLockerApplyResult ApplycGlobalUploadLocker(String fileId, String uid, String hardwareCode, String clientIP);

        /// <summary>
        /// 更新写锁
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        HWSyncFileUploadLockerApplyResult RefreshcGlobalUploadLocker(String fileId, String uid,string hardwareCode);

        /// <summary>
        /// 释放文件同步时上传写锁：官方提示：如果没有释放锁 将一直被锁定，而后只有锁的所有人才能修改文件。如果锁的所有人未再进行修改，则其他人也无法获取锁！
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        bool ReleasecGlobalUploadLocker(String fileId, String uid, String hardwareCode);

    }
}
