/*
 * Downloads the server's copy of a synced file into a hidden temporary copy next to the local
 * file, checks it, and then either overwrites the local file and its version record (DownChange)
 * or copies it out under a versioned name (ExportServerFile). Both entry methods run the same
 * sequence under a per-file monitor. They resolve the local metadata and storage dao, get a token
 * and the latest version reference, pick the target version, and read the local version record.
 * Without a record or local file, DownServerFileByAllChunks writes every chunk. Otherwise
 * CompareDifference4Down finds the chunks whose fingerprints differ and
 * DownServerFileByChangeChunks patches only those into the copy. The serverFileStorageDao field is
 * reassigned on each entry call and read by the chunk helpers. The finally block deletes the
 * temporary copy and releases the monitor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.callback;
using JalviRix.core.sync.constant;
using JalviRix.core.sync.dao.client;
using JalviRix.core.sync.dao.client.impl;
using JalviRix.core.sync.dao.server;
using JalviRix.core.sync.handler;
using JalviRix.core.sync.locker;
using JalviRix.core.sync.strategy;
using JalviRix.core.sync.token;
using JalviRix.core.sync.token.aliyun;
using JalviRix.core.sync.util;
using log4net;


namespace JalviRix.core.sync.service
{
    /// <summary>
    /// 客户端下载文件实现
    /// </summary>
    class HWSyncFileIncrementalDownService : IHWSyncFileIncrementalDownService
    {
        
        /// <summary>
        ///     客户端文件版本存储处理接口对象
        /// </summary>
        private IHWClientFileVesionDao clientFileVesionDao = new HWClientFileVesionDao();

        /// <summary>
        ///     同步云盘文件服务端文件存储对象
        /// </summary>
        private IHWServerFileStorageDao serverFileStorageDao;
        /// <summary>
        ///     同步云盘基础服务
        /// </summary>
        private IHWSyncFileBasicService syncFileBasicService = new HWSyncFileBasicService();

        /// <summary>
        ///     更新下载指定的服务器上的文件
        /// </summary>
        public bool DownChange(string fileId, string uid, HWFileDownChangeHandler fileDownChangeHandler,
            bool giveUpLocalChange, IProgress<HWSyncFileSumInfo> progress)
        {
            

            // Stays null until GetLocker succeeds; the finally block calls Monitor.Exit only when
            // this is non-empty, so returns taken before the lock is obtained skip the release.
            string locker = null;
           
            // Created only once the transfer's byte total is known: the full server size for a
            // full download, or the summed size of the changed chunks for an incremental one.
            HWSyncFileSumInfo syncFileSumInfo = null;
            // The handler supplies three things: the callback that gets one success or failure
            // report, the token maker for each server call, and the cancellation source.
            var downCallback = fileDownChangeHandler.downCallback;
            var syncFileDownTokenMaker = fileDownChangeHandler.syncFileDownTokenMaker;
            // The token is handed to GetServerFileVersion and to each chunk fetch, so cancelling
            // the handler's source reaches the network calls.
            var cancel = fileDownChangeHandler.cancellationTokenSource.Token;

            HWClientFileVesion clientFileVesion = null;
            var msg = "";
            var funResult = false;
            var storageType = "";
            var localFileFullnameCopy4Down = "";

            var localFileFullnameOriginal = "";
            // Zero means "latest" and is replaced once the server's latest reference is known;
            // failures reported before that point pass 0 to DoAfterFailed.
            long targetVersion2Down = 0;

            // Environment.TickCount is in milliseconds; the difference from tEnd is the elapsed
            // time logged on success.
            var tStart = Environment.TickCount;

            try
            {
                // These checks report bad input by throwing; the outer catch turns any such
                // exception into a FAULT callback and a false return.
                HWSyncFileUtil.CheckRootSetting();
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

                // The metadata supplies the local path, the storage type that selects the server
                // dao, and the fingerprint calculator used for both whole-file and chunk checks.
                if (
                   !syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out var localSyncFileMeta,
                       out msg))
                {
                    funResult = false;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }


                // Each later local-file step uses this path: the lock check, the copy into the
                // temp file, the final overwrite and the version record.
                localFileFullnameOriginal = localSyncFileMeta.localFullPath;
                storageType = localSyncFileMeta.storageType;

                // All downloaded bytes go into this temp path. The original is overwritten only
                // after the temp copy passes the whole-file fingerprint check.
                localFileFullnameCopy4Down =
                    HWSyncFileUtil.MakeTmpDownFileFullName(localFileFullnameOriginal);

                //根据存储类型获取服务器端对应的存储实例
                serverFileStorageDao =
                    HWServerFileStorageDaoLoader.GetServerFileStorageDao(storageType);

                //如果本地文件被别的进程占用（记事本打开了或者说被别的文件锁锁上了等，都算占用），那么直接告知让它取消文件同步操作（操作是同步的，占用文件会让整个同步操作陷入僵局）
                try
                {
                    // This check runs before the per-file monitor is taken. Any exception from
                    // IsFileLocked itself is also caught by the inner catch and reported as a
                    // FAULT.
                    if (HWFileUtil.IsFileLocked(new System.IO.FileInfo(localFileFullnameOriginal)))
                    {
                        throw new Exception("文件【" + localFileFullnameOriginal + "】被占用，不能执行更新/下载操作！");
                    }



                }
                catch (Exception e)
                {
                    funResult = false;
                    msg = e.Message;
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // GetLocker hands back, for this fileId, the object used as the monitor below; it
                // is stored in locker so the finally block can exit the same monitor.
                if (
                    !HWSyncFileUploadAndDownLocker.GetLocker(fileId, out locker,
                        out msg))
                {
                    funResult = false;
                    logger.Error("获取文件上传下载锁失败");
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // Blocks until any other holder of this fileId's locker object has exited. Because
                // it sits inside the try, the finally block runs Monitor.Exit on every later
                // return.
                Monitor.Enter(locker);

                // Each step from here to the end of the try runs while the monitor is held.
                logger.Debug("进入本地文件更新锁区域！");

                //步骤一：获取令牌拿到服务器上的文件版本信息
                HWServerFileVersionLatestReference latestSFVReference = null;
                // This token is scoped to the fileId and the client public key. It is used only
                // for the latest-reference request; the version and chunk requests below each get
                // their own token.
                var tokenApply4GetLatestReference =
                    syncFileDownTokenMaker.ApplySFVLRGetToken(fileId, HWSyncOSSTokenUtil.ClientPublicKey);
                if (!tokenApply4GetLatestReference.success)
                {
                    funResult = false;
                    msg = tokenApply4GetLatestReference.error;
                    logger.Error("ApplySFVLRGetToken：" + msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // This code is only accepted by GetServerFileVersionLatestReference; a separate
                // token is applied for before fetching the version itself.
                var tokenCode = tokenApply4GetLatestReference.tokenCode;



                //获取CDN开关状态
                HWSyncFileCDNStatus cdnStatus = null;
                // The status is looked up by hardware code, with GetCDNStatus passed in as the
                // source method. Its enabled flag is forwarded to every server request in this
                // call.
                if (
                    !HWSyncFileCDNStrategyCache.GetCDNStatus(TorleTor.CommonUtil.HWHardwareCodeUtil.getHardwareCode(), syncFileDownTokenMaker.GetCDNStatus, out cdnStatus,
                        out msg))
                {
                    funResult = false;
                    logger.Error("GetCDNStatus：" + msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                //向服务器端直接请求下载数据（由服务器端来调度选择存储服务器CDN/Minio等和文件切块策略）
                if (!serverFileStorageDao.GetServerFileVersionLatestReference(tokenCode, cdnStatus.enabled,
                    out latestSFVReference, out msg))
                {
                    funResult = false;
                    logger.Error("GetServerFileVersionLatestReference：" + msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    // A dao failure and a successful call that yields no reference are reported
                    // separately; the null case is handled just below.
                    return funResult;
                }


                //步骤二：如果服务器获取到的版本不能为空，说明服务器上的版本存在（否则就是不存在云盘上，特殊情况告诉用户出错了）
                if (latestSFVReference == null)
                {
                    funResult = false;
                    msg = "程序错误：服务器上还不存在该文件，不能下载。";
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // latestVersion bounds the acceptable target and replaces a zero target.
                var latestVersion = latestSFVReference.version;

                //先验证一下期待的文件版本号是否比服务器上最大的版本号还大，如果是则抛出异常
                if (targetVersion2Down > latestVersion)
                    throw new Exception("待下载的版本号【" + targetVersion2Down + "】值无效，比服务器上最大的版本号【" + latestVersion +
                                        "】还大了！");

                // For example, with the server's latest at 7, a zero target becomes 7, and the
                // DoAfterSuccess call then reports 7.
                if (targetVersion2Down == 0)
                    targetVersion2Down = latestVersion;
                //step 2： 读取本地的文件版本配置文件(如果文件存在，那么就获取以前版本记录，可以和服务器版本进行对比看看需要做什么处理，如果文件不存在直接下载
                if (
                    !clientFileVesionDao.Read2ObjectFromFile(fileId, uid, out clientFileVesion,
                        out msg))
                {
                    // A successful read may still yield a null clientFileVesion; that case is not
                    // an error and selects the full download below.
                    funResult = false;
                    logger.Error("Read2ObjectFromFile：" + msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                //每一次下载都需要重新拿token！
                var tokenApply4ChunkDown =
                    syncFileDownTokenMaker.ApplySFVDownToken(fileId, targetVersion2Down,
                        HWSyncOSSTokenUtil.ClientPublicKey);
                // This token is tied to the resolved target version, so it is applied for only
                // after the zero-to-latest substitution above.
                if (!tokenApply4ChunkDown.success)
                {
                    funResult = false;
                    msg = tokenApply4ChunkDown.error;
                    logger.Error("ApplySFVDownToken：" + msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                HWServerFileVersion serverFileVersion2Down = null;
                // The returned version carries the chunk list, total size, chunk size and
                // whole-file fingerprint (ffp) that each later step checks against.
                var result = serverFileStorageDao.GetServerFileVersion(targetVersion2Down,
                    tokenApply4ChunkDown.tokenCode, cdnStatus.enabled,null,null,cancel);
                if (!result.success)
                {
                    funResult = false;
                    msg = result.msg;
                    logger.Error("GetServerFileVersion：" + msg);
                    downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // From here on, serverFileVersion2Down is the single source for sizes and
                // fingerprints; the latest reference is no longer used.
                serverFileVersion2Down = result.serverFileVersion;
                msg = result.msg;

                //如果客户端在这台机器上不存在文件版本信息（有可能删除了），那么全量下载文件，如果本地文件被外部程序删除的话就全新下载。
                if (clientFileVesion == null || !File.Exists(localFileFullnameOriginal))
                {
                    // The full-download path counts the whole server size as the progress total.
                    // It is taken when there is no local version record or the local file is gone.
                    syncFileSumInfo = new HWSyncFileSumInfo(fileId, uid, serverFileVersion2Down.size);
                    //全量下载，并不是粒度很小很精细的块更新方式，就整个文件是一个块。
                    var result4AllChunksDown = DownServerFileByAllChunks(fileId, uid,
                        serverFileVersion2Down, cdnStatus.enabled, syncFileDownTokenMaker.ApplyChunkDownToken,
                        localFileFullnameCopy4Down, localSyncFileMeta.fingerprintCalculator,
                        syncFileSumInfo, progress, cancel);
                    // msg is overwritten by the helper's message even on success, and on failure
                    // it carries the reason passed to DoAfterFailed.
                    msg = result4AllChunksDown.msg;
                    if (!result4AllChunksDown.success)
                    {
                        funResult = false;
                        logger.Error("DownServerFileByAllChunks：" + msg);
                        downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                        return funResult;
                    }

                    //然后覆盖本地文件并设置相应的属性
                    if (
                        !CoverLocalFileAndUpdateClientFileVersionAfterDown(fileId, uid, serverFileVersion2Down,
                            localFileFullnameOriginal, localFileFullnameCopy4Down, out msg))
                    {
                        // The downloaded copy was valid, but the overwrite or the record save
                        // failed. The temp copy is still removed by the finally block.
                        funResult = false;
                        downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                        logger.Error("CoverLocalFileAndUpdateClientFileVersionAfterDown：" + msg);
                        return funResult;
                    }
                    funResult = true;


                    //告知下载进度完成情况
                    syncFileSumInfo.transferredBytes = syncFileSumInfo.totalBytes;
                    // transferredBytes is forced to the total so that the last report shows
                    // completion whatever the chunk fetches reported along the way.
                    if (progress!=null) progress.Report(syncFileSumInfo);



                }
                else //否则需要根据指纹来判断文件是否经过了修改或修订，如果判断需要更新，然后就进行更新及更新客户端的版本信息
                {
                    // The stored record's version is compared with the fetched version. A newer
                    // local version means the record and the server disagree, and the call stops
                    // without changing anything.
                    if (clientFileVesion.sfv.version > serverFileVersion2Down.version)
                    {
                        funResult = false;
                        msg = "严重错误，本地文件版本不能比服务器版本还大！";
                        logger.Error(msg);
                        downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                        return funResult;
                    }


                    //如果本地文件被别的程序占用了（比如文本编辑器等），那么不允许更新下载
                    if (HWFileUtil.IsFileLocked(new FileInfo(localFileFullnameOriginal)))
                    {
                        // This check runs again here, after the monitor is taken, because the file
                        // may have been opened since the first check; the copy below needs read
                        // access to it.
                        funResult = false;
                        msg = "文件【" + localFileFullnameOriginal + "】被占用，禁止操作！";
                        logger.Error(msg);
                        downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                        return funResult;
                    }


                    // Only the File.Copy duration is measured and logged, separate from the total
                    // time.
                    var tCopy = Environment.TickCount;

                    // A file already at the temp path may be read-only or hidden. Clearing those
                    // attributes lets the overwriting File.Copy replace it.
                    if (File.Exists(localFileFullnameCopy4Down))
                    {
                        HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);
                        HWFileUtil.UnHide(localFileFullnameCopy4Down);
                    }

                    // The incremental path patches this copy in place, so the original stays
                    // unchanged if any chunk or the final check fails.
                    File.Copy(localFileFullnameOriginal, localFileFullnameCopy4Down, true);


                    logger.Info("拷贝耗时：" + (Environment.TickCount - tCopy) + "毫秒！");


                    // File.Copy carries the source's attributes over, and the original is left
                    // read-only after a download, so the copy is made writable before chunks are
                    // written into it.
                    HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);
                    HWFileUtil.Hide(localFileFullnameCopy4Down);

                    // This fingerprint is compared twice: against the stored record to detect
                    // local edits, and against the server version to decide whether any transfer
                    // is needed.
                    var localFingerPrint = localSyncFileMeta.fingerprintCalculator.Calculate(localFileFullnameCopy4Down);

                    //本地文件有修改且不放弃本地修改时，不允许覆盖本地文件
                    if (!clientFileVesion.sfv.ffp.Equals(localFingerPrint))
                    {
                        // The record's ffp is the fingerprint of the version last written here. A
                        // mismatch means the file was edited since then, and overwriting it needs
                        // giveUpLocalChange = true.
                        if (!giveUpLocalChange)
                        {
                            funResult = false;
                            msg = "本地文件有修改，不能更新覆盖本地文件。如果要覆盖更新本地文件，更新下载参数【giveUpLocalChange】需要设置为true。";
                            logger.Error(msg);
                            downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                            return funResult;
                        }
                    }

                    // If the local bytes already match the target version's fingerprint, nothing
                    // is transferred and only the version record is rewritten.
                    if (!localFingerPrint.Equals(serverFileVersion2Down.ffp))
                    {
                        //增量更新
                        List<KeyValuePair<long, long>> chunkVersions_2Down = null;
                        // Keyed by chunk index, this holds only the chunks whose local fingerprint
                        // differs. The matching version list is what the chunk token is applied
                        // for.
                        Dictionary<long, HWChunk> chunkMap_2Down = null;

                        // Filled with the summed size of the differing chunks and used as the
                        // progress total.
                        long totalSize_2Down = 0;


                        //比较更新，生成本地文件有差异的块路由信息以及版本信息
                        if (!CompareDifference4Down(serverFileVersion2Down, localFileFullnameCopy4Down,
                            localSyncFileMeta.fingerprintCalculator,
                            out chunkVersions_2Down,
                            out chunkMap_2Down, out totalSize_2Down, out msg))
                        {
                            // CompareDifference4Down may already have resized the temp copy to the
                            // server size before failing; the finally block deletes it anyway.
                            funResult = false;
                            logger.Error("CompareDifference4Down：" + msg);
                            downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                            return funResult;
                        }

                        // For example, with chunkSize 100, size 250, and chunks 0 and 2 differing,
                        // the total is 100 + 50 = 150.
                        syncFileSumInfo = new HWSyncFileSumInfo(fileId, uid, totalSize_2Down);


                        //调用增量下载函数
                        var result4ChangesChunksDown = DownServerFileByChangeChunks(fileId, uid,
                            serverFileVersion2Down, cdnStatus.enabled, syncFileDownTokenMaker.ApplyChunkDownToken,
                            localFileFullnameCopy4Down, localSyncFileMeta.fingerprintCalculator,
                            chunkVersions_2Down, chunkMap_2Down, syncFileSumInfo, progress, cancel);
                        // Kept even on success, but the success path no longer uses it.
                        msg = result4ChangesChunksDown.msg;

                        if (!result4ChangesChunksDown.success)
                        {
                            funResult = false;
                            logger.Error("DownServerFileByChangeChunks：" + msg);
                            downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                            return funResult;
                        }

                        //然后覆盖本地文件并设置相应的属性
                        if (
                            !CoverLocalFileAndUpdateClientFileVersionAfterDown(fileId, uid, serverFileVersion2Down,
                                localFileFullnameOriginal, localFileFullnameCopy4Down, out msg))
                        {
                            // The patched copy passed verification, but replacing the original or
                            // saving the record failed, so the callback gets a FAULT.
                            funResult = false;
                            logger.Error("CoverLocalFileAndUpdateClientFileVersionAfterDown：" + msg);

                            downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                            return funResult;

                        }
                        // The incremental branch ends the same way as the full one: the total is
                        // reported as transferred.
                        funResult = true;


                        //告知下载进度完成情况
                        syncFileSumInfo.transferredBytes = syncFileSumInfo.totalBytes;
                        // A null progress is allowed throughout; each Report call is guarded.
                        if (progress!=null) progress.Report(syncFileSumInfo);



                    }
                    else //否则不需要下载增量更新，跳过更新步骤
                    {
                        // The bytes already match, so no file is copied over the original. The
                        // record is still replaced so its version and ffp describe the target
                        // version.
                        logger.Debug("本地文件和服务器上的文件指纹一样，无需重新下载，但是也要覆盖本地版本配置文件。");
                        // Only the server version and local path are stored. Later calls compare
                        // against this record's ffp and version.
                        HWClientFileVesion newClientFileVesion = new HWClientFileVesion();
                        newClientFileVesion.sfv = serverFileVersion2Down;
                        newClientFileVesion.lfPath = localSyncFileMeta.localFullPath;

                        //以客户端下载目录里的文件配置的UID为key来存储本地的文件同步信息，这个是自动记录的，无需用户自行关心
                        if (!clientFileVesionDao.Save2File(fileId, uid, newClientFileVesion,
                                out msg))
                        {
                            funResult = false;
                            logger.Error("Save2File：" + msg);
                            downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                            return funResult;
                        }

                        // The temp copy made for fingerprinting is unused here and is deleted by
                        // the finally block.
                        funResult = true;
                    }
                }


                // The same start tick covers every branch, including network time spent waiting
                // for the monitor.
                var tEnd = System.Environment.TickCount;
                logger.Info("下载【" + localFileFullnameOriginal + "】耗时【" + (tEnd - tStart) + "】毫秒");

                // Reached only after one of the three branches finished without returning early.
                funResult = true;

                // Success is reported with the resolved version number, never the zero
                // placeholder.
                downCallback.DoAfterSuccess(fileId, uid, targetVersion2Down);

                return funResult;
            }
            catch (Exception e)
            {
                // This catch also handles the version-range exception and any exception not
                // handled inside the branches, such as a failing File.Copy.
                logger.Error("增量更新下载发生错误：", e);
                msg = "增量更新下载发生错误：" + e.Message;
                funResult = false;
                downCallback.DoAfterFailed(fileId, uid, targetVersion2Down, HWFailureLevel.FAULT, msg);
                return funResult;
            }
            finally
            {
                // Cleanup errors are logged and swallowed so the monitor release below still runs.
                try
                {
                    // Three conditions must all hold: the path was assigned, the file exists, and
                    // the path contains the temp-copy prefix. Early returns before
                    // MakeTmpDownFileFullName leave the path empty and skip the delete.
                    if (!string.IsNullOrEmpty(localFileFullnameCopy4Down) &&
                        File.Exists(localFileFullnameCopy4Down) &&
                        localFileFullnameCopy4Down.Contains(HWSyncFileUtil.CopyFilenamePrefix4Down))
                    {
                        // The copy was left hidden and writable; clearing both attributes first
                        // lets File.Delete remove it.
                        HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);
                        HWFileUtil.UnHide(localFileFullnameCopy4Down);
                        File.Delete(localFileFullnameCopy4Down);
                        logger.Debug("临时下载副本【" + localFileFullnameCopy4Down + "】删除成功");
                    }
                }
                catch (Exception e)
                {
                    logger.Error("清理发生异常：", e);
                }


                // Only non-empty lockers were entered with Monitor.Enter, so only those are
                // exited.
                if (!string.IsNullOrEmpty(locker))
                {
                    Monitor.Exit(locker);
                    logger.Debug("释放本地文件更新锁完成！");
                }
            }
        }



        /// <summary>
        /// 导出指定的文件版本到指定目录
        /// </summary>
        public bool ExportServerFile(string fileId, string uid, long version2Export, string localStoreDirectory,
                 HWFileDownChangeHandler fileDownChangeHandler,
            IProgress<HWSyncFileSumInfo> progress)
        {





            
            // The same pattern as DownChange: the monitor is released in finally only when
            // GetLocker assigned a non-empty locker.
            string locker = null;
            // The elapsed time logged at the end includes waiting for the monitor and all network
            // calls.
            var tStart = Environment.TickCount;
             // Assigned only in the two download branches; the branch that exports the unchanged
             // local file does not use it.
             HWSyncFileSumInfo syncFileSumInfo = null;
            // Each outcome, success or failure, is reported through this callback together with
            // the requested or resolved version.
            var downCallback = fileDownChangeHandler.downCallback;
            var syncFileDownTokenMaker = fileDownChangeHandler.syncFileDownTokenMaker;
            // The cancellation token reaches GetServerFileVersion and each chunk request.
            var cancel = fileDownChangeHandler.cancellationTokenSource.Token;

            HWClientFileVesion clientFileVesion = null;
            var msg = "";
            var funResult = false;
            var storageType = "";
            var localFileFullnameCopy4Down = "";
            var localFileFullnameOriginal = "";

            try
            {

                // Zero is allowed and means "latest"; negative values throw into the outer catch
                // and become a FAULT callback.
                if (version2Export < 0)
                    throw new Exception("待下载的版本号值【" + version2Export + "】无效!");


                // Like the version check above, these checks throw, and the outer catch turns that
                // into a FAULT callback.
                HWSyncFileUtil.CheckRootSetting();
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

                // The metadata path is read here and copied into the temp file in the incremental
                // branch. The local file itself is never written by this method.
                if (
                    !syncFileBasicService.GetLocalSyncFileMeta(fileId, uid,
                        out var localSyncFileMeta, out msg))
                {
                    funResult = false;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }


                // The file name and extension of this path are also used to build the export
                // file's name.
                localFileFullnameOriginal = localSyncFileMeta.localFullPath;
                storageType = localSyncFileMeta.storageType;

                // The exported bytes come from this temp copy in both download branches; when
                // nothing needs downloading, the original is copied instead.
                localFileFullnameCopy4Down =
                    HWSyncFileUtil.MakeTmpDownFileFullName(localFileFullnameOriginal);

                //根据存储类型获取服务器端对应的存储实例
                serverFileStorageDao =
                    HWServerFileStorageDaoLoader.GetServerFileStorageDao(storageType);


                // There is no occupied-file check before the lock here; in this method the
                // original is only read, never overwritten.
                if (
                    !HWSyncFileUploadAndDownLocker.GetLocker(fileId, out locker,
                        out msg))
                {
                    funResult = false;
                    logger.Error("获取文件上传下载锁失败");
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // Holds the same per-file monitor as DownChange, so an export and an update of one
                // fileId do not overlap.
                Monitor.Enter(locker);

                logger.Debug("进入本地文件更新锁区域！");

                //步骤一：获取令牌拿到服务器上的文件版本信息
                HWServerFileVersionLatestReference latestSFVReference = null;
                // This token serves only the latest-reference request.
                var tokenApply4GetLatestReference =
                    syncFileDownTokenMaker.ApplySFVLRGetToken(fileId, HWSyncOSSTokenUtil.ClientPublicKey);
                if (!tokenApply4GetLatestReference.success)
                {
                    funResult = false;
                    msg = tokenApply4GetLatestReference.error;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // Passed with the CDN flag to GetServerFileVersionLatestReference.
                var tokenCode = tokenApply4GetLatestReference.tokenCode;


                //获取CDN开关状态
                HWSyncFileCDNStatus cdnStatus = null;
                // The CDN flag obtained here is passed to the latest-reference, version and chunk
                // requests below.
                if (
                    !HWSyncFileCDNStrategyCache.GetCDNStatus(TorleTor.CommonUtil.HWHardwareCodeUtil.getHardwareCode(), syncFileDownTokenMaker.GetCDNStatus, out cdnStatus,
                        out msg))
                {
                    funResult = false;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }


                // The latest reference is used only to check the requested version and to replace
                // a zero request.
                if (!serverFileStorageDao.GetServerFileVersionLatestReference(tokenCode, cdnStatus.enabled,
                    out latestSFVReference, out msg))
                {
                    funResult = false;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }


                //步骤二：如果服务器获取到的版本不能为空，说明服务器上的版本存在（否则就是不存在的，特殊情况告诉用户出错了）
                if (latestSFVReference == null)
                {
                    // Unlike the other failures, this one is reported through the callback without
                    // being logged.
                    funResult = false;
                    msg = "程序错误：服务器上还不存在该文件，不能下载。";
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // Any version from 1 up to this value can be exported, including older ones.
                var latestVersion = latestSFVReference.version;

               
                // For example, if the latest is 5, a request for 6 throws, a request for 3 stays
                // 3, and 0 becomes 5.
                if (version2Export > latestVersion)
                    throw new Exception("待下载的版本号【" + version2Export + "】值无效，比服务器上最大的版本号【" + latestVersion +
                                        "】还大了！");

                if(version2Export==0)
                    version2Export = latestVersion;
                
                // The record only decides between the full and incremental paths; it is not
                // updated by an export.
                if (
                    !clientFileVesionDao.Read2ObjectFromFile(fileId, uid, out clientFileVesion,
                        out msg))
                {
                    funResult = false;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }



                //每一次下载都需要重新拿token！
                var tokenApply4ChunkDown =
                    syncFileDownTokenMaker.ApplySFVDownToken(fileId, version2Export,
                        HWSyncOSSTokenUtil.ClientPublicKey);
                // The token is applied for the export version, which may be older than the latest.
                if (!tokenApply4ChunkDown.success)
                {
                    funResult = false;
                    msg = tokenApply4ChunkDown.error;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                HWServerFileVersion serverFileVersion2Down = null;
                // The version fetched here supplies the chunk list, size, chunk size and ffp of
                // the version being exported.
                var result = serverFileStorageDao.GetServerFileVersion(version2Export,
                    tokenApply4ChunkDown.tokenCode, cdnStatus.enabled,null, null,cancel);
               
                if (!result.success)
                {
                    funResult = false;
                    msg = result.msg;
                    logger.Error(msg);
                    downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                    return funResult;
                }

                // The server message is kept in msg, but the success path does not use it again.
                serverFileVersion2Down = result.serverFileVersion;
                msg = result.msg;

                

                //如果客户端在这台机器上不存在文件版本信息（有可能删除了），那么全量下载文件，如果本地文件被外部程序删除的话就全新下载。
                if ((clientFileVesion == null) || (!File.Exists(localFileFullnameOriginal)))
                {
                    // With no record or no local file, each chunk of the export version is
                    // downloaded and the progress total is its full size.
                    syncFileSumInfo = new HWSyncFileSumInfo(fileId, uid, serverFileVersion2Down.size);
                    //全量下载，并不是粒度很小很精细的块更新方式，就整个文件是一个块。
                    var result4AllChunksDown = DownServerFileByAllChunks(fileId, uid,
                        serverFileVersion2Down, cdnStatus.enabled, syncFileDownTokenMaker.ApplyChunkDownToken,
                        localFileFullnameCopy4Down, localSyncFileMeta.fingerprintCalculator,
                        syncFileSumInfo, progress, cancel);
                   
                    // On failure this message is passed to DoAfterFailed. On success the next step
                    // is the export copy.
                    msg = result4AllChunksDown.msg;
                    if (!result4AllChunksDown.success)
                    {
                        funResult = false;
                        logger.Error(msg);
                        downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                        return funResult;
                    }

                    //然后导出指定的文件版本
                    Copy2ServerFileExportDir(version2Export, localFileFullnameOriginal,
                        localFileFullnameCopy4Down, localStoreDirectory);
                    // Copy2ServerFileExportDir throws on I/O errors; an exception jumps to the
                    // outer catch before this line.
                    funResult = true;
                   
                    //告知下载进度完成情况
                    syncFileSumInfo.transferredBytes = syncFileSumInfo.totalBytes;
                    // The last progress report shows the full total as transferred.
                    if(progress!=null)progress.Report(syncFileSumInfo);

                }
                else //否则需要根据指纹来判断文件是否经过了修改或修订，如果判断需要更新，然后就进行更新及更新客户端的版本信息
                {
                   // Only the File.Copy below is timed.
                   var tCopy = Environment.TickCount;

                    if (File.Exists(localFileFullnameCopy4Down))
                    {
                        HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);
                        HWFileUtil.UnHide(localFileFullnameCopy4Down);
                    }

                    // The copy is patched toward the requested version, even an older one, because
                    // differing chunks are chosen by fingerprint rather than by version order.
                    File.Copy(localFileFullnameOriginal, localFileFullnameCopy4Down, true);
                    logger.Info("拷贝耗时：" + (Environment.TickCount - tCopy) + "毫秒！");


                    HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);
                    HWFileUtil.Hide(localFileFullnameCopy4Down);

                    // No check against the record's ffp is made here: local edits do not block an
                    // export because the original is left as it is.
                    var localFingerPrint = localSyncFileMeta.fingerprintCalculator.Calculate(localFileFullnameCopy4Down);

                    //如果指纹一样，那么就不需要重新下载了，直接导出本地客户端版本即可
                    if (!localFingerPrint.Equals(serverFileVersion2Down.ffp))
                    {
                        //增量更新
                        List<KeyValuePair<long, long>> chunkVersions_2Down = null;
                        // Filled by CompareDifference4Down with only the chunks that must be
                        // fetched.
                        Dictionary<long, HWChunk> chunkMap_2Down = null;

                        long totalSize_2Down = 0;


                        //比较更新，生成本地文件有差异的块路由信息以及版本信息
                        if (!CompareDifference4Down(serverFileVersion2Down, localFileFullnameCopy4Down,
                            localSyncFileMeta.fingerprintCalculator,
                            out chunkVersions_2Down,
                            out chunkMap_2Down, out totalSize_2Down, out msg))
                        {
                            // The temp copy is removed by the finally block even after a failed
                            // comparison.
                            funResult = false;
                            logger.Error(msg);
                            downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                            return funResult;
                        }

                        // The progress total is the sum of the differing chunk sizes, not the file
                        // size.
                        syncFileSumInfo = new HWSyncFileSumInfo(fileId, uid, totalSize_2Down);
                        //调用增量下载函数
                        var result4ChangesChunksDown = DownServerFileByChangeChunks(fileId, uid,
                            serverFileVersion2Down, cdnStatus.enabled, syncFileDownTokenMaker.ApplyChunkDownToken,
                            localFileFullnameCopy4Down, localSyncFileMeta.fingerprintCalculator,
                            chunkVersions_2Down, chunkMap_2Down, syncFileSumInfo, progress, cancel);
                        
                        // msg is overwritten with the helper's message whether it succeeded or
                        // not.
                        msg = result4ChangesChunksDown.msg;

                        if (!result4ChangesChunksDown.success)
                        {
                            funResult = false;
                            logger.Error(msg);
                            downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                            return funResult;
                        }

                        //然后导出指定的文件版本
                        Copy2ServerFileExportDir(version2Export, localFileFullnameOriginal,
                            localFileFullnameCopy4Down, localStoreDirectory);
                        // Set after the export copy succeeded.
                        funResult = true;

                      
                        //告知下载进度完成情况
                        syncFileSumInfo.transferredBytes = syncFileSumInfo.totalBytes;
                        // transferredBytes is forced to the total before the final report.
                        if (progress != null) progress.Report(syncFileSumInfo);



                    }
                    else //否则不需要下载增量更新，跳过更新步骤直接导出文件
                    {
                        // The local file already matches the requested version, so the original
                        // path is passed as both arguments and the original itself is copied to
                        // the export directory.
                        Copy2ServerFileExportDir(version2Export, localFileFullnameOriginal,
                            localFileFullnameOriginal, localStoreDirectory);


                        logger.Debug("本地文件和服务器上的文件指纹一样，无需重新下载。");


                        // No progress report is made on this path, because no syncFileSumInfo was
                        // created.
                        funResult = true;

                    }
                }


                var tEnd = Environment.TickCount;
                logger.Info("下载【" + localFileFullnameOriginal + "】耗时【" + (tEnd - tStart) + "】毫秒");

                // Set here for all three branches before reporting success.
                funResult = true;

                // The reported version is the resolved one; zero has already been replaced.
                downCallback.DoAfterSuccess(fileId, uid, version2Export);
                 
                return funResult;
            }
            catch (Exception e)
            {
                // This catch handles the version-range exceptions, failed copies and any other
                // exception not handled inside the branches.
                logger.Error("增量更新下载发生错误：", e);
                msg = "增量更新下载发生错误：" + e.Message;
                funResult = false;
                downCallback.DoAfterFailed(fileId, uid, version2Export, HWFailureLevel.FAULT, msg);
                return funResult;
            }
            finally
            {
                try
                {
                    // As in DownChange, only a path that exists and carries the temp-copy prefix
                    // is deleted.
                    if (!string.IsNullOrEmpty(localFileFullnameCopy4Down) &&
                        File.Exists(localFileFullnameCopy4Down) &&
                        localFileFullnameCopy4Down.Contains(HWSyncFileUtil.CopyFilenamePrefix4Down))
                    {
                        HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);
                        HWFileUtil.UnHide(localFileFullnameCopy4Down);
                        File.Delete(localFileFullnameCopy4Down);
                        logger.Debug("临时下载副本【" + localFileFullnameCopy4Down + "】删除成功");
                    }
                }
                catch (Exception e)
                {
                    logger.Error("清理发生异常：", e);
                }


                // The monitor is released last, after the temp copy is gone.
                if (!string.IsNullOrEmpty(locker))
                {
                    Monitor.Exit(locker);
                    logger.Debug("释放本地文件更新锁完成！");
                }
            }
        }



        /// <summary>
        /// 通过全量块下载指定的远程服务器文件
        /// 下载完成
        /// </summary>
        private HWCommonResult DownServerFileByAllChunks(string fileId, string uid,
            HWServerFileVersion serverFileVersion2Down, bool isCDNEnabled,
            HWSyncFileTokenDelegate.ApplyFileChunkDownToken applyFileChunkDownToken,string localFileFullnameCopy4Down, IFileFingerprintCalculator fingerprintCalculator, 
            HWSyncFileSumInfo syncFileSumInfo,IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            // The result is filled only from funResult and msg. Every exit path sets result.success
            // explicitly, and any exception becomes a failed result rather than propagating.
            var funResult = false;
            // Holds the last message received; on success it is the last chunk fetch's message.
            var msg = "";


            // Returned on every path, with success and msg copied from the two locals.
            var result = new HWCommonResult();
            try
            {
                // Only chunks with iref == 1 take part. Their count decides which index is treated
                // as the shorter last chunk.
                var chunks_2Down =
                    (serverFileVersion2Down.chunks.Where(chunk => chunk.iref == 1)).ToArray<HWChunk>();

                // This holds (idx, version) pairs for every chunk and is the argument of each
                // chunk-token request.
                List<KeyValuePair<long, long>> chunkVersions_2Down = new List<KeyValuePair<long, long>>();
                Dictionary<long, HWChunk> chunkMap_2Down = new Dictionary<long, HWChunk>();

                foreach (var chunk in chunks_2Down)
                {
                    // A duplicate idx makes Dictionary.Add throw, and the outer catch turns that
                    // into a failed result.
                    chunkMap_2Down.Add(chunk.idx, chunk);
                    chunkVersions_2Down.Add(new KeyValuePair<long, long>(chunk.idx, chunk.v));
                }

                // The loop below uses 0..totalChunk-1 as keys into chunkMap_2Down, so chunk idx
                // values are expected to be exactly that range.
                var totalChunk = chunks_2Down.Length;

                // A single token covers all chunks; it is requested again only when it gets close
                // to expiry.
                var tokenApply4AllChunkDown = applyFileChunkDownToken(fileId, chunkVersions_2Down, HWSyncOSSTokenUtil.ClientPublicKey);

                if (!tokenApply4AllChunkDown.success)
                {
                    funResult = false;
                    msg = tokenApply4AllChunkDown.error;
                    logger.Error(msg);
                    result.success = funResult;
                    result.msg = msg;
                    return result;
                }

                // A lifetime no longer than the refresh margin would fall below the margin before
                // the first chunk and trigger a refresh on every chunk. For example, with a margin
                // of 5, a 5-minute token is refused and a 30-minute token is accepted.
                if (tokenApply4AllChunkDown.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                {
                    funResult = false;
                    msg =
                        "服务器上返回的令牌有效期【" + tokenApply4AllChunkDown.lifeCycle4Minutes + "分钟】必须比客户端配置的最短重新获取令牌的间隔时间【" +
                        HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "分钟】大才行！";
                    logger.Error(msg);
                    result.success = funResult;
                    result.msg = msg;
                    return result;
                }





                // The lifetime is converted from minutes to milliseconds; for example, 30 becomes
                // 30 * 60 * 1000 = 1,800,000.
                var tokenLifeCycle4Milliseconds = tokenApply4AllChunkDown.lifeCycle4Minutes * 60 * 1000;
                // The expiry deadline is held on the same TickCount clock that each chunk
                // iteration reads.
                var tokotenExpiredTime = Environment.TickCount + tokenLifeCycle4Milliseconds;


                // FileMode.Create truncates an existing file, and that fails on a read-only one,
                // so only the read-only flag is cleared.
                if (File.Exists(localFileFullnameCopy4Down))
                {
                    HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);
                }

                //采用覆盖的模式写入，避免叠加之前的内容
                using (var fileStream = new FileStream(localFileFullnameCopy4Down, FileMode.Create,
                    FileAccess.Write, FileShare.None))
                {
                    // Chunks are written in index order, so chunk i lands at offset i * chunkSize
                    // without any Seek.
                    for (var i = 0; i < totalChunk; ++i)
                    {
                        //块流
                        Stream chunkStream = null;
                        BinaryReader reader = null;
                        try
                        {
                            // Every chunk except the last is exactly chunkSize bytes.
                            long chunkSize2Down = serverFileVersion2Down.chunkSize;

                            //最后一块的大小
                            if (i == (totalChunk - 1))
                            {
                                // For example, size 250 with chunkSize 100 and 3 chunks gives 250
                                // - 100 * 2 = 50 for the last one.
                                chunkSize2Down = (serverFileVersion2Down.size -
                                                  serverFileVersion2Down.chunkSize * (totalChunk - 1));
                            }

                            //这个需要放每一块循环中，这样能刷新token，token还有有效期，有效期一过，之前的token就会过期，所以需要不断刷新！
                            var tokenLifeCycle4Milliseconds4ThisChunkCycle = tokotenExpiredTime - Environment.TickCount;

                            //如果打算向服务器下载一块的时间已经小于最短的重新获取令牌的间隔时间或者已经发生了过期关闭操作，那么重新申请获取令牌
                            if ((tokenLifeCycle4Milliseconds4ThisChunkCycle <
                                 (HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes * 60 * 1000)))
                            {
                                // The refresh happens before the fetch, so no chunk request is
                                // sent with a token that has less than the margin left.
                                logger.Warn("令牌在【" + tokenLifeCycle4Milliseconds4ThisChunkCycle + "】毫秒后就要过期，这个时间小于配置的重新获取分钟数【" +
                                                     HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "】，需要重新申请令牌。");

                                
                                // The refreshed token is requested for the same complete chunk
                                // list as the first one.
                                tokenApply4AllChunkDown = applyFileChunkDownToken(fileId, chunkVersions_2Down, HWSyncOSSTokenUtil.ClientPublicKey);
                                
                                if (!tokenApply4AllChunkDown.success)
                                {
                                    funResult = false;
                                    msg = tokenApply4AllChunkDown.error;
                                    logger.Error(msg);
                                    result.success = funResult;
                                    result.msg = msg;
                                    return result;
                                }

                                // The same minimum-lifetime rule applies to each refreshed token.
                                if (tokenApply4AllChunkDown.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                                {
                                    funResult = false;
                                    msg =
                                        "服务器上返回的令牌有效期【" + tokenApply4AllChunkDown.lifeCycle4Minutes +
                                        "分钟】必须比客户端配置的最短重新获取令牌的间隔时间【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "分钟】大才行！";
                                    logger.Error(msg);
                                    result.success = funResult;
                                    result.msg = msg;
                                    return result;
                                }

                                // The deadline is recomputed from the current tick, so the next
                                // iteration measures against the new token.
                                tokenLifeCycle4Milliseconds = tokenApply4AllChunkDown.lifeCycle4Minutes * 60 * 1000;
                                tokotenExpiredTime = Environment.TickCount + tokenLifeCycle4Milliseconds;
                            }
                            else
                            {
                                // This is logged at Info level once per chunk while the token
                                // still has enough time left.
                                logger.Info("令牌还需要【" + tokenLifeCycle4Milliseconds4ThisChunkCycle +
                                            "】毫秒才过期，大于最小配置的过期重新获取分钟数【" +
                                            HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "】，不用重新申请令牌。");
                            }


                            // serverFileStorageDao is the instance chosen by storage type in the
                            // calling entry method.
                            Result4GetServerFileChunk result4ServerFileChunk;
                            //从服务器上下载文件块
                            result4ServerFileChunk = serverFileStorageDao.GetServerFileChunk(chunkMap_2Down[i],
                                chunkSize2Down, tokenApply4AllChunkDown.tokenCode, isCDNEnabled, syncFileSumInfo, progress, cancel);

                            // A failed fetch stops the download; bytes already written stay in the
                            // temp copy, which the caller deletes.
                            if (!result4ServerFileChunk.success)
                            {
                                funResult = false;
                                msg = result4ServerFileChunk.msg;
                                logger.Error(msg);
                                result.success = funResult;
                                result.msg = msg;
                                return result;
                            }

                            // The stream belongs to this iteration and is closed in the finally
                            // block below.
                            chunkStream = result4ServerFileChunk.content;
                            msg = result4ServerFileChunk.msg;





                            // This buffer is replaced by the array ReadBytes returns, which holds
                            // at most chunkSize2Down bytes.
                            var chunkByteBuff = new byte[chunkSize2Down];
                            reader = new BinaryReader(chunkStream);
                            // The cast to int limits one chunk to int.MaxValue bytes.
                            chunkByteBuff = reader.ReadBytes((int) chunkSize2Down);


                            logger.Debug("***********索引为【" + i + "】的块读取到的长度为【" + chunkSize2Down + "】，块大小为【" +
                                         chunkSize2Down + "】】");

                            // Only chunkSize2Down bytes are fingerprinted, so the result can match
                            // only when the whole chunk arrived.
                            var chunkFingerprint = fingerprintCalculator.Calculate(chunkByteBuff, 0,
                                (int) chunkSize2Down);

                            logger.Debug("下载下来的块的指纹为：" + chunkFingerprint);

                            // The expected fingerprint comes from the server version's chunk entry
                            // for this index.
                            var serverChunkFingerPrint = chunkMap_2Down[i].cfp;
                            logger.Debug("服务器上的块的指纹为：" + serverChunkFingerPrint);
                            // A chunk is checked before it is written, so a corrupt chunk never
                            // reaches the temp copy.
                            if (!chunkFingerprint.Equals(serverChunkFingerPrint))
                            {
                                //写本地临时文件操作之前先进行块校验，校验不通过则不覆盖原始文件，返回错误
                                funResult = false;
                                msg = "索引为【" + i + "】的块的指纹比较失败！";
                                logger.Error(msg);
                                result.success = funResult;
                                result.msg = msg;
                                return result;
                            }

                            // The write is sequential; FileMode.Create started the file empty, so
                            // the final length is the sum of the chunk sizes.
                            fileStream.Write(chunkByteBuff, 0, (int) chunkSize2Down);

                        }
                        catch (Exception e)
                        {
                            // Any per-chunk exception, including a missing key or a short read,
                            // becomes a failed result; the using block still disposes the file
                            // stream.
                            funResult = false;
                            msg = e.Message;
                            logger.Error(msg);
                            result.success = funResult;
                            result.msg = msg;
                            return result;
                        }
                        finally
                        {
                            // The reader and chunk stream are closed on each iteration, including
                            // the early returns inside the try.
                            if (reader != null)
                                reader.Close();


                            if (chunkStream != null)
                                chunkStream.Close();
                        }
                    }
                }

                //如果指纹不一样那么处理
                if (
                    !fingerprintCalculator.Calculate(
                            localFileFullnameCopy4Down)
                        .Equals(
                            serverFileVersion2Down.ffp))
                {
                    // This whole-file check reads the temp copy after the using block has closed
                    // and flushed it.
                    funResult = false;
                    msg = "下载下来的文件的指纹和版本文件里的指纹不一样！";
                    logger.Error(msg);
                    result.success = funResult;
                    result.msg = msg;
                    return result;
                }
                else
                {
                    // The info object is only marked finished here, and only when both it and
                    // progress are non-null; the caller makes the Report call.
                    if(progress!=null&& syncFileSumInfo!=null)
                    {
                        syncFileSumInfo.IsFinished = true;
                        syncFileSumInfo.IsSuccess = true;
                        syncFileSumInfo.transferredBytes = syncFileSumInfo.totalBytes;
                        syncFileSumInfo.Message = "下载完成";

                    }
                }
                // Success requires every chunk check and the whole-file check to pass.
                funResult = true;
            }
            catch (Exception e)
            {
                // Exceptions outside the per-chunk try, such as a failing FileStream open, are
                // reported with a full-download prefix.
                funResult = false;
                msg = "全量下载文件发生异常：" + e.Message;
                logger.Error("全量下载文件发生异常：", e);
                result.success = funResult;
                result.msg = msg;
                return result;
            }

            // Reached only from the success path, since each failure returns early.
            result.success = funResult;
            result.msg = msg;
            return result;
        }

        
        

        /// <summary>
        /// 比较本地文件和服务器上的远程文件，生成本地文件有变化的块版本信息，下载文件相应块的信息，下载完成后更新到本地
        /// </summary>
        private bool CompareDifference4Down(HWServerFileVersion serverFileVersion2Down,
            string localFileFullnameCopy4Down, IFileFingerprintCalculator fingerprintCalculator,
            out List<KeyValuePair<long, long>> chunkVersions_2Down, out Dictionary<long, HWChunk> chunkMap_2Down,
            out long totalSize_2Down,
            out string msg)
        {
            // The out values start as null and zero, so a failure that happens before the stream
            // opens leaves the caller with null collections.
            var funResult = false;
            chunkVersions_2Down = null;
            chunkMap_2Down = null;
            totalSize_2Down = 0;
            msg = "";
            try
            {
                // The same iref == 1 filter as the download helpers keeps the chunk count and
                // last-chunk size consistent with them.
                var chunks_2Down =
                    (serverFileVersion2Down.chunks.Where(chunk => chunk.iref == 1)).ToArray<HWChunk>();

                var totalChunk = chunks_2Down.Length;
                // This map holds every chunk for lookup; the chunkMap_2Down out value receives
                // only the differing ones.
                var chunkMap_2DownLocal = new Dictionary<long, HWChunk>();

                foreach (var chunk in chunks_2Down)
                {
                    // A duplicate idx throws here and the method returns false.
                    chunkMap_2DownLocal.Add(chunk.idx, chunk);
                }

                // SetLength below writes to the file, so the read-only flag is cleared first.
                HWFileUtil.UnReadOnly(localFileFullnameCopy4Down);

                // Write access is needed only for SetLength; the chunk comparison itself just
                // reads.
                using (var fs = new FileStream(
                    localFileFullnameCopy4Down,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.Read))
                {
                    // Both out collections are created inside the using block, so an exception
                    // while opening the file leaves them null.
                    chunkMap_2Down = new Dictionary<long, HWChunk>();
                    chunkVersions_2Down = new List<KeyValuePair<long, long>>();

                    //增加长度
                    //目的，当第一次增量更新的时候，客户端副本中还没有服务器最新的文件的长度，直接读取针对新增的部分会报错流的长度不够
                    fs.SetLength(serverFileVersion2Down.size);

                    // SetLength above also truncates a copy longer than the server version, so
                    // after the loop the copy has exactly the server size.
                    for (var i = 0; i < totalChunk; ++i)
                    {
                        // The chunk size is recomputed here the same way as in the download
                        // helpers, so comparison and download agree on boundaries.
                        long chunkSize = serverFileVersion2Down.chunkSize;

                        //最后一块的大小
                        if (i == (totalChunk - 1))
                        {
                            // For example, size 250 with chunkSize 100 and 3 chunks makes the last
                            // chunk 50 bytes.
                            chunkSize = serverFileVersion2Down.size -
                                        serverFileVersion2Down.chunkSize * (totalChunk - 1);
                        }

                        // A new buffer is allocated per chunk, sized to this chunk.
                        var buff = new byte[chunkSize];

                        // Reads continue from the current position, so chunk i is read from offset
                        // i * chunkSize.
                        fs.Read(buff, 0, (int) chunkSize);


                        // Only the chunkSize bytes of this chunk are fingerprinted, matching how
                        // the server's cfp is compared.
                        var calculatedFingerprint = fingerprintCalculator.Calculate(buff, 0, (int) chunkSize);

                        // The lookup uses the loop index as the key, so chunk idx values are
                        // expected to run 0..totalChunk-1.
                        var chunk = chunkMap_2DownLocal[i];
                        if (!chunk.cfp.Equals(calculatedFingerprint))
                        {
                            // Each differing chunk and its version are recorded; the version pair
                            // goes into the chunk-token request.
                            chunkMap_2Down.Add(chunk.idx, chunk);
                            chunkVersions_2Down.Add(new KeyValuePair<long, long>(chunk.idx, chunk.v));

                            logger.Info(
                                "当前第【" + i + "】块大小为：" + chunkSize);
                            // For example, if chunks 0 and 2 differ with sizes 100 and 50, the
                            // total ends at 150.
                            totalSize_2Down += chunkSize;

                            logger.Warn("增量下载：检测到第【" + i + "】块指发生了变化！");
                        }
                        else
                        {
                            // Matching chunks are left as they are in the copy and are not
                            // downloaded.
                            logger.Debug("增量下载：第【" + i + "】块指纹没变化");
                        }
                    }
                }

                // Success only means the comparison finished; empty collections mean no chunk
                // differs.
                funResult = true;
            }
            catch (Exception e)
            {
                // On failure, only collections already created inside the using block are
                // returned; the others stay null.
                msg = e.Message;
                funResult = false;
                logger.Error("比较变化发生错误：", e);
            }

            // The caller stops at a false result without downloading.
            return funResult;
        }


        /// <summary>
        /// 通过只下载有差异的块来更新下载指定的远程服务器文件
        /// </summary>
        private HWCommonResult DownServerFileByChangeChunks(string fileId, string uid, 
          HWServerFileVersion serverFileVersion2Down, bool isCDNEnabled,   HWSyncFileTokenDelegate.ApplyFileChunkDownToken applyFileChunkDownToken,string localFileFullnameCopy4Down, IFileFingerprintCalculator fingerprintCalculator,
            List<KeyValuePair<long, long>> chunkVersions_2Down, Dictionary<long, HWChunk> chunkMap_2Down,
            HWSyncFileSumInfo syncFileSumInfo,IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            // funResult and msg are copied into result on each return path.
            var funResult = false;
            var msg = "";
            // The caller reads only success and msg from this object.
            var result = new HWCommonResult();
            try
            {
                // The full filtered chunk list is used only to find the last index, because the
                // change map may not contain it.
                var chunks =
                    (serverFileVersion2Down.chunks.Where(chunk => chunk.iref == 1)).ToArray<HWChunk>();


                // The last-chunk rule compares against this full count, not the number of changed
                // chunks.
                var totalChunk = chunks.Length;


                // With nothing to fetch, the method succeeds without requesting a token or opening
                // the file.
                if (chunkVersions_2Down.Count == 0 || chunkMap_2Down.Count == 0)
                {
                    funResult = true;
                    logger.Info("所有块都没变化，无需下载更新。");
                    result.success = funResult;
                    result.msg = msg;
                    return result;
                }

                // The token covers only the differing chunks' (idx, version) pairs.
                var tokenApply4ChunkDown = applyFileChunkDownToken(fileId, chunkVersions_2Down, HWSyncOSSTokenUtil.ClientPublicKey);

                if (!tokenApply4ChunkDown.success)
                {
                    funResult = false;
                    msg = tokenApply4ChunkDown.error;
                    logger.Error(msg);
                    result.success = funResult;
                    result.msg = msg;
                    return result;
                }

                // The same minimum-lifetime rule as in the full download stops a token from being
                // refreshed before every chunk.
                if (tokenApply4ChunkDown.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                {
                    funResult = false;
                    msg =
                        $"服务器上返回的令牌有效期【{tokenApply4ChunkDown.lifeCycle4Minutes}分钟】必须比客户端配置的最短重新获取令牌的间隔时间【{HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes}分钟】大才行！";
                    logger.Error(msg);
                    result.success = funResult;
                    result.msg = msg;
                    return result;
                }






                // Minutes are converted to milliseconds; for example, 10 becomes 600,000.
                var tokenLifeCycle4Milliseconds = tokenApply4ChunkDown.lifeCycle4Minutes * 60 * 1000;
                // The deadline is kept on the TickCount clock and checked before each chunk.
                var tokotenExpiredTime = Environment.TickCount + tokenLifeCycle4Milliseconds;

                // FileMode.Open keeps the existing contents; CompareDifference4Down already sized
                // the copy to the server length, so each chunk is overwritten in place.
                using (var fileStream = new FileStream(localFileFullnameCopy4Down, FileMode.Open,
                    FileAccess.Write, FileShare.None))
                {
                    // The writes seek to their own offsets, so the order in which the dictionary
                    // yields keys does not change the result.
                    foreach (var i in chunkMap_2Down.Keys)
                    {

                        Stream chunkStream = null;
                        BinaryReader reader = null;
                        try
                        {
                            // Changed chunks other than the last are chunkSize bytes.
                            long chunkSize2Down = serverFileVersion2Down.chunkSize;

                            //最后一块的大小
                            if (i == (totalChunk - 1))
                            {
                                // The last index is found from the full chunk count. For example,
                                // with 3 chunks of size 100 and a total size of 250, key 2 gets
                                // 50.
                                chunkSize2Down = (serverFileVersion2Down.size -
                                                  serverFileVersion2Down.chunkSize * (totalChunk - 1));
                            }

                            //这个需要放每一块循环中，这样能刷新token，token还有有效期，有效期一过，之前的token就会过期，所以需要不断刷新！
                            var tokenLifeCycle4Milliseconds4ThisChunkCycle = tokotenExpiredTime - Environment.TickCount;

                            //如果打算向服务器下载一块的时间已经小于最短的重新获取令牌的间隔时间或者已经发生了过期关闭操作，那么重新申请获取令牌
                            if ((tokenLifeCycle4Milliseconds4ThisChunkCycle <
                                 (HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes * 60 * 1000)))
                            {
                                // The token is renewed once its remaining time drops below the
                                // configured margin.
                                logger.Warn($"令牌在【{tokenLifeCycle4Milliseconds4ThisChunkCycle}】毫秒后就要过期，这个时间小于配置的重新获取分钟数【{HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes}】，需要重新申请令牌。");
                                // The refreshed token is requested for the same changed-chunk
                                // list.
                                tokenApply4ChunkDown = applyFileChunkDownToken(fileId, chunkVersions_2Down, HWSyncOSSTokenUtil.ClientPublicKey);
                                if (!tokenApply4ChunkDown.success)
                                {
                                    funResult = false;
                                    msg = tokenApply4ChunkDown.error;
                                    logger.Error(msg);
                                    result.success = funResult;
                                    result.msg = msg;
                                    return result;
                                }

                                // A refreshed token must also live longer than the margin, or the
                                // download stops.
                                if (tokenApply4ChunkDown.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                                {
                                    funResult = false;
                                    msg =
                                        $"服务器上返回的令牌有效期【{tokenApply4ChunkDown.lifeCycle4Minutes}分钟】必须比客户端配置的最短重新获取令牌的间隔时间【{HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes}分钟】大才行！";
                                    logger.Error(msg);
                                    result.success = funResult;
                                    result.msg = msg;
                                    return result;
                                }

                                // The deadline restarts from the current tick with the new
                                // lifetime.
                                tokenLifeCycle4Milliseconds = tokenApply4ChunkDown.lifeCycle4Minutes * 60 * 1000;
                                tokotenExpiredTime = Environment.TickCount + tokenLifeCycle4Milliseconds;
                            }
                            else
                            {
                                // This is logged once per changed chunk while the token is still
                                // valid long enough.
                                logger.Info($"令牌还需要【{tokenLifeCycle4Milliseconds4ThisChunkCycle}】毫秒才过期，大于最小配置的过期重新获取分钟数【{HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes}】，不用重新申请令牌。");

                            }





                            // The fetch uses the dao selected by storage type in the entry method.
                            Result4GetServerFileChunk result4ServerFileChunk;
                            //从服务器上下载文件块
                            result4ServerFileChunk = serverFileStorageDao.GetServerFileChunk(chunkMap_2Down[i],
                                chunkSize2Down, tokenApply4ChunkDown.tokenCode, isCDNEnabled, syncFileSumInfo, progress, cancel);

                            // A failed fetch leaves the copy partly patched; the caller discards
                            // it.
                            if (!result4ServerFileChunk.success)
                            {
                                funResult = false;
                                msg = result4ServerFileChunk.msg;
                                logger.Error(msg);
                                result.success = funResult;
                                result.msg = msg;
                                return result;
                            }

                            // The content stream is closed in the finally block of this iteration.
                            chunkStream = result4ServerFileChunk.content;
                            msg = result4ServerFileChunk.msg;

                            // This buffer is replaced by the array ReadBytes returns.
                            var chunkByteBuff = new byte[chunkSize2Down];
                            reader = new BinaryReader(chunkStream);

                            // ReadBytes returns at most this many bytes; a shorter result fails
                            // the fingerprint check below.
                            chunkByteBuff = reader.ReadBytes((int) chunkSize2Down);

                            logger.Debug("索引为【" + i + "】的块读取到的长度为【" + chunkSize2Down + "】，块大小为【" +
                                         chunkSize2Down + "】");

                            // The fingerprint covers exactly chunkSize2Down bytes.
                            var chunkFingerprint = fingerprintCalculator.Calculate(chunkByteBuff, 0,
                                (int) chunkSize2Down);
                            // Each chunk is checked against its server fingerprint before it
                            // touches the copy.
                            if (!chunkFingerprint.Equals(chunkMap_2Down[i].cfp))
                            {
                                //写本地临时文件操作之前先进行块校验，校验不通过则不覆盖原始文件，返回错误
                                funResult = false;

                                msg = "索引为【" + i + "】的块的指纹比较失败！";
                                logger.Error(msg);
                                result.success = funResult;
                                result.msg = msg;
                                return result;
                            }


                            // For example, key 2 with chunkSize 100 starts at byte 200; the last
                            // chunk also starts at (n - 1) * chunkSize.
                            long beginIdx = i * serverFileVersion2Down.chunkSize;

                            // Seeking is required because only some chunks are written, and not in
                            // a fixed order.
                            fileStream.Seek(beginIdx, SeekOrigin.Begin);
                            // Only the verified chunk's bytes are written; neighbouring chunks
                            // keep their local contents.
                            fileStream.Write(chunkByteBuff, 0, (int) chunkSize2Down);
                        }
                        catch (Exception e)
                        {
                            // A per-chunk exception stops the download, and the using block
                            // disposes the file stream.
                            funResult = false;
                            msg = e.Message;
                            logger.Error(msg);
                            result.success = funResult;
                            result.msg = msg;
                            return result;
                        }
                        finally
                        {
                            // Both streams are closed here for each chunk, including after an
                            // early return.
                            if (reader != null)
                                reader.Close();


                            if (chunkStream != null)
                                chunkStream.Close();
                        }
                    }
                }

                // This check runs after the using block has closed the file, so it fingerprints
                // the fully patched copy.
                if (
                    !fingerprintCalculator.Calculate(
                            localFileFullnameCopy4Down)
                        .Equals(
                            serverFileVersion2Down.ffp))
                {
                    funResult = false;
                    msg = "下载下来的文件的指纹和版本文件里的指纹不一样！！";
                    logger.Error(msg);
                    result.success = funResult;
                    result.msg = msg;
                    return result;
                }


                // Reached only after every changed chunk and the whole-file fingerprint check have
                // passed.
                funResult = true;
            }
            catch (Exception e)
            {
                // Exceptions outside the per-chunk try, for example when opening the file, end up
                // here.
                funResult = false;
                msg = "增量下载文件发生异常：" + e.Message;
                logger.Error("增量下载文件发生异常：", e);
                result.success = funResult;
                result.msg = msg;
                return result;
            }

            // Only the success path reaches this line.
            result.success = funResult;
            result.msg = msg;
            return result;
        }

        /// <summary>
        /// 保存客户端进度
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="serverFileVersion2Down"></param>
        /// <param name="localFileFullName"></param>
        /// <param name="serverFileFullnameDownCopy"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool CoverLocalFileAndUpdateClientFileVersionAfterDown(string fileId, string uid,
            HWServerFileVersion serverFileVersion2Down, string localFileFullName, string serverFileFullnameDownCopy,
            out string msg)
        {
            // The result is false until both the file copy and the record save succeed.
            var funResult = false;
            msg = "";

            try
            {
                // File.Copy with overwrite fails on a read-only destination, so the original's
                // attributes are cleared first.
                if (File.Exists(localFileFullName))
                {
                    HWFileUtil.UnReadOnly(localFileFullName);
                    HWFileUtil.UnHide(localFileFullName);
                }

                // The verified temp copy replaces the original; the temp copy itself is deleted
                // later by the caller's finally block.
                File.Copy(serverFileFullnameDownCopy, localFileFullName, true);


                // After an update the synced file is left hidden and read-only.
                HWFileUtil.Hide(localFileFullName);
                HWFileUtil.ReadOnly(localFileFullName);


                // The new record stores the downloaded server version, whose ffp is what
                // DownChange later compares against to detect local edits.
                HWClientFileVesion newClientFileVesion = new HWClientFileVesion();
                newClientFileVesion.sfv = serverFileVersion2Down;
                newClientFileVesion.lfPath = localFileFullName;

                //以客户端下载目录里的文件配置的UID为key来存储本地的文件同步信息，这个是自动记录的，无需用户自行关心
                if (!clientFileVesionDao.Save2File(fileId, uid, newClientFileVesion,
                        out msg))
                {
                    // If the save fails, the original has already been replaced while its record
                    // still describes the old version.
                    funResult = false;
                    logger.Error(msg);
                    return funResult;
                }

                // Both steps, overwrite and record save, have succeeded.
                funResult = true;
            }
            catch (Exception e)
            {
                // I/O failures during the copy or the attribute changes come back as false with
                // the exception message.
                funResult = false;
                msg = e.Message;
                logger.Error("更新客户端版本信息失败：", e);
                return funResult;
            }


            // Reached only after a successful save.
            return funResult;
        }

        /// <summary>
        /// Names the export after the local file plus the version and a timestamp, then copies the
        /// given source file there. For example, "report.v2.docx" exported as version 3 becomes
        /// "report_V3_&lt;yyyyMMddHHmmss&gt;.docx".
        /// </summary>
        private void Copy2ServerFileExportDir(long version2Export, string localFileFullName, string serverFileFullnameDownCopy, string localStoreDirectory)
        {
            // Only the name and extension are taken from this path; the bytes come from
            // serverFileFullnameDownCopy.
            var fi = new FileInfo(localFileFullName);

            // Extension keeps the last dot, so ".docx" in the example.
            var ext = fi.Extension;
            // Only the text before the first dot is kept, so "report.v2" becomes "report".
            var filename = fi.Name.Split(new char[] { '.' })[0];
            // This is local time at one-second resolution.
            var time = DateTime.Now.ToString("yyyyMMddHHmmss");

            // The version in the name is the resolved export version, never zero.
            var exportFileName = filename + "_V" + version2Export + "_" + time + ext;

            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(localStoreDirectory))
            {
                Directory.CreateDirectory(localStoreDirectory);
            }

            // The export name is appended to the target directory.
            var destanationFileName = Path.Combine(localStoreDirectory, exportFileName);

            // These attributes are cleared on an existing file of the same name, but the File.Copy
            // below does not overwrite.
            if (File.Exists(destanationFileName))
            {
                HWFileUtil.UnReadOnly(destanationFileName);
                HWFileUtil.UnHide(destanationFileName);
            }

            // Without the overwrite flag, File.Copy throws if the name already exists, as with two
            // exports of one version in the same second; ExportServerFile's catch reports it.
            File.Copy(serverFileFullnameDownCopy, destanationFileName);

            // File.Copy carries the source's hidden and read-only attributes over, so they are
            // cleared to leave the export visible and editable.
            HWFileUtil.UnHide(destanationFileName);
            HWFileUtil.UnReadOnly(destanationFileName);




        }

        /// <summary>
        /// A single logger, named after this class, is shared by all instances and threads.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}
