/*
 * Internal contract for server-side storage of sync data, with every call keyed by a token code.
 * Latest-version references are read and updated with a bool result and an out message, and the
 * read is told whether CDN is enabled. Versions, chunks and attachments are fetched or added
 * through result objects. These transfer calls take an HWSyncFileSumInfo, an IProgress that
 * reports it, and a CancellationToken.
 */
using JalviRix.bean;
using JalviRix.core.sync.bean;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace JalviRix.core.sync.dao.server
{
    /// <summary>
    /// 服务器文件存储与获取数据访问接口
    /// </summary>
    interface IHWServerFileStorageDao
    {
        bool GetServerFileVersionLatestReference(string tokenCode, bool isCDNEnabled, out HWServerFileVersionLatestReference serverFileVersionLatestReference, out String msg);

        bool UpdateServerFileVersionLatestReference(string tokenCode, HWServerFileVersionLatestReference serverFileVersionLatestReference, out String msg);

        Result4GetServerFileVersion GetServerFileVersion(long version, string tokenCode, bool isCDNEnabled, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel);
        HWCommonResult AddServerFileVersion(HWServerFileVersion serverFileVersion, string tokenCode, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel);

        Result4GetServerFileChunk GetServerFileChunk(HWChunk chunk,long chunkSize, string tokenCode,bool isCDNEnabled, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel);

        /// <summary>
        /// The chunk's bytes come from the caller's stream, and chunkSize is passed alongside the
        /// HWChunk.
        /// </summary>
        HWCommonResult AddServerFileChunk(HWChunk chunk,long chunkSize, Stream content,string tokenCode, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel);

        HWCommonResult AddServerAttachment(String fileFullName,String attachmentRoot ,string tokenCode, Boolean publicRead , HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel);

    }
}
