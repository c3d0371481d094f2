/*
 * Packages a CDN status query for one hardware code so that it can be run from another domain.
 * callback() hands the hardware code to the stored delegate. It then writes the delegate's result
 * into the creating domain under CallbackReturnObjID, a per-instance hex GUID.
 */
using JalviRix.common;
using JalviRix.core.sync.strategy;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于获取需要以CDN地址优先做文档上传下载的大文档大小限制方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用获取同步文档上传下载的大文档大小限制配置的方法，可以避免远程类需要新建一个域，10次申请锁需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4GetCDNStatus:ICallback
    {
        /// <summary>
        /// Captured at construction, before the object can be serialized.
        /// </summary>
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4GetCDNStatus(string hardwareCode, HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate getCDNStatus)
        {
            this.hardwareCode = hardwareCode;
            this.getCDNStatus = getCDNStatus;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }

        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = getCDNStatus.Invoke(hardwareCode);

            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string hardwareCode { get; set; }

        private HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate getCDNStatus { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
