/*
 * Serializable request for an SFV upload token for one file id and version, signed off with a
 * public key. callback() invokes the stored delegate with these three values and puts the answer
 * into the creating domain's data under a per-instance GUID key, where the requester can find it.
 */
using JalviRix.common;
using JalviRix.core.sync.token;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求对指定文档的SFV授权Upload令牌的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用请求对指定文档的SFV授权Upload令牌方法，可以避免在申请令牌的时候远程类需要新建一个域，10次申请令牌需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplySFVUploadToken:ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplySFVUploadToken(string fileId,long version,string pubKey,
            HWSyncFileTokenDelegate.ApplySFVUploadToken applySFVUploadToken)
        {
            this.fileId = fileId;
            this.version = version;
            this.pubKey = pubKey;
            this.applySFVUploadToken = applySFVUploadToken;
            // The key is fixed at construction, so the requester knows it before handing the
            // object on.
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }
        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = applySFVUploadToken.Invoke(fileId, version, pubKey);

            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }
        private long version { get; set; }
        private string pubKey { get; set; }

        private HWSyncFileTokenDelegate.ApplySFVUploadToken applySFVUploadToken { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
