/*
 * Packs one request for an attachment upload token into a serializable object that another
 * application domain can run. The constructor stores the file id, file name, public key and the
 * delegate to call. callback() invokes the delegate with them and does not return the result.
 * Instead it stores the result with AppDomain.SetData under CallbackReturnObjID, in the domain
 * that AppDomainHelper finds for ownerAppName. The caller can read the token back by that key once
 * callback() has finished.
 */
using JalviRix.common;
using JalviRix.core.sync.token;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求为同步文档配置上传下载附件的时候，为指定附件申请上传令牌的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用申请附件上传令牌的方法，可以避免在申请令牌的时候远程类需要新建一个域，10次申请令牌需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplyAttachmentUploadToken:ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplyAttachmentUploadToken(string fileId, string filename, string pubKey,
            HWSyncFileTokenDelegate.ApplyAttachmentUploadToken applyAttachmentUploadToken)
        {
            this.fileId = fileId;
            this.filename = filename;
            this.applyAttachmentUploadToken = applyAttachmentUploadToken;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
            this.pubKey = pubKey;
        }

        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = applyAttachmentUploadToken.Invoke(fileId, filename, pubKey);

            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }
        private string filename { get; set; }
        private string pubKey { get; set; }

        private HWSyncFileTokenDelegate.ApplyAttachmentUploadToken applyAttachmentUploadToken { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
