/*
 * Lets another application domain refresh a file's global upload lock for the domain that built
 * this object. The file id, uid and hardware code are stored with the RefreshUploadLocker
 * delegate. callback() calls the delegate with them and saves its result via SetData under
 * CallbackReturnObjID in the domain found for ownerAppName.
 */
using JalviRix.common;
using JalviRix.core.sync.locker;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求刷新全局同步文档上传锁的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用请求获取全局同步文档上传锁的方法，可以避免在获取锁的时候远程类需要新建一个域，10次申请锁需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4RefreshcGlobalUploadLocker :ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4RefreshcGlobalUploadLocker(string fileId, string uid, string hardwareCode, HWSyncFileGlobalUploadLockerDelegate.RefreshUploadLocker refreshUploadLocker)
        {
            this.fileId = fileId;
            this.uid = uid;
            this.hardwareCode = hardwareCode;
            this.refreshUploadLocker = refreshUploadLocker;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }

        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = refreshUploadLocker.Invoke(fileId, uid, hardwareCode);

            // If RefreshUploadLocker throws, no value is stored and the exception reaches whoever
            // called callback().
            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }

        private string uid { get; set; }

        private string hardwareCode { get; set; }

        private HWSyncFileGlobalUploadLockerDelegate.RefreshUploadLocker refreshUploadLocker { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
