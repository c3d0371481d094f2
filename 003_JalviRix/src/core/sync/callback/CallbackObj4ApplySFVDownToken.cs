/*
 * Serializable callback that asks the stored delegate for an SFV down token for one file id and
 * version. ownerAppName is captured at construction, so callback() writes the result into the
 * domain AppDomainHelper returns for the creator's name, under CallbackReturnObjID. The result can
 * be read from there after the call.
 */
using JalviRix.common;
using JalviRix.core.sync.token;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求对指定文档的SFV授权Down令牌的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用请求对指定文档的SFV授权Down令牌方法，可以避免在申请令牌的时候远程类需要新建一个域，10次申请令牌需要新建10个新域。
    /// 导致应用程序超负载问题
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplySFVDownToken:ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplySFVDownToken(string fileId,long version, string pubKey,HWSyncFileTokenDelegate.ApplySFVDownToken applySFVDownToken)
        {
            this.fileId = fileId;
            this.version = version;
            this.pubKey = pubKey;
            this.applySFVDownToken = applySFVDownToken;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }
        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = applySFVDownToken.Invoke(fileId,version, pubKey);

            // The value is written to the owner's domain by name, not to the current one, because
            // this code may be running in a different domain from the one that asked.
            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }
        private long version { get; set; }
        private string pubKey { get; set; }

        private HWSyncFileTokenDelegate.ApplySFVDownToken applySFVDownToken { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
