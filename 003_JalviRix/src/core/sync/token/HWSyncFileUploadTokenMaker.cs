/*
 * Holds the delegates an upload uses: reading and updating the SFV LR token, the SFV and chunk
 * upload tokens, the attachment upload token and the CDN status. It mirrors the download maker,
 * with the write-side requests added. Every field is public, set by the caller, and null until
 * assigned.
 */
using JalviRix.core.sync.strategy;

namespace JalviRix.core.sync.token
{
    /// <summary>
    /// 文件上传同步token制作类
    /// </summary>
    internal class HWSyncFileUploadTokenMaker : System.MarshalByRefObject
    {
        /// <summary>
        /// 获取SFV文件LR的token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplySFVLRGetToken ApplySFVLRGetToken;

        /// <summary>
        /// 更新SFV文件LR的token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplySFVLRUpdateToken ApplySFVLRUpdateToken;

        /// <summary>
        /// 更新SFV文件的token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplySFVUploadToken ApplySFVUploadToken;

        /// <summary>
        /// 更新文件块的token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplyFileChunkUploadToken ApplyChunkUploadToken;

        /// <summary>
        /// 申请附件token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplyAttachmentUploadToken ApplyAttachmentUploadToken;

        /// <summary>
        /// 获取文件的CDN状态
        /// </summary>
        public HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate GetCDNStatus;

        /// <summary>
        /// Null means the remoted object has no lease timeout.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
