/*
 * Lets another application domain release a file's global upload lock for the domain that created
 * this object. The file id, uid and hardware code are kept with the ReleaseUploadLocker delegate.
 * callback() invokes it and records its result in the owner domain's data under
 * CallbackReturnObjID instead of returning it.
 */
using JalviRix.common;
using JalviRix.core.sync.locker;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求主动释放全局同步文档上传锁的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用请求获取全局同步文档上传锁的方法，可以避免在获取锁的时候远程类需要新建一个域，10次申请锁需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ReleasecGlobalUploadLocker :ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ReleasecGlobalUploadLocker(string fileId, string uid, string hardwareCode, HWSyncFileGlobalUploadLockerDelegate.ReleaseUploadLocker releaseUploadLocker)
        {
            this.fileId = fileId;
            this.uid = uid;
            this.hardwareCode = hardwareCode;
            this.releaseUploadLocker = releaseUploadLocker;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }

        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = releaseUploadLocker.Invoke(fileId, uid, hardwareCode);

            // The key was generated in the constructor, so the requester can look the result up
            // under it after callback() returns.
            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }

        private string uid { get; set; }

        private string hardwareCode { get; set; }

        private HWSyncFileGlobalUploadLockerDelegate.ReleaseUploadLocker releaseUploadLocker { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
