/*
 * Carries one request for download tokens for file chunks across application domains. The
 * constructor keeps the file id, the list of long pairs for the chunks, the public key and the
 * delegate, and creates a fresh result key. callback() calls the delegate and leaves its result as
 * data in the creating domain, so nothing comes back as a return value.
 */
using JalviRix.common;
using JalviRix.core.sync.token;
using System;
using System.Collections.Generic;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于请求采用差异下载方式同步文档时，为文件块请求下载令牌的方法调用，需要以回调的方式调用，回调函数类型。
    /// 通过回调方式调用申请文件块下载令牌的方法，可以避免在申请令牌的时候远程类需要新建一个域，10次申请令牌需要新建10个新域。
    /// 导致应用程序超负载问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4ApplyFileChunkDownToken : ICallback
    {
        /// <summary>
        /// This initializer runs when the object is built, so a serialized copy still carries the
        /// friendly name of the domain that created it.
        /// </summary>
        private string ownerAppName = AppDomain.CurrentDomain.FriendlyName;

        public CallbackObj4ApplyFileChunkDownToken(string fileId, List<KeyValuePair<long, long>> chunks, string pubKey,
            HWSyncFileTokenDelegate.ApplyFileChunkDownToken applyFileChunkDownToken)
        {
            this.fileId = fileId;
            this.chunks = chunks;
            this.pubKey = pubKey;
            this.applyFileChunkDownToken = applyFileChunkDownToken;
            CallbackReturnObjID = Guid.NewGuid().ToString("N");
        }
        public void callback()
        {
            // 这里需要把调用结果返回到远程域对象里去，通过指定key把结果返回到远程域里去
            var result = applyFileChunkDownToken.Invoke(fileId, chunks, pubKey);

            AppDomainHelper.GetAppDomain(ownerAppName).SetData(CallbackReturnObjID, result);
        }

        private string fileId { get; set; }
        private List<KeyValuePair<long, long>> chunks { get; set; }
        private string pubKey { get; set; }

        private HWSyncFileTokenDelegate.ApplyFileChunkDownToken applyFileChunkDownToken { get; set; }

        public string CallbackReturnObjID { get; private set; }
    }
}
