/*
 * Internal contract for uploading local changes from a given copy of the file, with progress
 * reported through IProgress.
 */
using JalviRix.core.sync.bean;
using JalviRix.core.sync.handler;
using System;

namespace JalviRix.core.sync.service
{
    /// <summary>
    /// 本地文件同步的增量上传服务接口
    /// </summary>
    interface IHWSyncFileIncrementalUploadService
    {
        bool UploadChange(String fileId,string uid, String localFileFullNameCopy4Upload, HWFileUploadChangeHandler fileUploadChangeHandler, IProgress<HWSyncFileSumInfo> progress);
    }
}
