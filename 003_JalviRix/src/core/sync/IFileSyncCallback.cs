/*
 * Callbacks that a sync run reports to: download and upload progress as HWSyncFileSumInfo, plus
 * success or failure after each direction. Failures carry a level and a message.
 */
using JalviRix.core.sync.bean;
using JalviRix.core.sync.callback;
using JalviRix.core.sync.constant;
using System;

namespace JalviRix.core.sync
{
    /// <summary>
    /// 文件同步回调相关操作
    /// </summary>
    public interface IFileSyncCallback
    {
        void ReportDownProgress(HWSyncFileSumInfo syncFileSumInfo);

        void DoAfterSuccessDown(String fileId, string uid, long version);

        void DoAfterFailedDown(String fileId, string uid, long version, HWFailureLevel failureLevel, string message);

        void ReportUploadProgress(HWSyncFileSumInfo syncFileSumInfo);

        void DoAfterSuccessUpload(String fileId, string uid);

        /// <summary>
        /// The fault argument may be omitted, and then it is Unknown. C# takes that default from
        /// the interface when the call is made through the interface type.
        /// </summary>
        void DoAfterFailedUpload(String fileId,string uid, HWFailureLevel failureLevel, string message, HWFileSyncFault fileSyncFault=HWFileSyncFault.Unknown);

    }
}
