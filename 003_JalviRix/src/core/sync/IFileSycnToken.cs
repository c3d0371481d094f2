using JalviRix.core.sync.bean;
using System;
using System.Collections.Generic;

namespace JalviRix.core.sync
{
    /// <summary>
    /// 文件同步令牌相关操作：获取、更新
    /// </summary>
    public interface IFileSycnToken
    {
        /// <summary>
        /// 申请文件源最新版本下载令牌
        /// </summary>
        /// <returns></returns>
        HWFileSyncTokenApplyResult ApplySFVLRGetToken(String fileId, String pubKey);

        /// <summary>
        /// The update token for the latest-version reference, paired with the get token above.
        /// </summary>
        HWFileSyncTokenApplyResult ApplySFVLRUpdateToken(String fileId, String pubKey);

        /// <summary>
        /// 申请文件源变化差异块的下载令牌
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="version"></param>
        /// <param name="pubKey"></param>
        /// <returns></returns>
        HWFileSyncTokenApplyResult ApplySFVDownToken(String fileId, long version, String pubKey);

        /// <summary>
        /// 申请文件源变化差异块的上传令牌
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="version"></param>
        /// <param name="pubKey"></param>
        /// <returns></returns>
        HWFileSyncTokenApplyResult ApplySFVUploadToken(String fileId, long version,String pubKey);

        /// <summary>
        /// 申请文件源文件块下载令牌
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="chunks"></param>
        /// <param name="pubKey"></param>
        /// <returns></returns>
        HWFileSyncTokenApplyResult ApplyFileChunkDownToken(String fileId , List<KeyValuePair<long, long>> chunks, string pubKey);

        /// <summary>
        /// 申请文件源文件块上传令牌
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="chunks"></param>
        /// <param name="pubKey"></param>
        /// <returns></returns>
        HWFileSyncTokenApplyResult ApplyFileChunkUploadToken(String fileId ,List<KeyValuePair<long, long>> chunkVersions,string pubKey);

        /// <summary>
        /// Returns a different result type from the other token methods.
        /// </summary>
        HWAttachUploadTokenApplyResult ApplyAttachmentUploadToken(string fileId ,string filename, string pubKey);
    }
}
