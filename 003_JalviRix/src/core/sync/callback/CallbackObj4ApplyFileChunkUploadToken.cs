/*
 * Wraps a request for upload tokens for changed file chunks so that it can be executed from
 * another application domain. callback() passes the file id, the chunkVersions pairs and the
 * public key to the stored delegate. It then parks the result in the owner domain's data under
 * CallbackReturnObjID.
 */
using JalviRix.common;
using JalviRix.core.sync.token;
using System;
using System.Collections.Generic;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求为修改了的文档（副本与最新版本的差异）的文件块，申请上传令牌的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用申请文件块上传令牌的方法，可以避免在申请令牌的时候远程类需要新建一个域，10次申请令牌需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplyFileChunkUploadToken :ICallback
    {
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplyFileChunkUploadToken(string fileId,List<KeyValuePair<long,long>> chunkVersions,string pubKey,
            HWSyncFileTokenDelegate.ApplyFileChunkUploadToken applyFileChunkUploadToken)
        {
            this.fileId = fileId;
            this.chunkVersions = chunkVersions;
            this.pubKey = pubKey;
            this.applyFileChunkUploadToken = applyFileChunkUploadToken;
            // The "N" format gives 32 hex digits with no hyphens. Each instance gets its own key,
            // so two requests in flight store their results under different names.
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }
        public void callback()
        {
            var result = applyFileChunkUploadToken.Invoke(fileId, chunkVersions, pubKey);

            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }
        private string fileId { get; set; }
        private List<KeyValuePair<long,long>> chunkVersions { get; set; }
        private string pubKey { get; set; }

        private HWSyncFileTokenDelegate.ApplyFileChunkUploadToken applyFileChunkUploadToken { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
