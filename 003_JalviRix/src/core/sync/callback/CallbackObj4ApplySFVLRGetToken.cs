/*
 * Holds a request for an SFVLR get token, which needs only a file id and a public key. callback()
 * runs the delegate and stores whatever it returns in the owner domain, keyed by
 * CallbackReturnObjID. Nothing is stored under that key before callback() completes.
 */
using JalviRix.common;
using JalviRix.core.sync.token;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求对指定文档的SFVLR授权Get令牌的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用请求对指定文档的SFVLR授权Get令牌方法，可以避免在申请令牌的时候远程类需要新建一个域，10次申请令牌需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplySFVLRGetToken : ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplySFVLRGetToken(string fileId,string pubKey, HWSyncFileTokenDelegate.ApplySFVLRGetToken applySFVLRGetToken)
        {
            this.fileId = fileId;
            this.pubKey = pubKey;
            this.applySFVLRGetToken = applySFVLRGetToken;
            // A new key per instance keeps the results of separate requests apart.
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }

        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = applySFVLRGetToken.Invoke(fileId, pubKey);

            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }
        private string pubKey { get; set; }

        private HWSyncFileTokenDelegate.ApplySFVLRGetToken applySFVLRGetToken { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
