/*
 * Keeps the client-side metadata of synced files and answers whether the local copy exists, is
 * locked, was edited, or matches the server's newest version. InitLocalSyncFileMeta must run
 * first: it fills static concurrent dictionaries with the local path (key fileId#uid), storage
 * type and fingerprint calculator (key fileId) and owner (key local path), which later calls read
 * through GetLocalSyncFileMeta. Being static, these dictionaries are shared by every instance in
 * the process. Results come back as a bool plus an out message; server lookups need a token from a
 * caller-supplied delegate and a storage DAO chosen by storage type.
 */
using TorleTor.CommonUtil;
using JalviRix.common;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.constant;
using JalviRix.core.sync.dao.client;
using JalviRix.core.sync.dao.client.impl;
using JalviRix.core.sync.dao.server;
using JalviRix.core.sync.factory;
using JalviRix.core.sync.handler;
using JalviRix.core.sync.strategy;
using JalviRix.core.sync.token;
using JalviRix.core.sync.token.aliyun;
using JalviRix.core.sync.util;
using log4net;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using static JalviRix.core.sync.token.HWSyncFileTokenDelegate;
using static JalviRix.core.sync.strategy.HWSyncFileCDNStrategyDelegate;

namespace JalviRix.core.sync.service
{
    /// <summary>
    /// 文件同步基础操作服务。
    /// </summary>
    internal class HWSyncFileBasicService : IHWSyncFileBasicService
    {
        /// <summary>
        /// 日志器对象。
        /// </summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 本地客户端的文件版本配置档操作对象。
        /// </summary>
        private IHWClientFileVesionDao clientFileVesionDao = new HWClientFileVesionDao();

        /// <summary>
        /// 本地存储路径的字典缓存。
        /// </summary>
        private static ConcurrentDictionary<string,string> localFilePathMap = new ConcurrentDictionary<string,string>();

        /// <summary>
        /// 服务器上版本存储方式的字典缓存。
        /// </summary>
        private static ConcurrentDictionary<string,string> serverFileStorageTypeMap = new ConcurrentDictionary<string, string>();
            
        /// <summary>
        /// 服务器文件版本指纹算法的字典缓存。
        /// </summary>
        private static ConcurrentDictionary<string,IFileFingerprintCalculator> serverFileFingerprintCalculatorMap = new ConcurrentDictionary<string, IFileFingerprintCalculator>();

        /// <summary>
        /// 本地同步文件所有人的字典缓存
        /// </summary>
        private static ConcurrentDictionary<string, HWSyncFileOwnerSimpleInfo> localSyncFileOwnerMap = new ConcurrentDictionary<string, HWSyncFileOwnerSimpleInfo>();


        /// <summary>
        /// 要同步的附件。
        /// </summary>
        private static ConcurrentDictionary<string, string[]> syncAttachmentsMap = new ConcurrentDictionary<string, string[]>();

        /// <summary>
        /// 服务器上的文件存储操作DAO对象
        /// </summary>
        private IHWServerFileStorageDao serverFileStorageDao;

        /// <summary>
        /// 初始化本地同步文件meta信息。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="syncFileMetaParam"></param>
        /// <param name="localSyncFileFullName"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool InitLocalSyncFileMeta(string fileId, string uid, HWSyncFileMetaParam syncFileMetaParam, out string localSyncFileFullName, out string msg)
        {
            // Cleared first so the out parameter has a value on every return path; msg is filled
            // by GetLocalSyncFileMeta further down.
            localSyncFileFullName = "";

            //参数检查：
            HWSyncFileUtil.CheckRootSetting();
            HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

            // syncFileMetaParam supplies the file name, the optional parent directory parts, the
            // storage type and the fingerprint calculator that are recorded for this file.
            string filename = syncFileMetaParam.filename;
            string[] parentDirComponent = syncFileMetaParam.parentDirComponent;
            string storageType = syncFileMetaParam.storageType;
            IFileFingerprintCalculator fingerprintCalculator = syncFileMetaParam.fingerprintCalculator;

            HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

            // The three setters must run before GetLocalSyncFileMeta, which reads these exact
            // entries back and fails when any is missing. The path is keyed by fileId#uid, but
            // storage type and calculator are keyed by fileId alone, so a later init of the same
            // file under another uid replaces them for both uids. Exceptions from the path setter
            // are not caught here and reach the caller.
            localSyncFileFullName = SetLocalSyncFileStorageFullPath(fileId, uid, filename, parentDirComponent);
            SetFileStorageType(fileId,storageType);
            SetFileFingerprintCalculator(fileId, fingerprintCalculator);


            #region 文件重命名相关处理

            HWLocalSyncFileMeta localSyncFileMeta;
            // When the meta cannot be assembled the rename step is skipped and msg carries the
            // reason.
            if (!GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
            {
                return false;
            }

            // The owner record is keyed by the local full path, which lets GetLocalSyncFileOwner
            // turn a path back into the fileId and uid that own it.
            HWSyncFileOwnerSimpleInfo syncFileOwnerSimpleInfo = new HWSyncFileOwnerSimpleInfo();
            syncFileOwnerSimpleInfo.fileId = fileId;
            syncFileOwnerSimpleInfo.uid = uid;
            SetLocalSyncFileOwnerMap(localSyncFileMeta.localFullPath, syncFileOwnerSimpleInfo);

            try
            {
                //如果本地没有文件，则不需要重命名操作。
                HWClientFileVesion clientFileVesion = null;
                // The previous local path comes from the saved version record; if there is no
                // record, or its file no longer exists, nothing is moved.
                if (clientFileVesionDao.Read2ObjectFromFile(fileId, uid, out clientFileVesion, out msg))
                {
                    if (clientFileVesion != null && File.Exists(clientFileVesion.lfPath))
                    {
                        string oldLocalFileFullName = clientFileVesion.lfPath;
                        string oldLocalFileName = new FileInfo(oldLocalFileFullName).Name;
                        // The comparison is case-sensitive, so a name that changed only in letter
                        // case, such as report.docx to Report.docx, still leads to a move.
                        if (!oldLocalFileName.Equals(filename))
                        {
                            //检查目标文件是否存在，如果存在，则先取消只读和隐藏属性，不是本地文件自己（只改了大小写）时再删除它
                            if (File.Exists(localSyncFileFullName))
                            {
                                HWFileUtil.UnReadOnly(localSyncFileFullName);
                                HWFileUtil.UnHide(localSyncFileFullName);
                                if (!localSyncFileFullName.Equals(oldLocalFileFullName, StringComparison.OrdinalIgnoreCase))
                                {
                                    File.Delete(localSyncFileFullName);
                                }
                            }

                            // File.Move throws when a different file exists at the destination,
                            // which is why such a file is deleted first.
                            System.IO.File.Move(oldLocalFileFullName, localSyncFileFullName);

                            //从新更新到同步配置里
                            clientFileVesion.lfPath = (localSyncFileFullName);
                            if (clientFileVesionDao.Save2File(fileId, uid, clientFileVesion, out msg))
                            {
                                logger.Info("服务器改名了，本地文件名改名后，更新到本地同步配置文件里完成。");
                            }
                            else
                            {
                                logger.Warn("服务器改名了，本地文件名改名后，更新到本地同步配置文件里失败，原因：" + msg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error during the rename is logged only; the method still returns true
                // because the metadata entries were already stored above.
                logger.Warn("服务器上文件名发生了改变，移动本地存在的文件名的时候发生了错误：", ex);
            }

            #endregion


            // True means the metadata entries are in place, not that a local file exists.
            return true;
        }


        /// <summary>
        /// 获取本地同步文件meta信息。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="meta"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool GetLocalSyncFileMeta(string fileId,string uid,out HWLocalSyncFileMeta meta,out string msg)
        {
            // Exceptions from these two checks are outside the try below and reach the caller.
            HWSyncFileUtil.CheckRootSetting();
            HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

            msg = "";
            meta = new HWLocalSyncFileMeta();

            try
            {
                // Each getter throws when InitLocalSyncFileMeta has not stored its entry; the
                // catch turns that into msg and false, leaving meta partly filled.
                meta.localFullPath = GetLocalSyncFileStorageFullPath(fileId, uid);
                meta.storageType = GetFileStorageType(fileId);
                meta.fingerprintCalculator = GetFileFingerprintCalculator(fileId);

                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 获取本地同步文件的所有者。【本地同步文件的所有者指-多人协作的时候的文件所有人】
        /// </summary>
        /// <param name="localFileFullName"></param>
        /// <param name="syncFileOwnerSimpleInfo"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool GetLocalSyncFileOwner(string localFileFullName, out HWSyncFileOwnerSimpleInfo syncFileOwnerSimpleInfo, out string msg)
        {
            msg = "";
            syncFileOwnerSimpleInfo = null;
            // The key must match the path exactly as SetLocalSyncFileOwnerMap stored it; the
            // dictionary compares strings ordinally and case-sensitively, so a differently cased
            // path is not found.
            if (!localSyncFileOwnerMap.ContainsKey(localFileFullName))
            {
                msg = ("获取本地同步文件【" + localFileFullName + "】的所有人ID失败！");
                logger.Error(msg);
                return false;
            }

            localSyncFileOwnerMap.TryGetValue(localFileFullName, out syncFileOwnerSimpleInfo);
            // An entry whose uid is empty is reported as an error rather than returned as a valid
            // owner.
            if (string.IsNullOrEmpty(syncFileOwnerSimpleInfo.uid))
            {
                msg = ("本地同步文件【" + localFileFullName + "】的所有人不能为空！");
                logger.Error(msg);
                return false;
            }

            return true;
        }


        /// <summary>
        /// 设置本地同步文件的打开模式。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="fileUploadChangeHandler"></param>
        /// <param name="openModel"></param>
        /// <param name="localSyncFileFullName"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool SetOpenModel(string fileId, string uid, HWFileUploadChangeHandler fileUploadChangeHandler, HWFileOpenModel openModel, out string localSyncFileFullName, out string msg)
        {
            HWSyncFileUtil.CheckRootSetting();
            HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

            bool funResult = false;

            msg = "";
            localSyncFileFullName = "";

            HWLocalSyncFileMeta localSyncFileMeta = null;
            // Stops when InitLocalSyncFileMeta has not run for this fileId and uid.
            if (!GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
            {
                funResult = false;
                return funResult;
            }

            localSyncFileFullName = localSyncFileMeta.localFullPath;
            // An open mode can only be applied to a file that is already on disk.
            if (!System.IO.File.Exists(localSyncFileFullName))
            {
                msg = "文件【" + localSyncFileFullName + "】不存在，不能设置打开模式！";
                funResult = false;
                logger.Error(msg);
                return funResult;
            }

            //无论是什么打开方式，文件都不需要显示了
            HWFileUtil.Hide(localSyncFileFullName);

            //只读模式：文件只读
            if (openModel.Equals(HWFileOpenModel.READ_ONLY))
            {
                // In read-only mode no watcher is created and fileUploadChangeHandler is not used;
                // the file has already been hidden above, as it is for every mode, including an
                // unsupported one.
                HWFileUtil.ReadOnly(localSyncFileFullName);
                funResult = true;

                logger.Debug("文件【" + localSyncFileFullName + "】被设置成了【只读】方式打开！");
                return funResult;
            }

            //编辑模式：文件非只读
            if (openModel.Equals(HWFileOpenModel.EDIT))
            {
                // Edit mode clears the read-only flag before the watcher is set up, so the flag
                // stays cleared even if watcher creation fails below.
                HWFileUtil.UnReadOnly(localSyncFileFullName);

                #region 设置文件监视器

                // The watcher is created for this fileId and uid and receives
                // fileUploadChangeHandler; failing to create it makes the call return false with
                // the factory's message.
                if (!HWLocalSyncFileWatcherFactory.CreateWatcher(fileId, uid, fileUploadChangeHandler, out msg))
                {
                    logger.Error(msg);

                    funResult = false;
                    return funResult;
                }
                logger.Debug("创建文件监视器成功！");
                #endregion

                logger.Debug("文件【" + localSyncFileFullName + "】被设置成了【编辑】方式打开！");
                funResult = true;
            }
            else
            {
                // Any mode other than READ_ONLY and EDIT ends here, after the file was already
                // hidden.
                msg = "不支持的打开模式！";
                funResult = false;
            }

            return funResult;
        }

        /// <summary>
        /// 检查本地同步文件是否存在。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="isExist"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckLocalFileIsExist(string fileId, string uid, out bool isExist, out string msg)
        {
            bool funResult = false;

            isExist = false;
            msg = "";

            try
            {

                HWLocalSyncFileMeta localSyncFileMeta = null;
                if (!GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    funResult = false;
                    return funResult;
                }

                string localSyncFileFullName = localSyncFileMeta.localFullPath;
                // A missing file is not a failure: the call still returns true with isExist false,
                // and msg then holds a note even though the result is a success. False is returned
                // only when the meta is missing or an exception occurs.
                if (!System.IO.File.Exists(localSyncFileFullName))
                {
                    msg = "本地文件【" + localSyncFileFullName + "】不存在！";
                    isExist = false;
                }
                else
                {
                    isExist = true;
                }

                funResult = true;
            }
            catch (Exception ex)
            {
                funResult = false;
                msg = ex.Message;
                logger.Error("检查本地文件是否存在发生异常：", ex);
            }

            return funResult;
        }


        /// <summary>
        /// 检查本地同步文件是否加锁了？
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="isLocked"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckLocalFileIsLocked(string fileId, string uid, out bool isLocked, out string msg)
        {
            bool funResult = false;

            isLocked = false;
            msg = "";

            try
            {


                HWLocalSyncFileMeta localSyncFileMeta = null;
                if (!GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    funResult = false;
                    return funResult;
                }

                string localSyncFileFullName = localSyncFileMeta.localFullPath;
                // Unlike CheckLocalFileIsExist, a missing file here makes the call itself return
                // false, so isLocked only has meaning when the result is true.
                if (!System.IO.File.Exists(localSyncFileFullName))
                {
                    funResult = false;
                    msg = "本地文件【" + localSyncFileFullName + "】不存在！";
                    return funResult;
                }

                System.IO.FileInfo fileInfo = new System.IO.FileInfo(localSyncFileFullName);

                if (HWFileUtil.IsFileLocked(fileInfo))
                {
                    isLocked = true;
                }
                else
                {
                    isLocked = false;
                }

                funResult = true;
            }
            catch (Exception ex)
            {
                funResult = false;
                msg = ex.Message;
                logger.Error("检查本地文件是否被锁定发生异常：", ex);
            }

            return funResult;
        }

        /// <summary>
        /// 检查本地同步文件是否发生过更改？
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="isChanged"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckLocalFileIsChanged(string fileId, string uid, out bool isChanged, out string msg)
        {
            bool funResult = false;

            isChanged = false;
            msg = "";

            try
            {
                #region 检查是否存在本地文件


                bool isExist = false;
                // CheckLocalFileIsExist returns true for a missing file, so absence is tested
                // separately through isExist and turned into a failure.
                if (!CheckLocalFileIsExist(fileId, uid, out isExist, out msg))
                {
                    funResult = false;
                    return funResult;
                }
                if (!isExist)
                {
                    funResult = false;
                    msg = "本地文件不存在！";
                    return funResult;
                }

                #endregion

                #region 读取本地文件版本配置文件并检查本地文件指纹码是否发生了更改

                HWClientFileVesion localClientFileVersion = null;
                // The saved version record supplies the stored fingerprint sfv.ffp to compare
                // against; a missing record is reported as a failure, never as unchanged.
                if (!clientFileVesionDao.Read2ObjectFromFile(fileId, uid, out localClientFileVersion, out msg))
                {
                    funResult = false;
                    return funResult;
                }
                if (localClientFileVersion == null)
                {
                    funResult = false;
                    msg = "本地版本配置文件不存在！";
                    return funResult;
                }

                HWLocalSyncFileMeta localSyncFileMeta = null;
                if(!GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    funResult = false;
                    return funResult;
                }

                string localSyncFileFullName = localSyncFileMeta.localFullPath;
                // The current fingerprint is computed with the calculator registered for this
                // fileId, so it has to be the same algorithm that produced sfv.ffp for the
                // comparison to mean anything; String.Equals compares ordinally and
                // case-sensitively, so any textual difference counts as a change.
                string currentLocalFileFingerprint = localSyncFileMeta.fingerprintCalculator.Calculate(localSyncFileFullName);
                if (!currentLocalFileFingerprint.Equals(localClientFileVersion.sfv.ffp))
                {
                    isChanged = true;
                }
                else
                {
                    isChanged = false;
                }

                funResult = true;
                #endregion
            }
            catch (Exception ex)
            {
                msg = ex.Message;

                logger.Error("检查本地文件是否变化了发生异常：", ex);

                funResult = false;
            }

            return funResult;
        }



        /// <summary>
        /// 检查本地同步文件是否是和服务器最新版本一致的？【该方法不检查文件指纹是否发生了更改】
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="isLatestVersion"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckLocalFileIsLatestVersion(string fileId, string uid, ApplySFVLRGetToken applySFVLRGetToken,GetCDNStatusDelegate GetCDNStatus, out bool isLatestVersion, out string msg)
        {
            bool funResult = false;

            isLatestVersion = false;
            msg = "";

            try
            {
                #region 检查本地文件版本和服务器上的文件版本是否一致

                HWClientFileVesion clientFileVesion = null;
                // The local version number comes from the saved record; without a record the
                // versions cannot be compared and the call fails.
                if (!clientFileVesionDao.Read2ObjectFromFile(fileId, uid, out clientFileVesion, out msg))
                {
                    funResult = false;
                    return funResult;
                }
                if (clientFileVesion == null)
                {
                    isLatestVersion = false;
                    funResult = false;
                    msg = "本地版本配置文件不存在！";
                    return funResult;
                }

                // The delegate issues the token used to query the server, requested with the
                // client public key; a failed application returns its error text as msg.
                HWFileSyncTokenApplyResult tokenApplyResult = applySFVLRGetToken(fileId, HWSyncOSSTokenUtil.ClientPublicKey);
                if (!tokenApplyResult.success)
                {
                    msg = tokenApplyResult.error;
                    funResult = false;
                    return funResult;
                }
                string tokenCode = tokenApplyResult.tokenCode;


                // The CDN status is obtained through HWSyncFileCDNStrategyCache with this
                // machine's hardware code and the GetCDNStatus delegate, and its enabled flag is
                // passed to the storage DAO query below.
                string hardwareCode = HWHardwareCodeUtil.getHardwareCode();
                HWSyncFileCDNStatus cdnStatus = null;
                bool securityCDNEnabled = false;
                if (!HWSyncFileCDNStrategyCache.GetCDNStatus(hardwareCode, GetCDNStatus, out cdnStatus, out msg))
                {
                    funResult = false;
                    return funResult;
                }
                securityCDNEnabled = cdnStatus.enabled;


                // The storage type stored at init selects which DAO HWServerFileStorageDaoLoader
                // returns.
                HWLocalSyncFileMeta localSyncFileMeta =null;
                if(!GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    funResult = false;
                    return funResult;
                }

                string storageType = localSyncFileMeta.storageType;
                HWServerFileVersionLatestReference latestReference = null;
                IHWServerFileStorageDao storageDao = HWServerFileStorageDaoLoader.GetServerFileStorageDao(storageType);
                if (storageDao.GetServerFileVersionLatestReference(tokenCode,securityCDNEnabled,out latestReference, out msg))
                {

                    // A successful query with no reference means the server holds no version,
                    // which is treated as a failure.
                    if (latestReference == null)
                    {
                        funResult = false;
                        msg = "服务器上不存在任何版本！";
                        return funResult;
                    }

                    // Versions are compared as numbers: equal means latest; server 7 against local
                    // 5 returns true with isLatestVersion false; server 4 against local 5 is
                    // reported as an error and returns false.
                    if (latestReference.version == clientFileVesion.sfv.version)
                    {
                        isLatestVersion = true;
                        funResult = true;
                    }
                    else if (latestReference.version < clientFileVesion.sfv.version)
                    {
                        funResult = false;
                        //理论上，是不可能发生的。
                        msg = "严重错误，本地版本比服务器还大！";
                        return funResult;
                    }
                    else
                    {
                        funResult = true;
                        isLatestVersion = false;
                    }
                }
                else
                {
                    // A failed DAO query leaves msg as the DAO set it.
                    funResult = false;
                    return funResult;
                }
                #endregion
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                funResult = false;

                logger.Error("检查本地是否是最新版本发生异常：", ex);
            }

            return funResult;
        }

        /// <summary>
        /// 根据fileId和uid获取服务器文件版本最新引用，为“本地客户端”提供支撑。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="serverFileVersionLatestReference"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool GetServerFileVersionLatestReference(string fileId, string uid, ApplySFVLRGetToken applySFVLRGetToken, out HWServerFileVersionLatestReference serverFileVersionLatestReference, out string msg)
        {
            bool funResult = false;
            serverFileVersionLatestReference = null;
            msg = "";
            try
            {
                #region 获取服务器文件版本最新引用

                // Like CheckLocalFileIsLatestVersion, this needs the metadata from
                // InitLocalSyncFileMeta to pick the storage DAO.
                HWLocalSyncFileMeta localSyncFileMeta = null;
                if(!GetLocalSyncFileMeta(fileId, uid, out localSyncFileMeta, out msg))
                {
                    funResult = false;
                    logger.Error(msg);
                    return funResult;
                }

                string storageType = localSyncFileMeta.storageType;
                // The chosen DAO is kept in the instance field serverFileStorageDao, so it is
                // state shared by the calls on this instance; each call overwrites it with the DAO
                // for the current file's storage type.
                serverFileStorageDao = HWServerFileStorageDaoLoader.GetServerFileStorageDao(storageType);

                HWFileSyncTokenApplyResult tokenApplyResult = applySFVLRGetToken(fileId, HWSyncOSSTokenUtil.ClientPublicKey);
                if (!tokenApplyResult.success)
                {
                    funResult = false;
                    msg = tokenApplyResult.error;
                    logger.Error(msg);
                    return funResult;
                }
                string tokenCode = tokenApplyResult.tokenCode;

                // CDN is always passed as false here, whereas CheckLocalFileIsLatestVersion takes
                // the flag from the CDN strategy. A null reference from a successful query is
                // handed back as is, together with true.
                if (!serverFileStorageDao.GetServerFileVersionLatestReference(tokenCode,false, out serverFileVersionLatestReference, out msg))
                {
                    funResult = false;
                    logger.Error(msg);
                    return funResult;
                }




                #endregion


                funResult = true;
            }
            catch(Exception ex)
            {
                funResult = false;
                logger.Error("获取服务器文件版本最新引用发生错误：", ex);
            }

            return funResult;
        }

        /// <summary>
        /// 获取本地文件版本。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="version"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool GetLocalFileVersion(string fileId, string uid, out long version, out string msg)
        {
            bool funResult = false;

            // version stays 0 on every failure path, so callers must check the returned bool
            // instead of reading 0 as a real version.
            version = 0;
            msg = "";

            try
            {
                #region 检查是否存在本地文件

                HWClientFileVesion clientFileVesion = null;
                if (!clientFileVesionDao.Read2ObjectFromFile(fileId, uid, out clientFileVesion, out msg))
                {
                    funResult = false;
                    return funResult;
                }
                if (clientFileVesion == null)
                {
                    funResult = false;
                    msg = "本地版本配置文件不存在！";
                    return funResult;
                }

                // Only the stored record is read; the local file itself is neither looked at nor
                // fingerprinted.
                version = clientFileVesion.sfv.version;

                funResult = true;
                #endregion
            }
            catch (Exception ex)
            {
                msg = ex.Message;

                logger.Error("获取本地文件版本发生异常：", ex);

                funResult = false;
            }

            return funResult;
        }

        /// <summary>
        /// 设置要同步的附件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool SetSyncAttachments(string fileId, string uid, out string msg, params string[] filename)
        {
            bool funResult = false;

            msg = "";

            try
            {
                //参数检查：
                HWSyncFileUtil.CheckRootSetting();
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);


                // These checks throw, and the catch below turns the exception into msg, so the
                // call returns false without touching the stored list.
                if (filename == null || filename.Length == 0)
                {
                    throw new Exception("需要设置同步的附件文件名！");
                }

                // HWSyncAttachmentSetting.MaxAmount is an inclusive upper bound: exactly MaxAmount
                // names is still accepted, one more is rejected.
                if (filename.Length > HWSyncAttachmentSetting.MaxAmount)
                {
                    throw new Exception("需要同步的附件个数不能超过【" + HWSyncAttachmentSetting.MaxAmount + "】个！");
                }

                // Attachments live in RelativeRoot under the directory of the synced file, so the
                // sync file path must already be set by InitLocalSyncFileMeta, otherwise the
                // getter throws and the call fails.
                string syncFileFullName = GetLocalSyncFileStorageFullPath(fileId,uid);
                string attachRoot = Path.Combine(Path.GetDirectoryName(syncFileFullName), HWSyncAttachmentSetting.RelativeRoot);

                //如果本地附件目录不存在，则创建之。
                if (!Directory.Exists(attachRoot) && !string.IsNullOrEmpty(attachRoot))
                {
                    lock(attachRoot)
                    {
                        Directory.CreateDirectory(attachRoot);
                    }
                }


                // Attachment lists are keyed by fileId#uid, the same key form used for local
                // paths.
                string key = fileId + "#" + uid;

                string[] fullNames = new string[filename.Length];
                for(int i = 0; i < filename.Length; i++)
                {
                    // Path.Combine returns the second argument alone when it is rooted, and a name
                    // with .. segments resolves upward; both end outside attachRoot and are
                    // rejected by IsInsideDirectory. One bad name rejects the whole call before
                    // anything is stored.
                    string itemFullName = Path.Combine(attachRoot, filename[i]);
                    if (!IsInsideDirectory(attachRoot, itemFullName))
                    {
                        throw new Exception("附件文件名【" + filename[i] + "】不合法，必须位于附件目录内！");
                    }
                    fullNames[i] = itemFullName;
                }


                // The update function ignores the old value, so any earlier list is replaced
                // completely rather than merged; for example, setting {a.png} after {b.png, c.png}
                // leaves only a.png.
                syncAttachmentsMap.AddOrUpdate(key, fullNames, (k, v) =>
                {
                    return fullNames;
                });


                funResult = true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                funResult = false;
            }


            return funResult;

        }

        /// <summary>
        /// 获取同步附件全名
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool GetSyncAttachments(string fileId,string uid,out string[] fileFullNames, out string msg)
        {
            fileFullNames = null;
            msg = "";
            bool funResult = false;
            try
            {
                //参数检查：
                HWSyncFileUtil.CheckRootSetting();
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

                string key = fileId + "#" + uid;

                // The indexer throws KeyNotFoundException when SetSyncAttachments has never
                // succeeded for this key; the catch turns that into false with msg.
                fileFullNames = syncAttachmentsMap[key];

                funResult = true;
            }
            catch (Exception ex)
            {
                funResult = false;
                msg = ex.Message;
            }

            return funResult;
        }


        /// <summary>
        /// 获取同步附件根目录
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="root"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool GetSyncAttachmentRoot(string fileId,string uid,out string root,out string msg)
        {
            msg = "";
            bool funResult = false;
            root = "";
            try
            {
                //参数检查：
                HWSyncFileUtil.CheckRootSetting();
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

                // Same derivation as in SetSyncAttachments: the directory of the synced file plus
                // RelativeRoot, created when absent.
                string syncFileFullName = GetLocalSyncFileStorageFullPath(fileId, uid);
                root = Path.Combine(Path.GetDirectoryName(syncFileFullName), HWSyncAttachmentSetting.RelativeRoot);

                //如果本地附件目录不存在，则创建之。
                if (!Directory.Exists(root) && !string.IsNullOrEmpty(root))
                {
                    lock (root)
                    {
                        Directory.CreateDirectory(root);
                    }
                }

                funResult = true;
            }
            catch (Exception ex)
            {
                funResult = false;
                msg = ex.Message;
            }

            return funResult;
        }


        /// <summary>
        /// 设置本地文件存储全名
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="parentDirComponent"></param>
        /// <returns></returns>
        private string SetLocalSyncFileStorageFullPath(string fileId, string uid, string filename, params string[] parentDirComponent)
        {
            HWSyncFileUtil.CheckRootSetting();

            //fileId和uid是lfPath的KEY健
            string key = fileId + "#" + uid;


            ////单机多客户端共用一个目录时，不同客户端访问同一个文件时出现此问题，所以bug追加这个file id部分；避免由于UID的差不同帐号相互影响打不开文档！
            string funResult = null;
            string fileDir = null;
            // Without parent parts the path is SyncRoot, fileId, filename, and fileDir is the same
            // path minus the file name.
            if (parentDirComponent == null || parentDirComponent.Count() == 0)
            {
                fileDir = Path.Combine(HWFileSyncGlobalSetting.SyncRoot, fileId);
                funResult = Path.Combine(HWFileSyncGlobalSetting.SyncRoot, fileId, filename);
            }
            else
            {
                // The array holds the root, each parent part, the fileId and the file name, hence
                // three extra slots; for parts {a, b} it is [SyncRoot, a, b, fileId, filename],
                // and fileDir is built from the first four.
                int pathdirLength = parentDirComponent.Count() + 3;
                string[] pathDirs = new string[pathdirLength];
                pathDirs[0] = HWFileSyncGlobalSetting.SyncRoot;

                for (int i = 0; i < parentDirComponent.Count(); i++)
                {
                    //此处不做任何转换，严禁包含斜杠！
                    if (parentDirComponent[i].Contains("/") || parentDirComponent[i].Contains("\\"))
                    {
                        // Parts are used verbatim, so a separator inside one would add hidden
                        // directory levels; such input is rejected with an exception that
                        // InitLocalSyncFileMeta does not catch.
                        throw new Exception("parentDirectoryComponent的元素值里不能包含斜杠！");
                    }

                    pathDirs[i + 1] = parentDirComponent[i];
                }

                pathDirs[pathdirLength - 2] = fileId;
                pathDirs[pathdirLength - 1] = filename;

                fileDir = Path.Combine(pathDirs.Take(pathdirLength - 1).ToArray());
                funResult = Path.Combine(pathDirs);
            }

            // Both levels are checked: fileDir must lie under SyncRoot and the final path under
            // fileDir, so a fileId, parent part or file name such as .. that resolves upward makes
            // this throw.
            if (!IsInsideDirectory(HWFileSyncGlobalSetting.SyncRoot, fileDir) || !IsInsideDirectory(fileDir, funResult))
            {
                throw new Exception("文件名【" + filename + "】的存储路径不合法，必须位于同步根目录内！");
            }


            // An existing entry for fileId#uid is replaced only when the new path differs;
            // repeating init with the same values just logs a warning and keeps the entry.
            string oldLocalFileFullname = null;
            localFilePathMap.TryGetValue(key, out oldLocalFileFullname);
            if (!string.IsNullOrEmpty(oldLocalFileFullname))
            {
                if (!oldLocalFileFullname.Equals(funResult))
                {
                    //此处算系统错误，打个警告
                    logger.Warn("文件名【" + filename + "】，uid【" + uid + "】的存储路径值【" + oldLocalFileFullname + "】将被覆盖为【" + funResult + "】！");


                    string oldFileFullName = null;
                    localFilePathMap.TryRemove(key, out oldFileFullName);
                    localFilePathMap.TryAdd(key, funResult);
                }
                else
                {
                    logger.Warn("文件名【" + filename + "】，uid【" + uid + "】的存储路径值【" + oldLocalFileFullname + "】没发生变化，跳过设置！");

                }
            }
            else
            {
                logger.Info("文件名【" + filename + "】，uid【" + uid + "】的存储路径被设置为【" + funResult + "】！");
                // A first-time key is simply added and logged at info level.
                localFilePathMap.TryAdd(key, funResult);
            }


            ////如果目录不存在就创建上。
            string currtenLocalDir = "";
            try
            {
                // The file's folder is created here so the file can be written or moved there
                // later; a failure is only logged and the path is still returned.
                FileInfo fileInfo = new FileInfo(funResult);
                currtenLocalDir = fileInfo.DirectoryName;
                if (!Directory.Exists(currtenLocalDir))
                {
                    Directory.CreateDirectory(currtenLocalDir);
                    logger.Debug("目录【" + currtenLocalDir + "】不存在，则自动创建上。");
                }else
                {
                    logger.Debug("目录【" + currtenLocalDir + "】存在，不需要创建。");
                }
            }
            catch (Exception ex)
            {
                logger.Warn("自动创建目录【" + currtenLocalDir + "】失败：", ex);
            }


            // The returned path is the one now stored, so it matches what
            // GetLocalSyncFileStorageFullPath gives for the same key.
            return funResult;
        }
        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        /// <param name="baseDir"></param>
        /// <param name="fullName"></param>
        /// <returns></returns>
        private static bool IsInsideDirectory(string baseDir, string fullName)
        {
            // An empty baseDir stands for the current directory, and GetFullPath resolves . and ..
            // before comparing. A trailing separator is forced onto the base so that, for example,
            // C:\sync\fileA is not counted as inside C:\sync\file; the prefix match ignores case,
            // so C:\Sync and C:\sync count as the same directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? Directory.GetCurrentDirectory() : baseDir);
            basePath = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(fullName);
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取本地文件存储全名
        /// </summary>
        /// <returns></returns>
        private string GetLocalSyncFileStorageFullPath(string fileId, string uid)
        {
            HWSyncFileUtil.CheckRootSetting();

            //fileId和uid是lfPath的KEY健
            string key = fileId + "#" + uid;
            string funResult;
            // Returns exactly the path SetLocalSyncFileStorageFullPath stored under fileId#uid; an
            // unset entry throws, and each caller in this class catches that into msg.
            localFilePathMap.TryGetValue(key, out funResult);
            if (string.IsNullOrEmpty(funResult))
            {
                throw new Exception("fileId=【 " + fileId + "】，uid=【" + uid + "】的本地存储路径值还未设置，请先调用【SetLocalSyncFileStorageFullPath】进行设置！");
            }
            return funResult;
        }

        /// <summary>
        /// 设置服务器文件版本存储方式
        /// </summary>
        /// <param name="fileId"></param>
        private void SetFileStorageType(string fileId,string storageType)
        {


            string oldStorageType = null;
            // Keyed by fileId alone, so all uids opening the same file share one storage type and
            // the latest init wins. An empty stored value counts as unset.
            serverFileStorageTypeMap.TryGetValue(fileId, out oldStorageType);
            if (string.IsNullOrEmpty(oldStorageType))
            {
                serverFileStorageTypeMap.TryAdd(fileId, storageType);
                logger.Info("文件【" + fileId + "】的存储类型被设置成【"+ storageType + "】");
            }
            else
            {
                // A different type replaces the old one with a warning; the same type leaves the
                // entry as it is.
                if (!oldStorageType.Equals(storageType))
                {
                    string oldValue;
                    serverFileStorageTypeMap.TryRemove(fileId, out oldValue );
                    serverFileStorageTypeMap.TryAdd(fileId, storageType);
                    logger.Warn("文件【" + fileId + "】的存储类型【" + oldStorageType + "】被重新设置成了【" + storageType + "】！");
                }
                else
                {
                    logger.Info("文件【" + fileId + "】的存储类型【" + oldStorageType + "】没发生变化，不重新设置。");
                }
            }
        }

        /// <summary>
        /// 根据fileId获取服务器版本文件存储类型，获取不到则报错。
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        private string GetFileStorageType(string fileId)
        {
            string funResult;
            // Throws when InitLocalSyncFileMeta has not stored a non-empty type for the fileId;
            // GetLocalSyncFileMeta catches this.
            serverFileStorageTypeMap.TryGetValue(fileId, out funResult);
            if (!string.IsNullOrEmpty(funResult))
            {
                return funResult;
            }
            else
            {
                throw new Exception("文件【" + fileId + "】还没有设置存储类型！");
            }
        }


        /// <summary>
        /// 设置服务器文件版本的指纹算法。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="fingerprintCalculator"></param>
        private void SetFileFingerprintCalculator(string fileId, IFileFingerprintCalculator fingerprintCalculator)
        {
            IFileFingerprintCalculator oldFingerprintCalculator = null;
            serverFileFingerprintCalculatorMap.TryGetValue(fileId, out oldFingerprintCalculator);
            // Like the storage type, the calculator is keyed by fileId alone and the most recent
            // init wins.
            if (oldFingerprintCalculator == null)
            {
                serverFileFingerprintCalculatorMap.TryAdd(fileId, fingerprintCalculator);
                logger.Info("文件【" + fileId + "】的指纹计算器被设置成【" + fingerprintCalculator.ToString() + "】");
            }
            else
            {
                // Equals is reference equality unless the calculator type overrides it, so passing
                // a new but equivalent instance still replaces the entry and logs a warning.
                if (!oldFingerprintCalculator.Equals(fingerprintCalculator))
                {
                    IFileFingerprintCalculator oldValue;
                    serverFileFingerprintCalculatorMap.TryRemove(fileId, out oldValue);
                    serverFileFingerprintCalculatorMap.TryAdd(fileId, fingerprintCalculator);
                    logger.Warn("文件【" + fileId + "】的指纹计算器【" + oldFingerprintCalculator.ToString() + "】被重新设置成了【" + fingerprintCalculator.ToString() + "】！");
                }
                else
                {
                    logger.Info("文件【" + fileId + "】的指纹计算器【" + oldFingerprintCalculator.ToString() + "】没发生变化，不重新设置。");
                }
            }
        }

        /// <summary>
        /// 根据fileId获取服务器版本文件的指纹算法，获取不到则报错。
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        private IFileFingerprintCalculator GetFileFingerprintCalculator(string fileId)
        {
            IFileFingerprintCalculator funResult;
            serverFileFingerprintCalculatorMap.TryGetValue(fileId, out funResult);
            // A missing calculator throws; CheckLocalFileIsChanged depends on it to fingerprint
            // the file.
            if (funResult != null)
            {
                return funResult;
            }
            else
            {
                throw new Exception("文件【" + fileId + "】还没有设置指纹计算器！");
            }
        }


        /// <summary>
        /// 设置本地文件所有者MAP
        /// </summary>
        /// <param name="localFileFullName"></param>
        /// <param name="syncFileOwnerSimpleInfo"></param>
        private void SetLocalSyncFileOwnerMap(string localFileFullName, HWSyncFileOwnerSimpleInfo syncFileOwnerSimpleInfo)
        {
            HWSyncFileOwnerSimpleInfo oldSyncFileOwnerSimpleInfo = null;
            localSyncFileOwnerMap.TryGetValue(localFileFullName, out oldSyncFileOwnerSimpleInfo);
            // Ownership is recorded per local full path; an existing entry is replaced only when
            // its uid differs, so a new record with the same uid but another fileId leaves the old
            // record in place.
            if (oldSyncFileOwnerSimpleInfo == null)
            {
                localSyncFileOwnerMap.TryAdd(localFileFullName, syncFileOwnerSimpleInfo);
                logger.Info("文件【" + localFileFullName + "】的所有人被设置成【" + syncFileOwnerSimpleInfo.uid + "】");
            }
            else
            {
                if (!oldSyncFileOwnerSimpleInfo.uid.Equals(syncFileOwnerSimpleInfo.uid))
                {
                    HWSyncFileOwnerSimpleInfo oldValue;
                    localSyncFileOwnerMap.TryRemove(localFileFullName, out oldValue);
                    localSyncFileOwnerMap.TryAdd(localFileFullName, syncFileOwnerSimpleInfo);
                    logger.Warn("文件【" + localFileFullName + "】的所有人【" + oldSyncFileOwnerSimpleInfo.uid + "】被重新设置成了【" + syncFileOwnerSimpleInfo.uid + "】！");
                }
                else
                {
                    logger.Info("文件【" + localFileFullName + "】的所有人【" + oldSyncFileOwnerSimpleInfo.uid + "】没发生变化，不重新设置。");
                }
            }
        }
     }
}
