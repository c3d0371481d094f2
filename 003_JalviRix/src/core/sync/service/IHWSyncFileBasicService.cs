/*
 * Internal contract for the local side of file sync, with every operation keyed by fileId and uid.
 * Each method returns a bool and passes its answers and a message through out parameters. It
 * covers setting up local metadata, looking up the owner, setting the open mode, and checking for
 * existence, changes, latest version and locks. It also covers the server's latest version
 * reference, the local version number, and the attachment list and root. Server access goes
 * through delegates that the caller passes in.
 */
using JalviRix.core.sync.bean;
using JalviRix.core.sync.constant;
using JalviRix.core.sync.handler;
using JalviRix.core.sync.strategy;
using JalviRix.core.sync.token;
using System;
using System.Collections.Concurrent;

namespace JalviRix.core.sync.service
{
    /// <summary>
    /// 本地文件同步的基本操作
    /// </summary>
    interface IHWSyncFileBasicService
    {
        bool InitLocalSyncFileMeta(String fileId,String uid, HWSyncFileMetaParam syncFileMetaParam, out String localSyncFileFullName, out String msg);

        bool GetLocalSyncFileMeta(String fileId,String uid,out HWLocalSyncFileMeta meta, out String msg);

        bool GetLocalSyncFileOwner(String localFileFullName, out HWSyncFileOwnerSimpleInfo syncFileOwnerSimpleInfo, out String msg);

        bool SetOpenModel(String fileId, String uid, HWFileUploadChangeHandler fileUploadChangeHandler, HWFileOpenModel openModel, out String localSyncFileFullName, out String msg);

        bool CheckLocalFileIsExist( String fileId, String uid, out bool isExist, out String msg);

        bool CheckLocalFileIsChanged(String fileId, String uid, out bool isChanged, out String msg);

        bool CheckLocalFileIsLatestVersion(String fileId,String uid, HWSyncFileTokenDelegate.ApplySFVLRGetToken applySFVLRGetToken, HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate GetCDNStatus, out bool isLatestVersion, out String msg);

        bool CheckLocalFileIsLocked(String fileId, String uid, out bool isLocked, out String msg);

        bool GetServerFileVersionLatestReference(String fileId, String uid, HWSyncFileTokenDelegate.ApplySFVLRGetToken applySFVLRGetToken,  out HWServerFileVersionLatestReference serverFileVersionLatestReference, out String msg);

        bool GetLocalFileVersion(String fileId, String uid, out long version, out String msg);
        /// <summary>
        /// File names come last as params, so any number of them, including none, can follow the
        /// out message.
        /// </summary>
        bool SetSyncAttachments(string fileId, string uid, out string msg, params string[] filename);
        bool GetSyncAttachments(string fileId, string uid, out string[] fileFullNames, out string msg);

        bool GetSyncAttachmentRoot(string fileId, string uid, out string root, out string msg);
    }
}
