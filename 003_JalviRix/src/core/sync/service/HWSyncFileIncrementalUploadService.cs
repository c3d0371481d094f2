/*
 * Pushes a new version of one synced local file to server storage in fixed-size chunks; when the
 * chunk size is unchanged, only blocks whose fingerprints differ from the client's recorded
 * version are uploaded. UploadChange drives the flow. It validates the file, takes a per-file
 * monitor lock and a server-side upload lock, and reads the server's latest version reference. It
 * then either builds version 1 through MakeFirstServerFileVersionAndUploadChunk, or diffs with
 * CompareDifference4Upload and uploads through MakeNewServerFileVersionAndUploadChunk. Afterwards
 * it uploads the version file, rewrites the latest reference, saves the local client version
 * record and uploads attachments, in that order, and its finally block releases both locks, hides
 * the original file and deletes the upload copy. The serverFileStorageDao field is shared state:
 * it is set from the file's storage type and reused by the helpers and UploadAttachments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using TorleTor.CommonUtil;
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
    class HWSyncFileIncrementalUploadService: IHWSyncFileIncrementalUploadService
    {
        /// <summary>
        /// Logger named after the declaring type, which is found through reflection when the type
        /// is initialized.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Reads and writes the client-side version record that holds the last server version
        /// uploaded for a fileId and uid; UploadChange reads it before diffing and overwrites it
        /// only after both server files were updated.
        /// </summary>
        private IHWClientFileVesionDao clientFileVesionDao = new HWClientFileVesionDao();
        /// <summary>
        /// Source of the local file meta (path, storage type, fingerprint calculator) and of the
        /// attachment list and root; UploadChange and both version-building helpers query it
        /// separately for the same fileId and uid.
        /// </summary>
        private IHWSyncFileBasicService syncFileBasicService = new HWSyncFileBasicService();
        /// <summary>
        /// Starts null and is assigned from the meta's storage type in UploadChange and again in
        /// both version-building helpers; the version-file steps and UploadAttachments use whatever
        /// the latest assignment left, so one of those must have run first. As an instance field it
        /// is shared by concurrent calls on the same instance.
        /// </summary>
        private IHWServerFileStorageDao serverFileStorageDao = null;

        /// <summary>
        /// Returns true when a new version was fully published, or when the copy's fingerprint
        /// matches the recorded version; every failure path invokes DoAfterFailed once and returns
        /// false. localFileFullNameCopy4Upload is the snapshot that is fingerprinted and uploaded,
        /// while the meta's localFullPath is only checked for existence and size and supplies the
        /// stored name.
        /// </summary>
        public bool UploadChange(string fileId, string uid, string localFileFullNameCopy4Upload, HWFileUploadChangeHandler fileUploadChangeHandler, IProgress<HWSyncFileSumInfo> progress)
        {
            #region 准备工作：初始化回调函数App层实现和其它变量
            //令牌自动生成代理工具
            HWSyncFileTokenDelegate.ApplyFileChunkUploadToken ApplyChunkUploadToken = fileUploadChangeHandler.uploadTokenMaker.ApplyChunkUploadToken;
            //刷新上传锁代理工具
            HWSyncFileGlobalUploadLockerDelegate.RefreshUploadLocker refreshUploaLocker = fileUploadChangeHandler.globalUploadLockerManager.RefreshUploadLocker;
            //每个文件的上传回调工具
            HWUploadCallback uploadCallback = fileUploadChangeHandler.uploadCallback;
            //取消标志
            CancellationToken cancel = fileUploadChangeHandler.cancellationTokenSource.Token;

            //准备客户端更新成功后要写入文件的内容
            HWServerFileVersionLatestReference clientNeedWrite2FileServerFileVersionLatestReference = new HWServerFileVersionLatestReference();
            //上传进度
            HWSyncFileSumInfo syncFileSumInfo = null;
            //本地文件内锁对象名
            string locker = null;
            //本次操作结果临时变量
            string msg = "";
            //操作结果
            bool uok = false;
            // Storage type from the meta; it selects which server storage implementation
            // serverFileStorageDao becomes.
            string sfsType = "";
            //本地同步文件路径
            string lfp = "";

            // Hardware code of this machine, read once because the same value applies for the
            // global lock, keys the CDN status cache and is needed again to release the lock in
            // the finally block.
            var hwc = HWHardwareCodeUtil.getHardwareCode();

            // IP address sent along with the hardware code when the global upload lock is applied
            // for.
            var ip = HWHardwareCodeUtil.getIP();

            //本次上传hswcl开始时间
            long startTicks = Environment.TickCount;

            #endregion

            #region 本次更新上传服务器的处理逻辑
            // Every early return below still passes through the finally block, so lock release and
            // removal of the upload copy run on failure paths as well as on success.
            try
            {

                #region 先进行各种程序上，系统级和客户上的各种非上传逻辑的异常情况的判断和检查处理
                //检查服务端和客户端配置是否正确
                HWSyncFileUtil.CheckRootSetting();

                //检查是否满足准备进行文件上传的全局参数是否都正确
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

                //获取本地和服务上共同的文件id关联的存储类型
                HWLocalSyncFileMeta localSyncFileMeta = null;
                // The meta supplies the original path, the storage type and the fingerprint
                // calculator used for every fingerprint in this call; a failure here ends the call
                // before any lock is taken.
                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    uok = false;
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }

                // lfp is set here so the finally block can hide the original file; on a return
                // before this point it stays empty and hiding is skipped.
                lfp = localSyncFileMeta.localFullPath;
                sfsType = localSyncFileMeta.storageType;

                //根据存储类型找到相应的服务端同步实现类
                serverFileStorageDao = HWServerFileStorageDaoLoader.GetServerFileStorageDao(sfsType);

                //检查待增量上传目标文件是否存在
                if (!File.Exists(lfp))
                {
                    // The existence check is made on the original path, not on the upload copy
                    // that is passed in.
                    uok = false;
                    msg = "增量上传更新异常：文件【" + lfp + "】不存在！";
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }

                //检查当前文件大小是否在支持之列，超过了单个文件支持上传的最大阀值则不予处理
                FileInfo fi = new FileInfo(lfp);
                // The limit is 2048 MB, the size named in the message. Larger
                // files are refused before any lock is taken.
                if (fi.Length > HWFileSyncConfig.SingleFileMaxSize4MB * 1024 * 1024)
                {
                    uok = false;
                    msg = "待增量上传的文件【" + fi.Name + "】大小超过单个文件最大阀值【" + HWFileSyncConfig.SingleFileMaxSize4MB + "】MB，不能上传更新到服务器！";
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);

                    return uok;
                }

                //申请本地文件内锁对象
                if (!HWSyncFileUploadAndDownLocker.GetLocker(fileId, out locker, out msg))
                {
                    // The callback receives the reason returned by GetLocker, while the log line
                    // carries only a fixed text.
                    uok = false;
                    logger.Error("获取文件上传下载锁失败");
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }

                //进入本地文件内锁
                Monitor.Enter(locker);
                // From here on the per-file monitor is held until Monitor.Exit in the innermost
                // finally block; any other caller entering the same locker object waits.
                // Monitor.Exit must run on the thread that entered, which holds because the whole
                // method runs synchronously.
                logger.Debug("进入本地文件更新锁区域！");

                //从本地加载文件版本信息
                if (!clientFileVesionDao.Read2ObjectFromFile(fileId, uid, out HWClientFileVesion clientFileVesion, out msg)) 
                {

                    // Only a failed read stops the call here; a read that succeeds without a
                    // record leaves clientFileVesion null, and the version checks further down
                    // handle that case.
                    uok = false;
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }


                //申请全局上传锁
                /*
                 * 
                 * 当出现错误且服务上返回都锁定者信息，则提供当前的锁定者的信息，方便和他联系和协助确了他到紧一项上传操作是否出现错误，导致全局锁悬挂。
                 * 
                 * 锁者信息包括：机器码，机器名，登录id
                 * 
                 * 如果硬盘里的同过副本本来就是可写的，则申请锁失败后，考虑要恢复回去
                 * 
                 * 全局锁需要考虑收容的问题，即上一个上传没有正常退出，导致的悬挂问题。
                 * 
                 * */
                logger.Debug("-------------申请全局上传锁：开始---------------");
                // The lock is requested with fileId, uid, hardware code and IP. The result also
                // carries the server's current time, which becomes the editor timestamp of the new
                // version, so versions are stamped with server time rather than local time.
                var applyOneUploadLockerResult = fileUploadChangeHandler.globalUploadLockerManager.ApplyUploadLocker(fileId, uid, hwc, ip);
                logger.Debug("-------------申请全局上传锁：完成---------------");
                //申请全局上传锁成功
                var nowTime4Server = applyOneUploadLockerResult.serverTime;

                // A failure with an empty message is treated as a network failure and reported at
                // WARN; a failure that carries a message from the lock manager is reported at
                // FAULT with that message.
                if (!applyOneUploadLockerResult.success)
                {
                    uok = false;

                    //貌似已经锁定 了，提示用户
                    var errorReason = applyOneUploadLockerResult.message;
                    var failureLevel = HWFailureLevel.FAULT;
                    if (string.IsNullOrEmpty(errorReason))
                    {
                        errorReason = "网络错误，请检查网络。";
                        failureLevel = HWFailureLevel.WARN;
                    }

                    msg = errorReason;
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, failureLevel, msg, HWFileSyncFault.Unknown);

                    return uok;
                }


                /*
                 * 
                 * 服务器上的最新版本文件(这个文件可以看成，每次版本更新时的快照(前提是采用增量更新方式，当同样的块的指纹没有发生了变化时，则就不用重新上传了，直接引用之前上传的)。
                 *
                 * 另外这些文件循序化和json化时(字段顺序可以颠倒，但同一个字段的内容的顺序不行)，都是按rfc2104确定性标准
                 * 确保了，不同的时间，不同的操作系统和不同的编程语言，不同的设备，只要他们做相同的逻辑处理，得到的结果都会一样
                 * 这样保证了比对差异时的准确性，另外生成的指纹，通过这些指纹，可以得到任意一个版本的文件
                 * 结合文件id，文件版本和服务器上的存储映射关系表，可以得到任意版本的文件
                 * 
                 * 2017年9月8日 09:38:41
                 * */
                HWServerFileVersionLatestReference latestServerFileVersionLatestReference = null;

                //申请服务器上最新的服务器的版本文件是哪个，主要是获取服务器版本文件的远程链接
                //申请参考文件的上传令牌
                //客户端公钥传过去，服务端会对服务端公钥使用这个进行非对称加密，返回给客户端，客户端拿到是加密之后的服务端公钥内容，客户端不知道服务端加密是基于客户端公钥加密的，所以客户端还需要再次使用客户端私钥进行解密才能得到服务器端公钥内容。
                var applySFVLRGetTokenResult = fileUploadChangeHandler.uploadTokenMaker.ApplySFVLRGetToken(fileId, HWSyncOSSTokenUtil.ClientPublicKey);
                // This token authorizes reading the latest version reference file; the client
                // public key is sent with the request.
                if (!applySFVLRGetTokenResult.success)
                {

                    uok = false;

                    msg = applySFVLRGetTokenResult.error;
                    logger.Error(msg);

                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);

                    return uok;
                }

                var tokenCode4RefFileGet = applySFVLRGetTokenResult.tokenCode;

                //从服务器上获取参考文件
                //先获取服务器这个连接是否可用
                HWSyncFileCDNStatus cdnStatus = null;
                // CDN status is cached per hardware code, with the token maker's GetCDNStatus
                // passed in as the source the cache can call; the resulting enabled flag is handed
                // to the reference download below.
                if (!HWSyncFileCDNStrategyCache.GetCDNStatus(hwc, fileUploadChangeHandler.uploadTokenMaker.GetCDNStatus, out cdnStatus, out msg))
                {
                    uok = false;
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);

                    return uok;
                }


                //注意参数1为文件id ,它映射到文件元数据中的id字段，也写到服务器版本文件的id字段里，有什么作用，方便跟踪，和防止数据错误
                //拿到了下载令牌，然后开始下载这个yu
                if (!serverFileStorageDao.GetServerFileVersionLatestReference(tokenCode4RefFileGet, cdnStatus.enabled, out latestServerFileVersionLatestReference, out msg))
                {
                    //是否出现错误且令牌仍然有效，如果是则中止本次上传和初始，并进行清理操作
                    uok = false;

                    // A successful download can still yield a null reference; null means the
                    // server holds no version yet, which leads into the first-version branch
                    // further down.
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);

                    return uok;
                }

                //严重异常：服务器上有版本，本地没有版本信息，不能上传
                if (latestServerFileVersionLatestReference != null && clientFileVesion == null)
                {
                    // The server has a version but the client has no record, so there is no base
                    // version to diff against and no upload is attempted.
                    uok = false;
                    msg = "严重异常：服务器上有版本【version=" + latestServerFileVersionLatestReference.version + "，targetKey=" + latestServerFileVersionLatestReference.targetKey + "】，本地没有版本信息，不能上传！";
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }
                

                //服务器上的最新的版本号
                long serverlatestVersion = 0;
                long localVersion = 0;
                // With both present, the version numbers must be equal to go on. Example: server 5
                // and local 4 is reported as FileExpired, server 4 and local 5 is reported as a
                // fault, and server 5 and local 5 continues to the upload.
                if (latestServerFileVersionLatestReference != null && clientFileVesion!=null)
                {
                    serverlatestVersion = latestServerFileVersionLatestReference.version;
                    localVersion = clientFileVesion.sfv.version;
                    //如果本地文件版本小于服务器上的最新文件版本，则提示用户需要进行点击同步按纽进行同步
                    if (serverlatestVersion > localVersion)
                    {

                        if (File.Exists(localFileFullNameCopy4Upload))
                        {
                            //指纹计算方式
                            IFileFingerprintCalculator localFileFingerprintCalculator = localSyncFileMeta.fingerprintCalculator;
                            //重新计算上传的副本文件的指纹，以确定文件没有在上传的过程中发生了变化
                            localFileFingerprintCalculator.Calculate(localFileFullNameCopy4Upload);
                        }

                        msg = "本地版本已过期，不能上传更新！";
                        logger.Warn("增量上传发生错误：" + msg);

                        uok = false;
                        uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.FileExpired);

                        return uok;
                    }else if (localVersion > serverlatestVersion)
                    {
                        msg = "严重程序异常，本地版本比服务器还大了，实际不允许出现这个情况！";
                        uok = false;
                        logger.Error(msg);
                        uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                        return uok;
                    }
                }
                //至此，保证了本地和服务器的最新版本号一致了，下面就要开始刷新本地文件参考副本了
                #endregion

                /*
                 * 
                 * 根据文件的扩展名，获取默认的分块大小策略
                 * 将文件分成N多数据块，然后分块上传，因为上传块是支持重试(走的是out block 的api),所以在走到这里之前，先进行一次重试
                 * 如果重试成功，则吧参考文件的上传文件成功
                 * 2017年9月8日 09:37:11
                 * */
                FileInfo localFileInfo = new FileInfo(lfp);
                

                //获取用户自定义存储的扩展名里的分块大小配置
                string fileExtentionName = localFileInfo.Extension.ToLower();
                HWFileChunkStrategy defaultFileChunkStrategy = null;

                // The chunk strategy is looked up by lowercased extension, so "Report.DOCX" and
                // "report.docx" get the same chunk size; that size is later compared with the
                // previous version's chunk size to choose between a partial and a full re-upload.
                if (!HWFileChunkStrategyCache.GetDefaultChunkStrategy(fileExtentionName, out defaultFileChunkStrategy, out msg))
                {
                    uok = false;
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }

                // latestChunkSize is the only size used for splitting the copy in this call, in
                // both branches.
                var latestChunkSize = defaultFileChunkStrategy.chunkSize;



                #region 准备工作:重置状态

                //临时副本要上传的服务器的服务器版本文件
                HWServerFileVersion newLatestServerFileVersion = null;

                #endregion

                #region 情况一：第一次同步，本地没有副本，服务器上也没哟副本
                // No server reference means no server version exists, so the first-version path
                // runs even if a local record was read; that record is dropped by setting
                // clientFileVesion to null.
                if (latestServerFileVersionLatestReference == null)
                {
                    clientFileVesion = null;
                    serverlatestVersion = 1;
                    localVersion = 1;

                    // The progress total is the whole copy's length because every block is
                    // uploaded for a first version.
                    syncFileSumInfo = new HWSyncFileSumInfo(fileId, uid, new FileInfo(localFileFullNameCopy4Upload).Length);


                    // The helper uploads every block and returns the version object; nothing is
                    // published until the version file and the reference are written further down.
                    Result4MakeServerFileVersionAndUploadChunk firstVersionResult = MakeFirstServerFileVersionAndUploadChunk(fileId, uid, ApplyChunkUploadToken, latestChunkSize, localFileFullNameCopy4Upload, nowTime4Server, refreshUploaLocker, syncFileSumInfo, progress, cancel);

                    //生成第一个服务器版本都推送成功了
                    if (firstVersionResult.success)
                    {
                        //把它设一服务器最新的服务器版本
                        newLatestServerFileVersion = firstVersionResult.serverFileVersion;
                        /* 
                         * 注意：在该处不能给latestServerFileVersionLatestReference赋值，
                         * 因为如果改了，后面的处理逻辑就进行跳过了性创建服务器版本和上传服务器版本的操作，正确的做法是直接本地版本变量和服务器版本变量进行赋值
                         * */
                        //这个文件的命名用时文件Id+版本号，目前没有使用时间戳，这样的话，如果重新上传，其实就是就文件就替换了，不会太乱
                        clientNeedWrite2FileServerFileVersionLatestReference.version = 1;
                        // The reference for the first version names version 1 at key
                        // "/sfv/v1.rws"; later versions follow the same pattern with their own
                        // number.
                        clientNeedWrite2FileServerFileVersionLatestReference.targetKey = "/sfv/" + ("v"+1) + ".rws";

                        //取得指纹计算标准
                        IFileFingerprintCalculator localFileFingerprintCalculator = localSyncFileMeta.fingerprintCalculator;
                        // Records the calculator's full type name (namespace plus class name),
                        // which identifies the algorithm that produced ffp.
                        clientNeedWrite2FileServerFileVersionLatestReference.fpCalculator = localFileFingerprintCalculator.GetType().Namespace + "." + localFileFingerprintCalculator.GetType().Name;

                        //根据第一个版本文件的指纹计算方式，计算出指纹
                        clientNeedWrite2FileServerFileVersionLatestReference.ffp = localFileFingerprintCalculator.Calculate(localFileFullNameCopy4Upload);

                        //设置第一个版本成功了，则是最新的上传操作结束了

                        //设置本次上传块操作最大字节数对应上传字节数 
                        syncFileSumInfo.transferredBytes = syncFileSumInfo.totalBytes;

                        if (progress != null)
                        {
                            progress.Report(syncFileSumInfo);
                        }

                    }
                    else
                    {
                        uok = false;
                        msg = firstVersionResult.msg;

                        logger.Error("生成第一个服务器版本且上传块操作失败：" + msg);

                        //如果当前的服务版的令牌还可以用，但是上传的时候有些块上传失败，则稍候重试，如果重试3次都失败，则提示放弃重试
                        uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);

                        return uok;
                    }

                    
                }

                #endregion

                #region 情况二：本地文件和副本对比检查
                else
                {



                    //如果文件的指纹没发生变化，则就直接返回改文件没有变化，不需要同步
                    if (localSyncFileMeta.fingerprintCalculator.Calculate(localFileFullNameCopy4Upload).Equals(clientFileVesion.sfv.ffp))
                    {
                        // The copy's whole-file fingerprint equals the one recorded for the
                        // client's last version, so the call reports success and returns true
                        // without uploading anything; the finally block still releases the locks
                        // and deletes the copy.
                        msg = "本地文件指纹和服务器上的文件的指纹一样，则表示文件完全没变化，不需要上传更新。";
                        logger.Debug(msg);
                        uok = true;

                        uploadCallback.DoAfterSuccess.Invoke(fileId, uid);
                        return uok;
                    }

                    #region 对比找出变化了块，并重新计算出副本的全部块对应的块对象(包括指纹和版本)

                    //找出本地目标文件和服务器上的最新的版本副本之间的差异块
                    //且差异块的下标和而应该的版本号
                    List<KeyValuePair<long, long>> differenceLocalChunkNewVersions;
                    long differenceFileSize;

                    //完整新副本
                    HWChunk[] allChunks;

                    // On success this yields the (index, new version) pairs to upload, their total
                    // byte count and the full chunk array for the new version. The previous chunk
                    // list comes from the client's record, whose version number was checked equal
                    // to the server's latest.
                    if (!CompareDifference4Upload(localFileFullNameCopy4Upload, clientFileVesion.sfv, latestChunkSize, localSyncFileMeta.fingerprintCalculator, out differenceLocalChunkNewVersions, out differenceFileSize, out allChunks, out msg))
                    {
                        uok = false;
                        logger.Error(msg);
                        uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                        return uok;
                    }
                    #endregion


                    // The progress total here is only the bytes of the changed blocks, or the
                    // whole file when the chunk size changed.
                    syncFileSumInfo = new HWSyncFileSumInfo(fileId, uid, differenceFileSize);

                    // Only blocks listed in differenceLocalChunkNewVersions are read and uploaded;
                    // unchanged blocks keep their previous version numbers inside allChunks.
                    Result4MakeServerFileVersionAndUploadChunk newServerFileVesionResult = MakeNewServerFileVersionAndUploadChunk(fileId, uid, clientFileVesion, ApplyChunkUploadToken, latestChunkSize, localFileFullNameCopy4Upload, nowTime4Server, differenceLocalChunkNewVersions, allChunks, refreshUploaLocker,syncFileSumInfo,progress,cancel);

                    // Assigned before the success check; on failure the call returns and the
                    // partly built version is not used.
                    newLatestServerFileVersion = newServerFileVesionResult.serverFileVersion;
                    msg = newServerFileVesionResult.msg;
                    if (newServerFileVesionResult.success)
                    {
                        //准备客户端要写下
                        if (latestServerFileVersionLatestReference != null)
                        {
                            // The new reference version is the server's latest plus one, the same
                            // number the helper stamped as the client's version plus one. Example:
                            // a server at version 4 gives version 5 and key "/sfv/v5.rws".
                            clientNeedWrite2FileServerFileVersionLatestReference.version = serverlatestVersion + 1;
                            clientNeedWrite2FileServerFileVersionLatestReference.targetKey = "/sfv/v" + (serverlatestVersion + 1) + ".rws";
                            //取得指纹计算标准
                            IFileFingerprintCalculator localFileFingerprintCalculator = localSyncFileMeta.fingerprintCalculator;
                            clientNeedWrite2FileServerFileVersionLatestReference.fpCalculator = localFileFingerprintCalculator.GetType().Namespace + "." + localFileFingerprintCalculator.GetType().Name;

                            //根据第一个版本文件的指纹计算方式，计算出指纹
                            clientNeedWrite2FileServerFileVersionLatestReference.ffp = localFileFingerprintCalculator.Calculate(localFileFullNameCopy4Upload);

                            //设置本次上传块操作最大字节数对应上传字节数 
                            syncFileSumInfo.transferredBytes = syncFileSumInfo.totalBytes;

                            if (progress != null)
                            {
                                progress.Report(syncFileSumInfo);
                            }

                        }

                    }
                    else
                    {
                        uok = false;
                        logger.Error("更是上传新的服务器版本且上传块发生错误：" + msg);
                        //如果当前的服务版的令牌还可以用，但是上传的时候有些块上传失败，则稍候重试，如果重试3次都失败，则提示放弃重试
                        uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.WARN, msg, HWFileSyncFault.Unknown);
                        return uok;
                    }
                }

                #endregion

                /* 
                 * 到下一步就需要上传服务器上版本文件的最新版本了
                 * 
                 * 
                 * 然后就剩下更新服务器最新版本文件
                 * 
                 * 前提是新的服务器的上传快整个操作必须确认是完成了
                 * 
                 * */
                #region 准备上传服务器的服务器版本文件:把服务器上的服务器版本文件(这个文件是版本号和远程地址的映射)更新为最新的服务器版本文件

                //取得文件更新临时副本要访问的令牌
                var applySFVUploadTokenResult = fileUploadChangeHandler.uploadTokenMaker.ApplySFVUploadToken(fileId, newLatestServerFileVersion.version,HWSyncOSSTokenUtil.ClientPublicKey);
                // The token is requested for the new version's number, which is why the version
                // object has to be built before this step.
                if (!applySFVUploadTokenResult.success)
                {
                    uok = false;

                    msg = applySFVUploadTokenResult.error;
                    logger.Error(msg);

                    uploadCallback.DoAfterFailed.Invoke(fileId,uid
                        , HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);

                    return uok;
                }

                //服务器上的服务器版本文件
                var addServerFileVersionResult = serverFileStorageDao.AddServerFileVersion(newLatestServerFileVersion, applySFVUploadTokenResult.tokenCode, null, null, cancel);


                // The version file is stored before the reference is rewritten, so the reference
                // never names a version file whose upload failed in this call.
                if (!addServerFileVersionResult.success)
                {
                    uok = false;
                    msg = addServerFileVersionResult.msg;
                    logger.Error("上传服务器版本文件失败，原因：" + msg);
                    //如果当前的服务版的令牌还可以用，但是上传的时候有些块上传失败，则稍候重试，如果重试3次都失败，则提示放弃重试
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT,msg,HWFileSyncFault.Unknown);
                    return uok;
                }


                logger.Info("上传服务器版本文件成功！");

                //申请文件更新的令牌
                //申请参考文件的上传令牌
                //客户端公钥传过去，服务端会对服务端公钥使用这个进行非对称加密，返回给客户端，客户端拿到是加密之后的服务端公钥内容，客户端不知道服务端加密是基于客户端公钥加密的，所以客户端还需要再次使用客户端私钥进行解密才能得到服务器端公钥内容。
                var applySFVLRUpdateTokenResult = fileUploadChangeHandler.uploadTokenMaker.ApplySFVLRUpdateToken(fileId, HWSyncOSSTokenUtil.ClientPublicKey);
                // Writing the reference needs its own token, separate from the read token obtained
                // earlier.
                if (!applySFVLRUpdateTokenResult.success)
                {
                    uok = false;

                    msg = applySFVLRUpdateTokenResult.error;
                    logger.Error("获取参考文件更新token失败：" + msg);

                    uploadCallback.DoAfterFailed.Invoke(fileId,uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);

                    return uok;
                }
                var tokenCode4RefFileUpdate = applySFVLRUpdateTokenResult.tokenCode;
                //拿到了更新令牌，然后就开始更新这个令牌
                if (!serverFileStorageDao.UpdateServerFileVersionLatestReference(tokenCode4RefFileUpdate, clientNeedWrite2FileServerFileVersionLatestReference, out msg))
                {
                    // When this fails, the client record is not rewritten and still holds the
                    // previous version.
                    uok = false;
                    logger.Error("更新服务器上最新版本引用文件失败："+msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }

                logger.Info("更新服务器上最新版本文件的引用文件成功！");

                #endregion

                

                #region 准备本地新的副本：客户端处理成功后，把服务器上最新的文件作为本地最新的文件，并同时记录当前的服务器版本号

                //这个还没有替换成功， 刷新之前，这个要先覆盖到原来的文件上去
                HWClientFileVesion newClientFileVersion = new HWClientFileVesion();

                //写入时，保存原有的路径
                newClientFileVersion.lfPath = localSyncFileMeta.localFullPath;
                

                // The record stores the whole new version, chunk array included; the next upload
                // diffs against these chunks and compares the copy's fingerprint with this ffp.
                newClientFileVersion.sfv = newLatestServerFileVersion;

                //这是新的客户端版本文件

                //覆盖回本地更新文件
                if (!clientFileVesionDao.Save2File(fileId, uid, newClientFileVersion, out msg))
                {
                    // The local record is written only after both server files were updated.
                    uok = false;
                    logger.Error(msg);
                    uploadCallback.DoAfterFailed.Invoke(fileId,uid, HWFailureLevel.FAULT, msg, HWFileSyncFault.Unknown);
                    return uok;
                }

                logger.Info("本地版本文件更新为新的版本文件成功！");


                // Attachments go up after the version is committed. UploadAttachments catches and
                // logs its own failures, so they never change the result, and it is given null sum
                // info and progress.
                UploadAttachments(fileId, uid,fileUploadChangeHandler.uploadTokenMaker.ApplyAttachmentUploadToken, null, null, cancel);

                #endregion

                long endTicks = Environment.TickCount;



                var nowTimeString = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                // Elapsed time is a difference of TickCount milliseconds. Example: start 1000 and
                // end 4500 give 3500 milliseconds in the message.
                var finishMsg = nowTimeString + "：更新上传完成，耗时" + (endTicks - startTicks) + "毫秒！";
                logger.Info(finishMsg);

                msg = "更新上传完成";
                uok = true;

                // syncFileSumInfo is non-null here because both branches create it before
                // uploading; this last report marks the transfer finished and successful.
                syncFileSumInfo.IsFinished = true;
                syncFileSumInfo.IsSuccess = true;

                syncFileSumInfo.Message = finishMsg;

                if (progress != null)
                {
                    progress.Report(syncFileSumInfo);
                }

            }
            catch (Exception e)
            {
                // Any exception from the steps above lands here and is reported at WARN with the
                // exception message; the finally block still runs before the return.
                logger.Error("增量更新上传发生错误：", e);
                msg = "更新上传发生错误：" + e.Message;
                uok = false;
                uploadCallback.DoAfterFailed.Invoke(fileId, uid, HWFailureLevel.WARN, msg, HWFileSyncFault.Unknown);
                return uok;
            }
            finally
            {
                // Cleanup errors are only logged; the nested finally still exits the monitor even
                // if releasing the lock, hiding or deleting throws.
                try
                {

                    //释放全局上传锁

                    if (!string.IsNullOrEmpty(fileId) && !string.IsNullOrEmpty(hwc))
                    {
                        try
                        {
                            // This runs whenever fileId and the hardware code are non-empty,
                            // whatever step the call reached; an exception here is logged and
                            // cleanup goes on to the file steps.
                            fileUploadChangeHandler.globalUploadLockerManager.ReleaseUploadLocker(fileId, uid, hwc);
                        }
                        catch (Exception e)
                        {

                            logger.Error("全局上传锁释放发生了错误：", e);
                        }

                        logger.Debug("完成全局上传锁【fileId：" + fileId + "，硬件码：" + hwc + "】释放操作！");
                    }

                    //隐藏原始文件
                    if (!string.IsNullOrEmpty(lfp) && File.Exists(lfp))
                    {
                        // The original file at lfp gets the hidden attribute whenever lfp was set
                        // and the file exists.
                        HWFileUtil.Hide(lfp);
                        logger.Debug("*本地同步文件【" + lfp + "】隐藏成功！");
                    }

                    //删除副本文件
                    if (!string.IsNullOrEmpty(localFileFullNameCopy4Upload) && File.Exists(localFileFullNameCopy4Upload) && localFileFullNameCopy4Upload.Contains(HWSyncFileUtil.CopyFilenamePrefix4Upload))
                    {
                        //只读不允许删除,删除的时候先设置成可写，再删除
                        
                        HWFileUtil.UnReadOnly(localFileFullNameCopy4Upload);
                        // Read-only and hidden attributes are cleared first because File.Delete
                        // refuses read-only files. The earlier check on the upload copy prefix in
                        // the name keeps a path that is not an upload copy from being deleted.
                        HWFileUtil.UnHide(localFileFullNameCopy4Upload);

                        File.Delete(localFileFullNameCopy4Upload);
                        logger.Debug("临时上传副本【" + localFileFullNameCopy4Upload + "】删除成功");
                    }
                }
                catch (Exception e)
                {
                    logger.Error("清理发生异常：", e);
                }
                finally
                {
                    // Exit pairs with the Monitor.Enter that follows a successful GetLocker and
                    // must run on the same thread.
                    if (!string.IsNullOrEmpty(locker))
                    {
                        Monitor.Exit(locker);
                        logger.Debug("释放本地文件更新锁完成！");
                    }
                }
            }

            #endregion

            // Reached only when the try block finishes without returning, that is after the full
            // publish path; the no-change success and every failure have already returned.
            uploadCallback.DoAfterSuccess.Invoke(fileId, uid);
            return uok;//调用这次并不代表上传成功


        }

        /// <summary>
        /// Builds version 1 from the upload copy. Every block gets version 1 and iref 1, is read in
        /// order, fingerprinted and uploaded under a chunk token that covers all blocks, and the
        /// chunk array is attached only after the last upload succeeds. The token is renewed when
        /// too little of its lifetime remains, and the global lock is refreshed at the configured
        /// interval. Failures return success false with a message.
        /// </summary>
        private Result4MakeServerFileVersionAndUploadChunk MakeFirstServerFileVersionAndUploadChunk(string fileId, string uid, HWSyncFileTokenDelegate.ApplyFileChunkUploadToken ApplyChunkUploadToken, long latestChunkSize, string localFileFullNameCopy4Upload, long nowTime4Server, HWSyncFileGlobalUploadLockerDelegate.RefreshUploadLocker refreshUploaLocker, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            //定义全局变量


            HWLocalSyncFileMeta localSyncFileMeta = null;

            HWServerFileVersion serverFileVersion = null;



            string hwc = HWHardwareCodeUtil.getHardwareCode();
            //施放全局锁所需的同步上传校验码

            bool r = false;
            string msg = "";
            Result4MakeServerFileVersionAndUploadChunk result = new Result4MakeServerFileVersionAndUploadChunk();

            try
            {
                // The meta is read again here rather than passed in; it supplies the path, the
                // storage type and the calculator.
                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    r = false;
                    logger.Error(msg);
                    result.success = r;
                    result.msg = msg;
                    result.serverFileVersion = serverFileVersion;
                    return result;
                }

                string lfp = localSyncFileMeta.localFullPath;

                //获取本地正式文件的信息
                FileInfo localFileInfo = new FileInfo(lfp);
                //获取本地副本文件的信息
                FileInfo localCopyFileInfo = new FileInfo(localFileFullNameCopy4Upload);

                long newChunkSize = latestChunkSize;

                //生成第一个服务器版本
                serverFileVersion = new HWServerFileVersion();
                serverFileVersion.chunkSize = newChunkSize;

                //固定为1，因为是第一次创建，后面无论分块大小怎么改变，都会从1递增
                var latestVersion = 1;

                // Editor info holds the computer name, hardware code, IP, uid and the server time
                // from the lock result; the same object serves as creator and last modifier of
                // version 1.
                HWChunkEditorInfo cei = new HWChunkEditorInfo();

                cei.cName = HWHardwareCodeUtil.getComputerName();
                cei.comment = "自动上传第1个版本";
                cei.hwc = HWHardwareCodeUtil.getHardwareCode();
                cei.lip = HWHardwareCodeUtil.getIP();
                cei.uid = uid;
                cei.time = nowTime4Server;

                serverFileVersion.creatorInfo = cei;
                serverFileVersion.lastModifierInfo = cei;
                serverFileVersion.ffp = localSyncFileMeta.fingerprintCalculator.Calculate(localFileFullNameCopy4Upload);
                serverFileVersion.fileId = fileId;

                //取得指纹计算标准
                IFileFingerprintCalculator localFileFingerprintCalculator = localSyncFileMeta.fingerprintCalculator;
                serverFileVersion.fpCalculator = localFileFingerprintCalculator.GetType().Namespace + "." + localFileFingerprintCalculator.GetType().Name;

                // The name comes from the original file, and the size from the copy that is
                // actually uploaded.
                serverFileVersion.name = localFileInfo.Name;
                serverFileVersion.size = localCopyFileInfo.Length;
                serverFileVersion.version = latestVersion;

                long newClientFileSize = localCopyFileInfo.Length;





                // The block count is the ceiling of size over chunk size. Example: 10 MB with 4 MB
                // chunks gives 10 / 4 = 2 with a remainder, so 3 blocks; an empty copy gives 0
                // blocks and no uploads.
                long blkNum = 0;

                if (newClientFileSize % newChunkSize == 0)
                {
                    blkNum = newClientFileSize / newChunkSize;
                }
                else
                {
                    blkNum = (newClientFileSize / newChunkSize) + 1;
                }
                //准备块数组对象
                Dictionary<long, HWChunk> chunkDic = new Dictionary<long, HWChunk>();

                /*
                 * 初始化链接
                 * */
                List<KeyValuePair<long, long>> newChunksIndexAndVersionList = new List<KeyValuePair<long, long>>();

                for (int i = 0; ; i++)
                {

                    if (i >= blkNum)
                    {
                        break;
                    }

                    HWChunk chunk = new HWChunk();
                    chunk.idx = i;



                    // iref is 1 here, the same value MakeNewServerFileVersionAndUploadChunk gives
                    // to chunks inside the file; only trailing chunks beyond a shortened file get
                    // 0 there.
                    chunk.v = 1;
                    chunk.iref = 1;

                    chunkDic.Add(i, chunk);



                    // Every block is listed as (index, 1), and this full list is what each chunk
                    // token request covers.
                    newChunksIndexAndVersionList.Add(new KeyValuePair<long, long>(i, 1));


                }

                // The shared field is reassigned here from this file's storage type before any
                // chunk is stored.
                serverFileStorageDao = HWServerFileStorageDaoLoader.GetServerFileStorageDao(localSyncFileMeta.storageType);

                

                //创建所有块对象的数组，用于维护每块副本，一块一块写入方式严重对IO性能存在很大伤害
                HWChunk[] totalChunks = new HWChunk[blkNum];

                HWFileSyncTokenApplyResult multipartUploadTokenApplyResult = ApplyChunkUploadToken(fileId, newChunksIndexAndVersionList, HWSyncOSSTokenUtil.ClientPublicKey);
                if (!multipartUploadTokenApplyResult.success)
                {
                    r = false;
                    msg = multipartUploadTokenApplyResult.error;
                    result.success = r;
                    result.msg = msg;
                    result.serverFileVersion = serverFileVersion;
                    return result;
                }
                // A token whose lifetime does not exceed the renewal threshold would need renewing
                // before the first block, so it is rejected. Example: with a 5-minute threshold, a
                // 5-minute token fails and a 30-minute token passes.
                if (multipartUploadTokenApplyResult.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                {
                    r = false;
                    msg = "服务器上返回的令牌有效期【" + multipartUploadTokenApplyResult.lifeCycle4Minutes + "分钟】必须比客户端配置的最短重新获取令牌的间隔时间【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "分钟】大才行！";
                    result.success = r;
                    result.msg = msg;
                    result.serverFileVersion = serverFileVersion;
                    return result;
                }


                // Expiry is tracked as a TickCount deadline in milliseconds. Example: a 30-minute
                // token obtained at tick 1,000 expires at 1,000 + 1,800,000 = 1,801,000.
                long tokenExpriedTime = Environment.TickCount + (multipartUploadTokenApplyResult.lifeCycle4Minutes * 60 * 1000);

                try
                {
                    using (FileStream clientFileUploadfs = new FileStream(localFileFullNameCopy4Upload, FileMode.Open))
                    {
                        // The chunk size is cast to int to size the buffer, so it has to fit in an
                        // int.
                        int singleChunkSize = (int)newChunkSize;
                        //块字节数组
                        byte[] newClientFilechunkBytes = new byte[singleChunkSize];


                        long lastUploadSeverLockTime = Environment.TickCount;

                        for (long i = 0; i < blkNum; i++)
                        {




                            // Blocks are read in order into one reused buffer, and only
                            // realReadCount bytes are fingerprinted and uploaded. Example: 10 MB
                            // in 4 MB chunks reads 4, 4 and then 2 MB.
                            int realReadCount = clientFileUploadfs.Read(newClientFilechunkBytes, 0, newClientFilechunkBytes.Length);

                            /*
                             * 生成服务器上文件的信息
                             * */
                            string chunkCurrentFingerPrint = localFileFingerprintCalculator.Calculate(newClientFilechunkBytes, 0, realReadCount);

                            HWChunk currentNewChunk = chunkDic[i];
                            currentNewChunk.cfp = chunkCurrentFingerPrint;



                            totalChunks[i] = currentNewChunk;


                            // The MemoryStream wraps the first realReadCount bytes of the reused
                            // buffer instead of copying them.
                            Stream newClientFilechunkBytesMs = new MemoryStream(newClientFilechunkBytes, 0, realReadCount);

                            long waitTime = tokenExpriedTime - Environment.TickCount;

                            // Renewal is checked before each upload. Example: with a 30-minute
                            // token and a 5-minute threshold, once fewer than 300,000 ms remain,
                            // the token is requested again for the same all-block list and the
                            // deadline is reset.
                            if (waitTime < HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes * 60 * 1000)
                            {
                                logger.Warn("令牌在【" + waitTime + "】毫秒后就要过期，这个时间小于配置的重新获取分钟数【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "】，需要重新申请令牌。");
                                multipartUploadTokenApplyResult = ApplyChunkUploadToken(fileId, newChunksIndexAndVersionList, HWSyncOSSTokenUtil.ClientPublicKey);
                                if (!multipartUploadTokenApplyResult.success)
                                {
                                    r = false;
                                    msg = multipartUploadTokenApplyResult.error;
                                    result.success = r;
                                    result.msg = msg;
                                    result.serverFileVersion = serverFileVersion;
                                    return result;
                                }
                                if (multipartUploadTokenApplyResult.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                                {
                                    r = false;
                                    msg = "服务器上返回的令牌有效期【" + multipartUploadTokenApplyResult.lifeCycle4Minutes + "分钟】必须比客户端配置的最短重新获取令牌的间隔时间【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "分钟】大才行！";
                                    result.success = r;
                                    result.msg = msg;
                                    result.serverFileVersion = serverFileVersion;
                                    return result;
                                }

                                tokenExpriedTime = Environment.TickCount + (multipartUploadTokenApplyResult.lifeCycle4Minutes * 60 * 1000);
                            }
                            else
                            {
                                logger.Info("令牌还需要【" + waitTime + "】毫秒才过期，大于最小配置的过期重新获取分钟数【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "】，不用重新申请令牌。");
                            }


                            string tokenCode = multipartUploadTokenApplyResult.tokenCode;

                            // The chunk carries its index, version and fingerprint; the shared sum
                            // info, progress and the cancellation token are passed to the storage
                            // layer with the bytes.
                            HWCommonResult addServerFileChunkResult = serverFileStorageDao.AddServerFileChunk(currentNewChunk, realReadCount, newClientFilechunkBytesMs, tokenCode, syncFileSumInfo, progress, cancel);

                            if (!addServerFileChunkResult.success)
                            {
                                msg = addServerFileChunkResult.msg;
                                r = false;

                                result.success = r;
                                result.msg = msg;
                                result.serverFileVersion = serverFileVersion;
                                return result;
                            }

                            //每隔6分钟，刷新一次全局上传锁
                            //以便确定一次差不多再改成上传，到下一次上传这段时间之前，再次刷新一下锁，保证锁的时间戳在更新
                            if ((Environment.TickCount - lastUploadSeverLockTime) >= HWFileSyncConfig.RefreshGlobalUploadLockInterval4Minutes * 60 * 1000)
                            {
                                //首先全量上传锁
                                try
                                {
                                    // The refresh is checked only after each block, so the real
                                    // interval can exceed the configured one by one block's upload
                                    // time. A failed refresh is logged and the timestamp is left
                                    // as it was, so it is tried again after the next block.
                                    refreshUploaLocker(fileId, uid, hwc);
                                    logger.Info("--刷新全局上传锁");
                                    lastUploadSeverLockTime = Environment.TickCount;
                                }
                                catch (Exception e)
                                {
                                    logger.Warn("刷新全局上传锁发生异常：", e);
                                }


                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from opening, reading or uploading become a failed result here;
                    // the outer catch covers the steps before the stream is opened.
                    r = false;
                    msg = e.Message;
                    logger.Error("上传块出错了：", e);
                    result.success = r;
                    result.msg = msg;
                    result.serverFileVersion = serverFileVersion;
                    return result;
                }

                // The chunk array is set only after every block was uploaded, so a failed result
                // never carries a chunk list.
                serverFileVersion.chunks = totalChunks;

                r = true;

            }
            catch (Exception e)
            {

                r = false;
                msg = e.Message;
                logger.Error("生成第一个服务器版本发生错误：", e);




                result.success = r;
                result.msg = msg;
                result.serverFileVersion = serverFileVersion;
                return result;
            }




            result.success = r;
            result.msg = msg;
            result.serverFileVersion = serverFileVersion;
            return result;
        }

        /// <summary>
        /// Splits the copy with the new chunk size, fingerprints each block and builds the new
        /// chunk array plus the list of blocks to upload, matching blocks against the previous
        /// version's chunks by array position. If the previous chunk size differs, every block is
        /// listed and the byte total is the whole file. Otherwise only blocks whose fingerprint
        /// changed or that lie past the old end are listed, and their sizes are summed. Any
        /// exception returns false with its message.
        /// </summary>
        private bool CompareDifference4Upload(
            //新的客户端文件版本文件
            string localFileFullNameCopy4Upload,
            //旧的客户端文件版本文件
            HWServerFileVersion latestServerFileVesion,
            long latestChunkSize,
            //客户端使用的摘取文件指纹的方式
            IFileFingerprintCalculator fingerprintCalculator,
            //两个版本文件之间的不一样的块，如果值size等于0，则表示没有变化，反之则是发送了变化
            out List<KeyValuePair<long, long>> differenceLocalChunkNewVersions,
            //产生了变化的文件大小
            out long changeChunkTotalSize,
            //全部新块对象
            out HWChunk[] newTotalChunks,
            out string msg)
        {
            bool r = false;
            msg = "";

            newTotalChunks = null;

            // The list and the total are set before the try, so a failed comparison still leaves
            // an empty list and 0 for the caller.
            differenceLocalChunkNewVersions = new List<KeyValuePair<long, long>>();


            changeChunkTotalSize = 0;

            try
            {



                FileInfo localFileInfo = new FileInfo(localFileFullNameCopy4Upload);

                //最新版本的分块数

                long localBlockNumber;


                long localFileSize = localFileInfo.Length;


                // Same ceiling division as the first version: 10 MB with 4 MB chunks gives 3
                // blocks.
                if (localFileSize % latestChunkSize == 0)
                {
                    localBlockNumber = localFileSize / latestChunkSize;
                }
                else
                {
                    localBlockNumber = (localFileSize / latestChunkSize) + 1;
                }

                //全新的
                newTotalChunks = new HWChunk[localBlockNumber];

                //方便最后一块的时候，比较块是否发生变化
                long lastReadChunkSize = localFileSize - (latestChunkSize * (localBlockNumber - 1));





                //远程服务器上最新的块
                HWChunk[] latestServerChunks = latestServerFileVesion.chunks;

                long latestBlockNumber = latestServerChunks.Length;

                //快速转储到header里面
                Dictionary<long, HWChunk> serverChunkHeaderDictionary = new Dictionary<long, HWChunk>();
                // Server chunks are keyed by their position in the array, not by their idx field,
                // so each new block is compared with the old chunk at the same position.
                for (int i = 0; ; i++)
                {
                    if (i >= latestBlockNumber)
                    {
                        break;
                    }

                    serverChunkHeaderDictionary.Add(i, latestServerChunks[i]);
                }



                // The previous version's chunk size; when it differs from the current strategy,
                // block boundaries no longer line up, so fingerprints are not compared and every
                // block is re-uploaded.
                long latestChunkSize4Server = latestServerFileVesion.chunkSize;


                using (FileStream localFileFs = new FileStream(localFileFullNameCopy4Upload, FileMode.Open))
                {

                    // One buffer of the new chunk size is reused for every block in both branches.
                    byte[] newClientFilechunkBytes = new byte[latestChunkSize];

                    if (latestChunkSize4Server != latestChunkSize)
                    {
                        logger.Warn("---------分块策略发生了变化，则全部重新组装整个文件的所有块：开始---------");
                        for (int i = 0; ; i++)
                        {
                            if (i >= localBlockNumber)
                            {
                                break;
                            }

                            int realReadCount = localFileFs.Read(newClientFilechunkBytes, 0, newClientFilechunkBytes.Length);

                            string newChunkFp = fingerprintCalculator.Calculate(newClientFilechunkBytes, 0, realReadCount);

                            HWChunk newChunk = new HWChunk();
                            newChunk.idx = i;
                            newChunk.iref = 1;
                            newChunk.cfp = newChunkFp;

                            //取得对应的旧的块对象
                            long chuankVersion = 0;

                            HWChunk oldChunk = null;
                            if (serverChunkHeaderDictionary.ContainsKey(i))
                            {
                                oldChunk = serverChunkHeaderDictionary[i];
                            }
                            if (oldChunk != null)
                            {

                                // Even in a full re-chunk, a block's version counts up from the
                                // old chunk at the same position. Example: old v 3 becomes 4, and
                                // positions past the old end start at 1.
                                chuankVersion = oldChunk.v + 1;

                            }
                            else
                            {
                                chuankVersion = 1;
                            }

                            newChunk.v = chuankVersion;

                            newTotalChunks[i] = newChunk;


                            differenceLocalChunkNewVersions.Add(new KeyValuePair<long, long>(i, chuankVersion));

                            // Assigned on every pass, so the total ends as the full file size; for
                            // an empty file the loop never runs and the total stays 0.
                            changeChunkTotalSize = localFileSize;

                        }
                        logger.Info("对比报告：分块策略发生变化，当前分块策略大小调整成了【" + latestChunkSize + "】字节，本地文件一共有【" + localBlockNumber + "】块，全部需用重新组装成新的块。");
                        logger.Warn("---------分块策略发生了变化，则全部重新组装整个文件的所有块：结束---------");
                    }
                    else
                    {
                        logger.Info("---------分块策略没有发生了变化，则对比变化了的文件块：开始---------");
                        for (int i = 0; ; i++)
                        {
                            if (i >= localBlockNumber)
                            {
                                break;
                            }




                            int realReadCount = localFileFs.Read(newClientFilechunkBytes, 0, newClientFilechunkBytes.Length);

                            string newChunkFp = fingerprintCalculator.Calculate(newClientFilechunkBytes, 0, realReadCount);

                            HWChunk newChunk = new HWChunk();
                            newChunk.idx = i;
                            newChunk.iref = 1;
                            newChunk.cfp = newChunkFp;


                            //取得对应的旧的块对象
                            HWChunk oldChunk = null;
                            if (serverChunkHeaderDictionary.ContainsKey(i))
                            {
                                oldChunk = serverChunkHeaderDictionary[i];
                            }

                            long chuankVersion = 0;
                            if (oldChunk != null)
                            {
                                // Equal fingerprints keep the old version and the block is not
                                // queued, but it still appears in newTotalChunks with that
                                // version.
                                if (newChunkFp.Equals(oldChunk.cfp))
                                {


                                    //一样的块，则取旧的块版本为当前的版本
                                    chuankVersion = oldChunk.v;

                                    //这个等量的情况，就不发生变化了
                                    //如果指纹也一样，且块大小也一样，则不用更新


                                }
                                else
                                {

                                    // A changed block moves to the next version and is queued with
                                    // that number.
                                    chuankVersion = (oldChunk.v + 1);

                                    //额外处理
                                    //记录变化过的块的远程版本文件
                                    differenceLocalChunkNewVersions.Add(new KeyValuePair<long, long>(i, chuankVersion));


                                    // Only the last block uses the short size, which is the file
                                    // size minus the chunk size times the blocks before it.
                                    // Example: 10 MB with 4 MB chunks gives 10 − 4 × 2 = 2 MB, so
                                    // if blocks 0 and 2 changed the total is 4 + 2 = 6 MB.
                                    long currentChunkSize = (i == localBlockNumber - 1) ? lastReadChunkSize : latestChunkSize;

                                    logger.Info("当前第【" + i + "】块大小为：" + currentChunkSize);
                                    changeChunkTotalSize = changeChunkTotalSize + currentChunkSize;
                                    logger.Warn("增量上传比较：检测到第【" + i + "】块指纹发生了变化！");


                                }
                            }
                            else
                            {
                                // A block beyond the previous version's block count is new, starts
                                // at version 1 and is always queued.
                                chuankVersion = 1;
                                //额外处理
                                //记录变化过的块的远程版本文件
                                differenceLocalChunkNewVersions.Add(new KeyValuePair<long, long>(i, chuankVersion));


                                long currentChunkSize = (i == localBlockNumber - 1) ? lastReadChunkSize : latestChunkSize;

                                logger.Info("当前第【" + i + "】块大小为：" + currentChunkSize);
                                changeChunkTotalSize = changeChunkTotalSize + currentChunkSize;
                                logger.Warn("增量上传：检测到第【" + i + "】块是新块！");
                            }

                            newChunk.v = chuankVersion;

                            newTotalChunks[i] = newChunk;




                        }
                        // The new-block figure in this log is the difference of block counts and
                        // goes negative when the file shrank.
                        logger.Info("对比报告：当前分块策略大小为【" + latestChunkSize + "】字节，本地文件一共有【" + localBlockNumber + "】块，发现新增的块数量为【" + (localBlockNumber - latestServerChunks.Length) + "】，指纹指纹发生变化块数量【" + differenceLocalChunkNewVersions.Count + "】！");
                        logger.Info("---------分块策略没有发生了变化，则对比变化了的文件块：结束---------");
                    }
                }
                // r becomes true only after the whole file was read and the stream closed without
                // an exception.
                r = true;
            }
            catch (Exception e)
            {

                r = false;
                msg = e.Message;
                logger.Error("比较本地文件和服务器最新版本的差异发生异常：", e);
            }
            return r;
        }

        //方法不能为异步，因为它里面多次调用异常同步锁申请，如果改为异步，那么每次执行异步写操作是，那些异步锁进入和退出就没有意义了
        private Result4MakeServerFileVersionAndUploadChunk MakeNewServerFileVersionAndUploadChunk(string fileId, string uid, HWClientFileVesion clientFileVesion, HWSyncFileTokenDelegate.ApplyFileChunkUploadToken ApplyChunkUploadToken, long latestChunkSize, string localFileFullNameCopy4Upload, long nowTime4Server, List<KeyValuePair<long, long>> differenceLocalChunkNewVersions, HWChunk[] newTotalChunks, HWSyncFileGlobalUploadLockerDelegate.RefreshUploadLocker refreshUploaLocker, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {

            // Hardware code passed to the global lock refresh between block uploads.
            string hwc = HWHardwareCodeUtil.getHardwareCode();

            HWLocalSyncFileMeta localSyncFileMeta = null;

            HWServerFileVersion serverFileVersion = null;

            string msg;


            bool r = false;

            Result4MakeServerFileVersionAndUploadChunk result = new Result4MakeServerFileVersionAndUploadChunk();
            try
            {

                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    r = false;
                    logger.Error(msg);
                    result.success = r;
                    result.msg = msg;
                    result.serverFileVersion = serverFileVersion;
                    return result;
                }



                string lfp = localSyncFileMeta.localFullPath;

                FileInfo localFileInfo = new FileInfo(lfp);

                FileInfo localCopyFileInfo = new FileInfo(localFileFullNameCopy4Upload);




                long newChunkSize = latestChunkSize;

                serverFileVersion = new HWServerFileVersion();
                serverFileVersion.chunkSize = newChunkSize;

                // One above the client's recorded version, which the caller checked equal to the
                // server's latest.
                long latestVersion = clientFileVesion.sfv.version + 1;

                /*
                 * 
                 * 使用具体的那个ltt编辑者对上传者进行标记
                 * */
                HWChunkEditorInfo cei = new HWChunkEditorInfo();

                cei.cName = HWHardwareCodeUtil.getComputerName();

                // The version comment records the version number and, when the chunk size changed,
                // the old and new sizes.
                var comment = "自动更新上传第 " + latestVersion + "个版本";
                //备注默认具有活动块大小变化|客户端连接被中断进行的版本保存|异常终止保存服务器版本操作
                if (clientFileVesion.sfv.chunkSize != latestChunkSize)
                {
                    //在这种块大小会变化的情况下，整个文件都会上传，所以传输的文件大小，就比较大了
                    comment = comment + "(分块大小策略由上一个版本的【" + clientFileVesion.sfv.chunkSize + "】变成了现在的【" + latestChunkSize + "】)";
                }

                cei.comment = comment;
                cei.hwc = HWHardwareCodeUtil.getHardwareCode();
                cei.lip = HWHardwareCodeUtil.getIP();
                cei.uid = uid;
                cei.time = nowTime4Server;

                // The creator is carried over from the previous version; only lastModifierInfo
                // describes this upload.
                serverFileVersion.creatorInfo = clientFileVesion.sfv.creatorInfo;
                serverFileVersion.lastModifierInfo = cei;
                serverFileVersion.ffp = localSyncFileMeta.fingerprintCalculator.Calculate(localFileFullNameCopy4Upload);
                serverFileVersion.fileId = fileId;
                //取得指纹计算标准
                IFileFingerprintCalculator localFileFingerprintCalculator = localSyncFileMeta.fingerprintCalculator;
                serverFileVersion.fpCalculator = localFileFingerprintCalculator.GetType().Namespace + "." + localFileFingerprintCalculator.GetType().Name;

                serverFileVersion.name = localFileInfo.Name;
                serverFileVersion.size = localCopyFileInfo.Length;
                serverFileVersion.version = latestVersion;

                serverFileStorageDao = HWServerFileStorageDaoLoader.GetServerFileStorageDao(localSyncFileMeta.storageType);

                // The chunk token is requested only for the changed blocks' (index, version)
                // pairs, and renewals below use the same list.
                HWFileSyncTokenApplyResult multipartUploadTokenApplyResult = ApplyChunkUploadToken(fileId, differenceLocalChunkNewVersions, HWSyncOSSTokenUtil.ClientPublicKey);
                if (!multipartUploadTokenApplyResult.success)
                {
                    r = false;
                    msg = multipartUploadTokenApplyResult.error;
                    result.success = r;
                    result.msg = msg;
                    result.serverFileVersion = serverFileVersion;
                    return result;
                }
                if (multipartUploadTokenApplyResult.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                {
                    r = false;
                    msg = "服务器上返回的令牌有效期【" + multipartUploadTokenApplyResult.lifeCycle4Minutes + "分钟】必须比客户端配置的最短重新获取令牌的间隔时间【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "分钟】大才行！";
                    result.success = r;
                    result.msg = msg;
                    result.serverFileVersion = serverFileVersion;
                    return result;
                }


                // Same deadline arithmetic as in the first-version path: lifetime minutes times
                // 60,000 added to the current tick count.
                long tokenExpriedTime = Environment.TickCount + (multipartUploadTokenApplyResult.lifeCycle4Minutes * 60 * 1000);


                //将块的索引和块的对应于读取块副本文件
                Dictionary<long, HWChunk> chunkDic = new Dictionary<long, HWChunk>();
                // Maps each block index to the chunk built by CompareDifference4Upload; the
                // indexer overwrites rather than throws on a repeated idx.
                foreach (HWChunk chunk in newTotalChunks)
                {
                    chunkDic[chunk.idx] = chunk;
                }

                using (FileStream clientFileUploadfs = new FileStream(localFileFullNameCopy4Upload, FileMode.Open))
                {
                    logger.Debug("---上传有变化的块文件：开始---");

                    long lastUploadSeverLockTime = Environment.TickCount;

                    //块字节数组
                    byte[] newClientFilechunkBytes = new byte[latestChunkSize];
                    // Blocks are uploaded in list order, which CompareDifference4Upload produced
                    // in ascending index.
                    for (int j = 0; j < differenceLocalChunkNewVersions.Count; j++)
                    {


                        KeyValuePair<long, long> keyValue = differenceLocalChunkNewVersions[j];

                        long currentChunkIndex = keyValue.Key;

                        // Each changed block is read at its own offset, index times chunk size.
                        // Example: block 2 with 4 MB chunks starts at byte 8 MB; the last block
                        // returns fewer bytes.
                        clientFileUploadfs.Seek((currentChunkIndex * latestChunkSize), SeekOrigin.Begin);

                        int realReadCount = clientFileUploadfs.Read(newClientFilechunkBytes, 0, newClientFilechunkBytes.Length);


                        Stream newClientFilechunkBytesMs = new MemoryStream(newClientFilechunkBytes, 0, realReadCount);


                        //如果对应于这个块的版本对象，且这个块是活动块

                        HWChunk currentNewChunk = chunkDic[currentChunkIndex];


                        long waitTime = tokenExpriedTime - Environment.TickCount;

                        // The token is renewed before this block's upload when less than the
                        // threshold remains, as in the first-version path.
                        if (waitTime < HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes * 60 * 1000)
                        {

                            logger.Warn("令牌在【" + waitTime + "】毫秒后就要过期，这个时间小于配置的重新获取分钟数【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "】，需要重新申请令牌。");
                            multipartUploadTokenApplyResult = ApplyChunkUploadToken(fileId, differenceLocalChunkNewVersions, HWSyncOSSTokenUtil.ClientPublicKey);
                            if (!multipartUploadTokenApplyResult.success)
                            {
                                r = false;
                                msg = multipartUploadTokenApplyResult.error;
                                result.success = r;
                                result.msg = msg;
                                result.serverFileVersion = serverFileVersion;
                                return result;
                            }
                            if (multipartUploadTokenApplyResult.lifeCycle4Minutes <= HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes)
                            {
                                r = false;
                                msg = "服务器上返回的令牌有效期【" + multipartUploadTokenApplyResult.lifeCycle4Minutes + "分钟】必须比客户端配置的最短重新获取令牌的间隔时间【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "分钟】大才行！";
                                result.success = r;
                                result.msg = msg;
                                result.serverFileVersion = serverFileVersion;
                                return result;
                            }

                            tokenExpriedTime = Environment.TickCount + (multipartUploadTokenApplyResult.lifeCycle4Minutes * 60 * 1000);
                        }
                        else
                        {
                            logger.Info("令牌还需要【" + waitTime + "】毫秒才过期，大于最小配置的过期重新获取分钟数【" + HWFileSyncConfig.AgainGetChunkTokenBeforeExpired4Minutes + "】，不用重新申请令牌。");
                        }


                        string tokenCode = multipartUploadTokenApplyResult.tokenCode;

                        HWCommonResult addServerFileChunkResult = serverFileStorageDao.AddServerFileChunk(currentNewChunk, realReadCount, newClientFilechunkBytesMs, tokenCode, syncFileSumInfo, progress, cancel);

                        // A failed block stops the loop; blocks uploaded before it stay uploaded
                        // and no version is returned as successful.
                        if (!addServerFileChunkResult.success)
                        {
                            r = false;
                            msg = addServerFileChunkResult.msg;
                            logger.Error("上传索引为【" + j + "】的块失败：" + msg);
                            result.success = r;
                            result.msg = msg;
                            result.serverFileVersion = serverFileVersion;
                            return result;
                        }

                        //每隔6分钟，刷新一次全局上传锁
                        //以便确定一次差不多再改成上传，到下一次上传这段时间之前，再次刷新一下锁，保证锁的时间戳在更新
                        if ((Environment.TickCount - lastUploadSeverLockTime) >= HWFileSyncConfig.RefreshGlobalUploadLockInterval4Minutes * 60 * 1000)
                        {
                            //首先全量上传锁
                            try
                            {
                                refreshUploaLocker(fileId, uid, hwc);
                                logger.Info("--刷新全局上传锁");
                                lastUploadSeverLockTime = Environment.TickCount;
                            }
                            catch (Exception e)
                            {
                                logger.Warn("刷新全局上传锁发生异常：", e);
                            }



                        }

                        // The buffer is fingerprinted again after the upload and has to match the
                        // fingerprint CompareDifference4Upload stored. A mismatch throws, the
                        // catch below turns it into a failed result, and later blocks are not
                        // uploaded.
                        if (!localSyncFileMeta.fingerprintCalculator.Calculate(newClientFilechunkBytes, 0, realReadCount).Equals(currentNewChunk.cfp))
                        {
                            throw new Exception("上传块程序异常：从文件里读取到的块数据的指纹和内存中存储的指纹不一样！");
                        }
                        logger.Debug("*上传第【" + currentChunkIndex + "】块文件完成！");


                    }
                    logger.Debug("---上传有变化的块文件：完成---");
                }



                //有可能存在块移动了变化，并没有字节上传，但上传的块有要正确指明自己的新位置和版本，方便在下载时重新组装文件，
                //最后合并新版本的分块chunk数组
                if (newTotalChunks.Length >= clientFileVesion.sfv.chunks.Length)
                {
                    // When the new file has as many blocks as before or more, the array from the
                    // comparison is used as it is.
                    serverFileVersion.chunks = newTotalChunks;
                }
                else
                {
                    /*
                     * remove了块，即删除块，进行上传服务器上文件的修改，服务器则会识别出有删除块，假设出现删除了最后的割块，则serverFileVersion.chunks的长度会少vchunkSi块
                     * 所以实质上仅仅文件变短了，但块数量和之前没有减少，所以这里要处理
                     * */
                    HWChunk[] finalAllChunks = new HWChunk[clientFileVesion.sfv.chunks.Length];
                    // When the file shrank, the array keeps the old length. Positions within the
                    // new file take the new chunks with iref 1, and positions past its end keep
                    // the old entries with iref 0. Example: 5 old blocks and 3 new ones give new
                    // chunks at 0–2 and old chunks at 3 and 4 with iref 0.
                    for (int i = 0; i < clientFileVesion.sfv.chunks.Length; i++)
                    {
                        HWChunk newChunk;
                        if (i <= newTotalChunks.Length - 1)
                        {
                            newChunk = newTotalChunks[i];
                            newChunk.iref = 1;
                        }
                        else
                        {
                            newChunk = clientFileVesion.sfv.chunks[i];
                            newChunk.iref = 0;
                        }

                        finalAllChunks[i] = newChunk;
                    }
                    serverFileVersion.chunks = finalAllChunks;
                }


                // Reached only after every queued block was uploaded and verified and the final
                // chunk array was set.
                r = true;
            }
            catch (Exception e)
            {

                // The message of any exception, including the fingerprint mismatch thrown above,
                // becomes the failure message.
                r = false;
                msg = e.Message;
                logger.Error("生成新的服务器版本发生错误：", e);

                result.success = r;
                result.msg = msg;
                result.serverFileVersion = serverFileVersion;
                return result;
            }




            result.success = r;
            result.msg = msg;
            result.serverFileVersion = serverFileVersion;
            return result;
        }


        /*
         * 
         * 处理附件列表中的每一个附件
         * 
         * */
        private void UploadAttachments(string fileId, string uid, HWSyncFileTokenDelegate.ApplyAttachmentUploadToken applyAttachmentUploadToken,  HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {

            // Uploads each attachment listed for the file under its own token. Every failure is
            // logged and skipped, nothing is returned, and the caller's result never depends on
            // it.
            string[] attachmentPaths = null;


            string attachmentRoot = null;

            string msg = "";

            try
            {
                // The root is fetched only when the list fetch succeeded, because && stops at the
                // first false; either failure skips all attachments.
                if (syncFileBasicService.GetSyncAttachments(fileId, uid, out attachmentPaths, out msg) && syncFileBasicService.GetSyncAttachmentRoot(fileId, uid, out attachmentRoot, out msg))
                {
                    // A null or empty list means there is nothing to upload.
                    if (attachmentPaths != null && attachmentPaths.Length > 0)
                    {
                        foreach (string attachmentPath in attachmentPaths)
                        {
                            /*
                             * 
                             * 源uri，如果是相对于客户端上传的客户端物理路径，这样就能保证发生更新，最起码uri有变化
                             * 
                             * */


                            var uri = (attachmentPath.Replace(attachmentRoot, "")).Replace("\\", "/");
                            // The uri is the path with every occurrence of the root removed and
                            // backslashes turned into slashes. Example: root "C:\att" and path
                            // "C:\att\img\a.png" give "/img/a.png", and the token is requested for
                            // that uri.
                            HWAttachUploadTokenApplyResult attachUploadTokenApplyResult = applyAttachmentUploadToken(fileId, uri, HWSyncOSSTokenUtil.ClientPublicKey);

                            if (attachUploadTokenApplyResult.success)
                            {
                                // The publicRead flag from the token result is passed on to the
                                // storage call for this attachment.
                                bool hasPublicAccess = attachUploadTokenApplyResult.publicRead;
                                var addAttachmentResult = serverFileStorageDao.AddServerAttachment(attachmentPath, attachmentRoot, attachUploadTokenApplyResult.tokenCode, hasPublicAccess, syncFileSumInfo, progress, cancel);
                                if (addAttachmentResult.success)
                                {
                                    msg = addAttachmentResult.msg;
                                    logger.Info("```附件【" + uri + "】上传实现返回成功！");
                                }
                                else
                                {
                                    // A failed attachment is only logged, and the loop moves on to
                                    // the next one.
                                    logger.Warn("！！！附件【" + uri + "】上传实现返回失败！");
                                }
                            }
                            else
                            {
                                // A refused token skips only this attachment; the remaining ones
                                // are still tried.
                                msg = attachUploadTokenApplyResult.error;

                                logger.Warn("附件上传token申请失败，原因：" + msg);
                            }


                        }
                    }
                }
                else
                {
                    // Either lookup failing skips every attachment with a single warning.
                    msg = "获取附件列表出现错误，跳过附件上传！";
                    logger.Warn(msg);
                }



            }
            catch (Exception e)
            {
                // An exception stops the remaining attachments and is logged at WARN only, so
                // UploadChange still returns its own result.
                logger.Warn("添加附件发生错误：", e);
            }
        }
    }
}
