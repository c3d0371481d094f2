/*
 * Declares the delegate signatures for requesting sync tokens, which the upload and download token
 * makers store as fields. Every signature takes a fileId and a client public key. SFV upload and
 * download also take a version, chunk requests take a list of long pairs, and attachment upload
 * takes a file name and returns its own result type.
 */
using JalviRix.core.sync.bean;
using System;
using System.Collections.Generic;

namespace JalviRix.core.sync.token
{
    /// <summary>
    /// 令牌申请委托类
    /// </summary>
    internal class HWSyncFileTokenDelegate : System.MarshalByRefObject
    {
        /// <summary>
        /// 通用的委托接口
        /// </summary>
        /// <param name="fileId">文件ID</param>
        /// <param name="version">文件版本</param>
        /// <param name="pubKey">客户端公钥</param>
        /// <returns>申请结果</returns>
        public delegate HWFileSyncTokenApplyResult ApplySFVUploadToken(String fileId, long version, String pubKey);

        /// <summary>
        /// 通用的委托接口
        /// </summary>
        /// <param name="fileId">文件ID</param>
        /// <param name="chunkVersions">操作的块版本列表</param>
        /// <param name="pubKey">客户端公钥</param>
        /// <returns>申请结果</returns>
        public delegate HWFileSyncTokenApplyResult ApplyFileChunkUploadToken(String fileId, List<KeyValuePair<long, long>> chunkVersions, String pubKey);

        public delegate HWAttachUploadTokenApplyResult ApplyAttachmentUploadToken(String fileId, String filename, String pubKey);

        public delegate HWFileSyncTokenApplyResult ApplySFVDownToken(String fileId, long version, String pubKey);

        public delegate HWFileSyncTokenApplyResult ApplySFVLRUpdateToken(String fileId, String pubKey);

        public delegate HWFileSyncTokenApplyResult ApplySFVLRGetToken(String fileId, String pubKey);

        /// <summary>
        /// This has the same shape as ApplyFileChunkUploadToken; only the delegate type keeps
        /// download chunk requests apart from upload ones.
        /// </summary>
        public delegate HWFileSyncTokenApplyResult ApplyFileChunkDownToken(String fileId, List<KeyValuePair<long, long>> chunks, String pubKey);

        /// <summary>
        /// A null lease keeps remoted instances from expiring.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
