using JalviRix.core.sync.bean;
using RestSharp;
using System;

namespace JalviRix.core.sync.locker
{
    /// <summary>
    /// 同步文件全局上传锁的代理类。
    /// -------------------
    /// 都支持异步调用【当前方法不会阻塞，有回调】
    /// -------------------
    /// </summary>
    internal class HWSyncFileGlobalUploadLockerDelegate:MarshalByRefObject
    {
        #region 外部扩展委派--申请上传锁 

        /// <summary>
        /// 申请上传锁的委派方法：外部扩展点【用来异步执行申请操作，不要阻塞主线程】
        /// 说明：注意调用的时候需要考虑FL还没完成的情况，如果此时收到000正常，应等待FL并解锁URL后，再放URL给客户端。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="hardwareCode"></param>
        /// <param name="clientIP"></param>
        /// <returns></returns>
        public delegate HWSyncFileUploadLockerApplyResult ApplyUploadLocker(string fileId, string uid, string hardwareCode, string clientIP);

        #endregion

        #region 外部扩展委派--刷新上传锁 

        /// <summary>
        /// 刷新上传锁的委派方法：外部扩展点【用来异步执行刷新操作，不要阻塞主线程】
        /// 说明：外部扩展点需要从请求头里获取FILE-ID以及UID
        /// 说明：用户长时间上传过程中需要让锁失效时间往后延长，避免上传过程中锁失效了。
        /// 注意：不应该添加同时刷新下载时间的功能，如果这么做可能客户端断电，无法及时释放下载锁。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="hardwareCode"></param>
        /// <returns></returns>
        public delegate HWSyncFileUploadLockerApplyResult RefreshUploadLocker(string fileId, string uid, string hardwareCode);

        #endregion

        #region 外部扩展委派--释放上传锁 

        /// <summary>
        /// 释放上传锁的委派方法：外部扩展点
        /// -------------
        /// 注意：文件【正常上传结束】后或【取消上传或链接断开】，都需要更新下载时间【避免让计数失效，计数失效则无法释放】，然后释放文件上传锁，否则中途中断文件不再能认为是最新版本，永远不用释放文件的上传锁的
        /// 说明：释放的时候需要更新下载时间，以避免最后一次计数是0导致无法释放
        /// 说明：外部扩展--释放上传锁的同时解除下载锁定--@see HWSyncFileGlobalDownLockerDelegate--取消下载时间和释放下载锁的代理方法
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="hardwareCode"></param>
        /// <returns></returns>
        public delegate bool ReleaseUploadLocker(string fileId, string uid, string hardwareCode);

        #endregion

        #region 覆盖基类的无限生命时间

        /// <summary>
        /// 重写基类的InitializeLifetimeService()方法，实现永久生存期，否则代理调用时服务器进程会出现“因使用时间长而丢失链接的异常”！
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion

    }
}
