/*
 * Lets another application domain request an SFVLR update token for a file id and public key on
 * behalf of the domain that built this object. The delegate's result is written into the owner
 * domain's data slot named by CallbackReturnObjID and is not returned.
 */
using JalviRix.common;
using JalviRix.core.sync.token;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求对指定文档的SFVLR授权Updata令牌的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用请求对指定文档的SFVLR授权Updata令牌方法，可以避免在申请令牌的时候远程类需要新建一个域，10次申请令牌需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplySFVLRUpdateToken:ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplySFVLRUpdateToken(string fileId,string pubKey,
            HWSyncFileTokenDelegate.ApplySFVLRUpdateToken applySFVLRUpdateToken)
        {
            this.fileId = fileId;
            this.pubKey = pubKey;
            this.applySFVLRUpdateToken = applySFVLRUpdateToken;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }
        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = applySFVLRUpdateToken.Invoke(fileId, pubKey);

            // If the delegate throws, this line is never reached and the key stays unset in the
            // owner domain.
            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }
        private string pubKey { get; set; }

        private HWSyncFileTokenDelegate.ApplySFVLRUpdateToken applySFVLRUpdateToken { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
