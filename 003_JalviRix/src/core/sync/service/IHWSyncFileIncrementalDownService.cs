/*
 * Internal contract for incremental download. It pulls server changes into the local file,
 * optionally discarding local edits, or exports a given server version to a directory, reporting
 * progress in both cases.
 */
using JalviRix.core.sync.bean;
using JalviRix.core.sync.handler;
using System;

namespace JalviRix.core.sync.service
{
    /// <summary>
    /// 本地文件同步的增量下载服务接口
    /// </summary>
    interface IHWSyncFileIncrementalDownService
    {
        bool DownChange(String fileId, string uid, HWFileDownChangeHandler fileDownChangeHandler, bool giveUpLocalChange, IProgress<HWSyncFileSumInfo> progress);

        bool ExportServerFile(String fileId, string uid,long version2Export,String localStoreDirectory, HWFileDownChangeHandler fileDownChangeHandler, IProgress<HWSyncFileSumInfo> progress);
    }
}
