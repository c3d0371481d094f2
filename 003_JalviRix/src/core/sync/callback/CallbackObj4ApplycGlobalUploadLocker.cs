/*
 * Lets another application domain ask for a file's global upload lock on behalf of the domain that
 * created this object. The constructor captures the file id, uid, hardware code, client IP and the
 * ApplyUploadLocker delegate. callback() invokes the delegate with those four values and stores
 * the answer via SetData under CallbackReturnObjID, in the domain named by ownerAppName.
 */
using JalviRix.common;
using JalviRix.core.sync.locker;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求获取全局同步文档上传锁的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用请求获取全局同步文档上传锁的方法，可以避免在获取锁的时候远程类需要新建一个域，10次申请锁需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplycGlobalUploadLocker:ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplycGlobalUploadLocker(string fileId,string uid,string hardwareCode,string clientIP,
            HWSyncFileGlobalUploadLockerDelegate.ApplyUploadLocker applyUploadLocker)
        {
            this.fileId = fileId;
            this.uid = uid;
            this.hardwareCode = hardwareCode;
            this.clientIP = clientIP;
            this.applyUploadLocker = applyUploadLocker;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }
       

        private string fileId { get; set; }

        private string uid { get; set; }

        private string hardwareCode { get; set; }
        private string clientIP { get; set; }

        private HWSyncFileGlobalUploadLockerDelegate.ApplyUploadLocker applyUploadLocker { get; set; }

        public string CallbackReturnObjID { get; private set; }

        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = applyUploadLocker.Invoke(fileId, uid, hardwareCode,clientIP);


            // The result is stored rather than returned because callback() returns void; the
            // domain data key is the only channel back to the requester.
            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }
    }
}
