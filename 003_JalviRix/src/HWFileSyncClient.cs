/*
 * Exposes per-file synchronisation operations to code in another AppDomain, keyed by a fileId and
 * uid pair, and refuses to run in the default domain. InitLocalSyncFileMeta must succeed first. It
 * builds a bundle of upload and download handlers around the business handler found in this
 * domain's data, then stores that bundle in a static map that no member ever removes from. Most
 * other public methods check that map, fetch the bundle, and pass its handlers to the basic sync
 * service or to the static upload and download task factories. Every callback in the bundle runs
 * the matching business handler method in the default AppDomain through DoCallBack, and the
 * callbacks that return a value read it back from this domain's data. The cancel methods cancel a
 * handler's token source and replace it five seconds later, and InitializeLifetimeService returns
 * null so the remoting lease on this object does not expire.
 */
using JalviRix.common;
using JalviRix.core.sync;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.callback;
using JalviRix.core.sync.constant;
using JalviRix.core.sync.factory;
using JalviRix.core.sync.factory.task;
using JalviRix.core.sync.handler;
using JalviRix.core.sync.locker;
using JalviRix.core.sync.service;
using JalviRix.core.sync.strategy;
using JalviRix.core.sync.token;
using JalviRix.core.sync.util;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace JalviRix
{
    /// <summary>
    /// 说明：HWFileSyncClient,即：业务系统里操作文件的客户，永远不要直接使用。
    /// 正确用法是：客户代码 + HWFileSyncClientLoader 静态调用 == 》HWFileSyncClient.
    /// 这个类是：业务系统里操作文件的客户端.
    /// </summary>
    public class HWFileSyncClient : MarshalByRefObject
    {
        /// <summary>
        /// One log4net logger for the type, shared by all instances. It receives the errors from
        /// the catch blocks and the per-call debug traces.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //这是基本文件同步服务
        private IHWSyncFileBasicService syncFileBasicService = new HWSyncFileBasicService();
        /// <summary>
        /// This service is used only by ExportServerFileAsync; every other operation goes through
        /// syncFileBasicService. Both services are created per instance, while the map of
        /// initialised bundles is static and so is shared by every instance in this AppDomain.
        /// </summary>
        private IHWSyncFileIncrementalDownService syncFileIncrementalDownService = new HWSyncFileIncrementalDownService();

        //为了避免用户在多次初始化自己的文件对象支持增量同步时重复初始化，特此增加如下属性
        //数据结构：key = fileId#uid; value = 同步文件元信息参数;
        private readonly static ConcurrentDictionary<string, HWSyncFileMetaParam> InitSyncFileMetaParamMap = new ConcurrentDictionary<string, HWSyncFileMetaParam>();

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public HWFileSyncClient()
        {
            // Construction in the default AppDomain throws, so an instance can exist only inside a
            // secondary domain. The callbacks built in MakeSyncFileMetaParam are written for that
            // setting: they route calls to AppDomainHelper.DefaultAppDomain and read results from
            // the current domain's data.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                throw new Exception("严重错误*：禁止红瓦文件同步客户端直接运行在默认应用程序域里，请通过HWFileSyncClientLoader来使用红瓦文件同步客户端。");
            }
        }
        #endregion

        /// <summary>
        /// 初始化本地同步文件元信息
        /// </summary>
        public bool InitLocalSyncFileMeta(string fileId, string uid, HWSyncFileBasicMeta syncFileBasicMeta, out string localSyncFileFullName, out string msg)
        {
            // The out values start empty so they are assigned on every path, including the
            // exception path.
            bool result = false;
            localSyncFileFullName = "";
            msg = "";
            try
            {
                // The business handler is read from this domain's data under the key
                // "fileSyncBusinessHandler". GetData returns null if that key was never set, and
                // the cast then yields null. That null is not dereferenced during initialisation,
                // because MakeSyncFileMetaParam uses the handler only inside the delegate bodies
                // it builds. A missing handler therefore shows up only when one of those callbacks
                // runs.
                IHWFileSyncBusinessHandler fileSyncBusinessHandler = (IHWFileSyncBusinessHandler)AppDomain.CurrentDomain.GetData("fileSyncBusinessHandler");
                HWSyncFileMetaParam syncFileMetaParam = MakeSyncFileMetaParam(syncFileBasicMeta, fileSyncBusinessHandler);
                // The service receives the newly built bundle before it is registered. If the
                // service reports failure, the method returns its result and message at once and
                // skips both the registration and the closing trace, so later calls for this key
                // keep failing the init check.
                result = syncFileBasicService.InitLocalSyncFileMeta(fileId, uid, syncFileMetaParam, out localSyncFileFullName, out msg);
                if (!result)
                {
                    return result;
                }
                // Registration keeps the first bundle stored for a key. A second successful
                // InitLocalSyncFileMeta for the same fileId and uid still returns true, but its
                // new bundle is not stored. Later operations keep using the handlers and token
                // sources from the first call.
                AddInitSyncFileMetaParamMap(fileId, uid, syncFileMetaParam);
                result = true;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result with the exception text in msg. This
                // includes the NullReferenceException raised when a null syncFileBasicMeta is read
                // while the bundle is built.
                result = false;
                msg = ex.Message;
                logger.Error("初始化方法发生错误：", ex);
            }
            // This trace is written after a success and after a caught exception, but the early
            // return on a service failure skips it.
            logger.Debug("【InitLocalSyncFileMeta】调用完成");
            return result;
        }

        /// <summary>
        /// 是否已经初始化过本地同步文件元信息
        /// </summary>
        public bool HasInitLocalSyncFileMeta(string fileId, string uid)
        {
            bool result = false;
            // The map key joins the two ids with '#', so fileId "42" and uid "u7" give "42#u7". A
            // null id concatenates as an empty string, so a null fileId with uid "u7" gives "#u7".
            string formatKey = fileId + "#" + uid;
            // No member of this class removes entries from the map. Once a key has passed
            // InitLocalSyncFileMeta, this lookup succeeds for the rest of the AppDomain's life.
            if (!InitSyncFileMetaParamMap.ContainsKey(formatKey))
            {
                result = false;
                return result;
            }
            HWSyncFileMetaParam syncFileMetaParam;
            if (!InitSyncFileMetaParamMap.TryGetValue(formatKey, out syncFileMetaParam))
            {
                result = false;
                return result;
            }
            // A key stored with a null bundle counts as not initialised. The debug trace below is
            // written only on this final path, not on the two early returns.
            if (syncFileMetaParam == null)
            {
                result = false;
            }
            else
            {
                result = true;
            }
            logger.Debug("【HasInitLocalSyncFileMeta】调用完成");
            return result;
        }

        /// <summary>
        /// 设置本地文件打开模式
        /// </summary>
        public bool SetLocalFileOpenModel(string fileId, string uid, HWFileOpenModel openModel, out string localSyncFileFullName, out string msg)
        {
            bool result = false;
            msg = "";
            localSyncFileFullName = "";
            try
            {
                // Like the other guarded operations, this one fails with an explanatory msg
                // instead of throwing when InitLocalSyncFileMeta has not succeeded for this key.
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    result = false;
                    return result;
                }
                HWSyncFileMetaParam syncFileMetaParam;
                // This second lookup uses the same map and key as the init check above, so it acts
                // as a further guard on the same entry.
                if (!GetInitSyncFileMetaParam(fileId, uid, out syncFileMetaParam))
                {
                    msg = "获取初始化同步文件元信息参数失败！";
                    result = false;
                    return result;
                }
                // The upload handler comes from the first successful init and carries the upload
                // callbacks, locker manager, token maker and cancellation source. It is handed to
                // the service together with the requested mode, and the service fills
                // localSyncFileFullName and msg.
                HWFileUploadChangeHandler fileUploadChangeHandler = syncFileMetaParam.fileUploadChangeHandler;
                result = syncFileBasicService.SetOpenModel(fileId, uid, fileUploadChangeHandler, openModel, out localSyncFileFullName, out msg);
                logger.Debug("***设置打开模式完成，结果：" + result.ToString());
            }
            catch (Exception ex)
            {
                result = false;
                msg = ex.Message;
                logger.Error("设置打开模式发生异常：", ex);
            }
            logger.Debug("【SetLocalFileOpenModel】调用完成");
            return result;
        }

        /// <summary>
        /// 检查本地文件是否存在
        /// </summary>
        public bool CheckLocalFileIsExist(string fileId, string uid, out bool isExist, out string msg)
        {
            bool result = false;
            isExist = false;
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    isExist = false;
                    result = false;
                    return result;
                }
                // The return value says whether the check could be carried out, and the answer
                // itself is in isExist. The init guard and the catch block both report isExist as
                // false alongside a false result, so a caller should read isExist only when the
                // method returns true.
                result = syncFileBasicService.CheckLocalFileIsExist(fileId, uid, out isExist, out msg);
            }
            catch (Exception ex)
            {
                result = false;
                isExist = false;
                msg = ex.Message;
                logger.Error("检查本地文件是否存在发生异常：", ex);
            }
            logger.Debug("【CheckLocalFileIsExist】调用完成");
            return result;
        }

        /// <summary>
        /// 检查本地文件是否改变
        /// </summary>
        public bool CheckLocalFileIsChanged(string fileId, string uid, out bool isChanged, out string msg)
        {
            bool result = false;
            isChanged = false;
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    isChanged = false;
                    result = false;
                    return result;
                }
                // Same pattern as CheckLocalFileIsExist: the returned bool reports whether the
                // service call succeeded, and isChanged carries the answer.
                result = syncFileBasicService.CheckLocalFileIsChanged(fileId, uid, out isChanged, out msg);
            }
            catch (Exception ex)
            {
                result = false;
                isChanged = false;
                msg = ex.Message;
                logger.Error("检查本地文件是否改变发生异常：", ex);
            }
            logger.Debug("【CheckLocalFileIsChanged】调用完成");
            return result;
        }

        /// <summary>
        /// 检查本地文件是否是最新版本
        /// </summary>
        public bool CheckLocalFileIsLatestVersion(string fileId, string uid, out bool isLatestVersion, out string msg)
        {
            bool result = false;
            isLatestVersion = false;
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    isLatestVersion = false;
                    result = false;
                    return result;
                }
                HWSyncFileMetaParam syncFileMetaParam;
                if (!GetInitSyncFileMetaParam(fileId, uid, out syncFileMetaParam))
                {
                    msg = "获取初始化同步文件元信息参数失败！";
                    isLatestVersion = false;
                    result = false;
                    return result;
                }
                // Both delegates come from the download token maker, not from the upload one. When
                // the service invokes either of them, it runs the business handler's matching
                // method in the default AppDomain and returns what that call left in this domain's
                // data.
                HWSyncFileTokenDelegate.ApplySFVLRGetToken applySFVLRGetToken = syncFileMetaParam.fileDownChangeHandler.syncFileDownTokenMaker.ApplySFVLRGetToken;
                HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate getCDNStatus = syncFileMetaParam.fileDownChangeHandler.syncFileDownTokenMaker.GetCDNStatus;
                result = syncFileBasicService.CheckLocalFileIsLatestVersion(fileId, uid, applySFVLRGetToken, getCDNStatus, out isLatestVersion, out msg);
            }
            catch (Exception ex)
            {
                result = false;
                isLatestVersion = false;
                msg = ex.Message;
                logger.Error("检查本地文件是否是最新版本发生异常：", ex);
            }
            logger.Debug("【CheckLocalFileIsLatestVersion】调用完成");
            return result;
        }

        /// <summary>
        /// 检查本地文件是否被锁定
        /// </summary>
        public bool CheckLocalFileIsLocked(string fileId, string uid, out bool isLocked, out string msg)
        {
            bool result = false;
            isLocked = false;
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    isLocked = false;
                    result = false;
                    return result;
                }
                // The lock state comes from the basic service. The guard and the catch reset
                // isLocked to false, so neither a failed guard nor an exception leaves it set.
                result = syncFileBasicService.CheckLocalFileIsLocked(fileId, uid, out isLocked, out msg);
            }
            catch (Exception ex)
            {
                result = false;
                isLocked = false;
                msg = ex.Message;
                logger.Error("检查文件是否被锁定发生异常：", ex);
            }
            logger.Debug("【CheckLocalFileIsLocked】调用完成");
            return result;
        }

        /// <summary>
        /// 检查本地文件是否在等待下载更新
        /// </summary>
        public bool CheckLocalFileIsWaiting2DownChange(string fileId, string uid, out bool isWaiting, out string msg)
        {
            bool result = false;
            msg = "";
            isWaiting = false;
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    isWaiting = false;
                    result = false;
                    return result;
                }
                // Unlike the other checks, this asks HWLocalSyncFileDownChangeFactory rather than
                // the basic service. That factory is the one TriggerDownChangeTask adds download
                // change tasks to. msg stays empty here unless an exception occurs.
                result = HWLocalSyncFileDownChangeFactory.IsWaiting2DownChange(fileId, uid, out isWaiting);
            }
            catch (Exception ex)
            {
                result = false;
                isWaiting = false;
                msg = ex.Message;
                logger.Error("检查文件是否在等待下载更新发生异常：", ex);
            }
            logger.Debug("【CheckLocalFileIsWaiting2DownChange】调用完成");
            return result;
        }

        /// <summary>
        /// 获取服务器文件最新版本
        /// </summary>
        public bool GetServerFileLatestVersion(string fileId, string uid, out long version, out string msg)
        {
            bool result = false;
            // version starts at 0 so that every failure path reports 0 together with a false
            // result.
            version = 0L;
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    result = false;
                    version = 0L;
                    return result;
                }
                HWSyncFileMetaParam syncFileMetaParam;
                if (!GetInitSyncFileMetaParam(fileId, uid, out syncFileMetaParam))
                {
                    msg = "获取初始化同步文件元信息参数失败！";
                    result = false;
                    version = 0L;
                    return false;
                }
                HWSyncFileTokenDelegate.ApplySFVLRGetToken applySFVLRGetToken = syncFileMetaParam.fileDownChangeHandler.syncFileDownTokenMaker.ApplySFVLRGetToken;
                HWServerFileVersionLatestReference latestReference;
                // Version encoding for the caller: 0 with false when the lookup could not be done;
                // -1 with true when the server has no version yet, meaning latestReference is
                // null; otherwise the server's version with true.
                if (!syncFileBasicService.GetServerFileVersionLatestReference(fileId, uid, applySFVLRGetToken, out latestReference, out msg))
                {
                    result = false;
                    version = 0L;
                    return result;
                }
                if (latestReference == null)
                {
                    msg = "当前服务器上还没有版本。";
                    version = -1L;
                    result = true;
                }
                else
                {
                    version = latestReference.version;
                    result = true;
                }
                // msg ends as the success text on both branches, which overwrites the note set
                // when the server has no version. A caller detects that case by checking for
                // version -1, not by reading msg.
                msg = "获取成功";
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                msg = ex.Message;
                logger.Error("获取服务器文件最新版本发生异常：", ex);
            }
            logger.Debug("【GetServerFileLatestVersion】调用完成");
            return result;
        }

        /// <summary>
        /// 获取本地文件版本
        /// </summary>
        public bool GetLocalFileVersion(string fileId, string uid, out long version, out string msg)
        {
            bool result = false;
            version = 0L;
            msg = "";
            try
            {
                // This call goes straight to the basic service without the init check the other
                // methods make. A thrown exception is returned in msg without being logged.
                result = syncFileBasicService.GetLocalFileVersion(fileId, uid, out version, out msg);
            }
            catch (Exception ex)
            {
                result = false;
                msg = ex.Message;
            }
            logger.Debug("【GetLocalFileVersion】调用完成");
            return result;
        }

        /// <summary>
        /// 人工触发把本地同步文件添加到增量上传任务里
        /// </summary>
        public async void TriggerUploadChangeTask(string fileId, string uid)
        {
            // Because this method is async void, the caller gets control back once the copy step
            // is handed to the thread pool. The caller cannot wait for completion or see failures,
            // which appear only in the log. The path is declared outside the try blocks so the
            // finally block can still release the file when a later step throws.
            string localSyncFileFullname = "";
            try
            {
                string msg;
                try
                {
                    logger.Debug("-------------TriggerSyncUploadTask的线程ID为：" + Thread.CurrentThread.ManagedThreadId.ToString());
                    HWLocalSyncFileMeta meta;
                    // The local path comes from the service's stored meta and is read before the
                    // init check below. As a result, the file can be hidden here even when that
                    // later init check stops the method.
                    if (!syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out meta, out msg))
                    {
                        msg = "严重错误：获取本地同步文件元信息失败！";
                        return;
                    }
                    localSyncFileFullname = meta.localFullPath;
                    // A missing file throws into the inner catch, which logs it. The finally block
                    // then skips UnReadOnly because the file does not exist, but still calls
                    // CleanupLocalSyncTmp.
                    if (!File.Exists(localSyncFileFullname))
                    {
                        throw new Exception("严重错误：文件【" + localSyncFileFullname + "】不存在，不能触发自动添加上传任务动作！");
                    }
                    HWFileUtil.Hide(localSyncFileFullname);
                    logger.Debug("--------人工触发把文件【" + localSyncFileFullname + "】添加到增量上传任务里：开始--------");
                    if (!HasInitLocalSyncFileMeta(fileId, uid))
                    {
                        msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                        return;
                    }
                    HWSyncFileMetaParam syncFileMetaParam;
                    if (!GetInitSyncFileMetaParam(fileId, uid, out syncFileMetaParam))
                    {
                        msg = "获取初始化同步文件元信息参数失败！";
                        return;
                    }
                    HWFileUploadChangeHandler fileUploadChangeHandler = syncFileMetaParam.fileUploadChangeHandler;
                    // The upload works from a temporary copy whose name HWSyncFileUtil derives
                    // from the local path. The fingerprint and the queued task therefore refer to
                    // a snapshot rather than the live file.
                    string localSyncFileCopyFullname = HWSyncFileUtil.MakeTmpUploadFileFullName(localSyncFileFullname);

                    //按扩展名读取拷贝前的延迟毫秒数
                    int delay = 0;
                    FileInfo localFile = new FileInfo(localSyncFileFullname);
                    // FileInfo.Extension includes the dot, so "Plan.DWG" becomes ".dwg". The delay
                    // table is looked up only with that lower-cased form, so its keys must be
                    // lower case with a leading dot to match. A file with no extension, or one not
                    // in the table, gets no delay.
                    string extension = localFile.Extension.ToLower();
                    if (!string.IsNullOrEmpty(extension) && HWFileSyncConfig.DelayMillisecondsConfigs4CopyLocalSyncFile2AddUploadChangeTask.ContainsKey(extension))
                    {
                        delay = HWFileSyncConfig.DelayMillisecondsConfigs4CopyLocalSyncFile2AddUploadChangeTask[extension];
                    }
                    logger.Debug("获取到的延迟毫秒数为【" + delay + "】");
                    logger.Debug("开始准备拷贝文件......");

                    long startTime4Copy = 0L;
                    // The wait and the copy run on a thread-pool thread, so the calling thread is
                    // not blocked by Thread.Sleep. startTime4Copy is written inside the lambda and
                    // read only after the await, so the write happens before the read.
                    await Task.Run(() =>
                    {
                        if (delay > 0)
                        {
                            logger.Debug("延迟拷贝进行休眠：开始");
                            Thread.Sleep(delay);
                            logger.Debug("延迟拷贝进行休眠：结束");
                        }
                        // The start time is taken after the delay, so the logged copy time covers
                        // only File.Copy and the attribute changes. For example, a 3000 ms delay
                        // followed by a 200 ms copy logs about 200 ms.
                        startTime4Copy = Environment.TickCount;
                        try
                        {
                            // A copy left from an earlier run may be read-only, and File.Copy with
                            // overwrite throws UnauthorizedAccessException on a read-only
                            // destination. Its attributes are therefore cleared first.
                            if (File.Exists(localSyncFileCopyFullname))
                            {
                                HWFileUtil.UnReadOnly(localSyncFileCopyFullname);
                                HWFileUtil.UnHide(localSyncFileCopyFullname);
                            }
                            File.Copy(localSyncFileFullname, localSyncFileCopyFullname, true);
                            // The copy may take over the source's attributes, and the source was
                            // hidden above and may be read-only. The copy is set hidden and then
                            // made writable so later steps can replace or delete it.
                            HWFileUtil.Hide(localSyncFileCopyFullname);
                            HWFileUtil.UnReadOnly(localSyncFileCopyFullname);
                        }
                        catch (Exception copyEx)
                        {
                            // A failed copy is logged and passed on to the catch below, so no task
                            // is queued with a missing or partial copy.
                            logger.Warn("拷同步文件副本失败：", copyEx);
                            throw;
                        }
                    });
                    // The size logged is that of the original file, not of the copy.
                    logger.Info("*拷贝耗时：" + (Environment.TickCount - startTime4Copy) + "毫秒，文件大小为：" + localFile.Length + "字节");

                    // The fingerprint is calculated from the copy, using the calculator from the
                    // stored meta, so the task describes the bytes in the copy it points at even
                    // if the original changes meanwhile. addTime uses Environment.TickCount, the
                    // same clock as the timing above.
                    HWLocalSyncFileUploadFactory.AddUploadChangeTask(new HWLocalSyncFileTask4Upload()
                    {
                        fileId = fileId,
                        uid = uid,
                        fileUploadChangeHandler = fileUploadChangeHandler,
                        addTime = Environment.TickCount,
                        localSyncFileFullname = localSyncFileFullname,
                        localSyncFileCopyFullName = localSyncFileCopyFullname,
                        localSyncFileCopyFingerprint = meta.fingerprintCalculator.Calculate(localSyncFileCopyFullname)
                    }, out msg);
                    logger.Debug("--------人工触发把文件【" + localSyncFileFullname + "】添加到增量上传任务里：完成--------");
                }
                catch (Exception ex)
                {
                    logger.Error("人工触发增量上传发生错误：", ex);
                    msg = ex.Message;
                }
            }
            finally
            {
                // The finally block runs on every exit from the try, including the early returns.
                // The original file is made writable again whenever its path was found and it
                // still exists, but it is left hidden.
                if (!string.IsNullOrEmpty(localSyncFileFullname) && File.Exists(localSyncFileFullname))
                {
                    HWFileUtil.UnReadOnly(localSyncFileFullname);
                    logger.Debug("*本地同步文件【" + localSyncFileFullname + "】取消只读成功！");
                }
                // CleanupLocalSyncTmp is called on every path, even when the path is still empty
                // because the meta lookup failed.
                HWSyncFileUtil.CleanupLocalSyncTmp(fileId, localSyncFileFullname);
            }
            // A return inside the try leaves the method after the finally block. This trace
            // therefore appears only when the try runs to its end, whether or not the inner catch
            // fired.
            logger.Debug("【TriggerUploadChangeTask】调用完成");
        }

        /// <summary>
        /// 触发更新下载任务
        /// </summary>
        public bool TriggerDownChangeTask(string fileId, string uid, out string msg, bool giveUpLocalChange = false)
        {
            bool result = false;
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    // Unlike most guarded methods, this one also logs the failed init check as an
                    // error.
                    logger.Error(msg);
                    result = false;
                    return result;
                }
                HWSyncFileMetaParam syncFileMetaParam;
                if (!GetInitSyncFileMetaParam(fileId, uid, out syncFileMetaParam))
                {
                    result = false;
                    msg = "获取初始化同步文件元信息参数不成功！";
                    return result;
                }
                // The download handler comes from the first successful init and supplies the
                // download callbacks, token maker and cancellation source. The task also records
                // the local path from the service's meta and the caller's giveUpLocalChange flag,
                // which is passed through unchanged.
                HWFileDownChangeHandler fileDownChangeHandler = syncFileMetaParam.fileDownChangeHandler;
                HWLocalSyncFileMeta meta;
                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out meta, out msg))
                {
                    msg = "严重错误：获取本地同步文件元信息失败！";
                    result = false;
                    return result;
                }
                string localSyncFileFullname = meta.localFullPath;
                // The result says whether the factory accepted the task, not whether the download
                // has happened.
                result = HWLocalSyncFileDownChangeFactory.AddDownChangeTask(new HWLocalSyncFileTask4DownChange()
                {
                    fileId = fileId,
                    uid = uid,
                    fileDownChangeHandler = fileDownChangeHandler,
                    giveUpLocalChange = giveUpLocalChange,
                    localSyncFileFullname = localSyncFileFullname,
                    addTime = Environment.TickCount
                }, out msg);
            }
            catch (Exception ex)
            {
                result = false;
                msg = ex.Message;
                logger.Error("触发更新下载发生异常：", ex);
            }
            logger.Debug("【TriggerDownChangeTask】调用完成");
            return result;
        }

        /// <summary>
        /// 异步导出服务器文件
        /// </summary>
        public async void ExportServerFileAsync(string fileId, string uid, long version, string localStoreDirectory)
        {
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    string msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    logger.Error(msg);
                    return;
                }
                HWSyncFileMetaParam syncFileMetaParam;
                if (!GetInitSyncFileMetaParam(fileId, uid, out syncFileMetaParam))
                {
                    // This failure returns without logging, whereas the init check above logs an
                    // error.
                    return;
                }
                HWFileDownChangeHandler fileDownChangeHandler = syncFileMetaParam.fileDownChangeHandler;
                // The shared static progress reporter HWFileSyncProgressChangedEvent.Progress4Down
                // is read once here and passed to the service.
                Progress<HWSyncFileSumInfo> progress = HWFileSyncProgressChangedEvent.Progress4Down;
                // The export runs on the thread pool. An exception thrown by ExportServerFile
                // comes back through the await and is logged by the catch below, because an async
                // void method gives the caller no task to observe.
                await Task.Run(() =>
                {
                    syncFileIncrementalDownService.ExportServerFile(fileId, uid, version, localStoreDirectory, fileDownChangeHandler, progress);
                });
            }
            catch (Exception ex)
            {
                logger.Error("导出服务器文件发生异常：", ex);
            }
            logger.Debug("【ExportServerFileAsync】调用完成");
        }

        /// <summary>
        /// 取消下载
        /// </summary>
        public async void CancelDown(string fileId, string uid)
        {
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    string msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    logger.Error(msg);
                    return;
                }
                HWSyncFileMetaParam initSyncFileMetaParam;
                if (!GetInitSyncFileMetaParam(fileId, uid, out initSyncFileMetaParam))
                {
                    return;
                }
                // The source belongs to the bundle shared by every later call for this key. Once
                // cancelled, any token taken from it afterwards is already cancelled, which is why
                // the source is replaced below.
                initSyncFileMetaParam.fileDownChangeHandler.cancellationTokenSource.Cancel();
                logger.Debug("触发了取消下载操作！");
                // The replacement happens five seconds later on a pool thread, and the caller gets
                // control back before that. A download that takes a token inside that window still
                // gets a cancelled one.
                await Task.Run(() =>
                {
                    //等待取消生效后重新生成取消源
                    Thread.Sleep(5000);
                    initSyncFileMetaParam.fileDownChangeHandler.cancellationTokenSource = new CancellationTokenSource();
                });
            }
            catch (Exception ex)
            {
                logger.Error("取消下载发生异常：", ex);
            }
            logger.Debug("【CancelDown】调用完成");
        }

        /// <summary>
        /// 取消上传
        /// </summary>
        public async void CancelUpload(string fileId, string uid)
        {
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    string msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    logger.Error(msg);
                    return;
                }
                HWSyncFileMetaParam initSyncFileMetaParam;
                if (!GetInitSyncFileMetaParam(fileId, uid, out initSyncFileMetaParam))
                {
                    return;
                }
                // Same scheme as CancelDown, applied to the upload handler's source. It cancels
                // now, then after five seconds swaps in a fresh source so tokens taken after the
                // swap are live. The download source is not touched.
                initSyncFileMetaParam.fileUploadChangeHandler.cancellationTokenSource.Cancel();
                logger.Debug("触发了取消上传操作！");
                await Task.Run(() =>
                {
                    //等待取消生效后重新生成取消源
                    Thread.Sleep(5000);
                    initSyncFileMetaParam.fileUploadChangeHandler.cancellationTokenSource = new CancellationTokenSource();
                });
            }
            catch (Exception ex)
            {
                logger.Error("取消上传发生异常：", ex);
            }
            logger.Debug("【CancelUpload】调用完成");
        }

        /// <summary>
        /// 另存本地同步文件
        /// </summary>
        public bool SaveAsLocalFile(string fileId, string uid, string fullName2SaveAs)
        {
            bool result = false;
            try
            {
                string msg;
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    logger.Error(msg);
                    result = false;
                    return result;
                }
                HWLocalSyncFileMeta meta;
                // The source path comes from the service's stored meta, not from the bundle in the
                // map. The map is consulted only to require a prior init.
                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out meta, out msg))
                {
                    logger.Error(msg);
                    result = false;
                    return result;
                }
                string localFullPath = meta.localFullPath;
                if (!File.Exists(localFullPath))
                {
                    msg = "本地文件不存在！";
                    logger.Error(msg);
                    result = false;
                    return result;
                }
                // The private overload may change the target name and does not report the final
                // path. A true result means a copy was made, possibly under a timestamped name.
                // Its exceptions, such as the one for an empty target path, reach the catch below
                // and give false.
                SaveAsLocalFile(localFullPath, fullName2SaveAs);
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                logger.Error("另存本地文件发生错误：", ex);
            }
            logger.Debug("【SaveAsLocalFile】调用完成");
            return result;
        }

        /// <summary>
        /// 获取同步附件根目录
        /// </summary>
        public bool GetSyncAttachmentRoot(string fileId, string uid, out string root, out string msg)
        {
            bool result = false;
            root = "";
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    result = false;
                    return result;
                }
                // The root is whatever the basic service reports. After a failed guard or an
                // exception, root stays empty.
                result = syncFileBasicService.GetSyncAttachmentRoot(fileId, uid, out root, out msg);
            }
            catch (Exception ex)
            {
                result = false;
                msg = ex.Message;
                logger.Error("获取附件根目录发生异常：", ex);
            }
            logger.Debug("【GetSyncAttachmentRoot】调用完成");
            return result;
        }

        /// <summary>
        /// 设置同步附件
        /// </summary>
        public bool SetSyncAttachments(string fileId, string uid, out string msg, params string[] filename)
        {
            bool result = false;
            msg = "";
            try
            {
                if (!HasInitLocalSyncFileMeta(fileId, uid))
                {
                    msg = "严重错误：请先调用【InitLocalSyncFileMeta】进行本地同步文件初始化设置！";
                    return false;
                }
                // filename gathers any number of names, including none, and the array is passed to
                // the service as given.
                result = syncFileBasicService.SetSyncAttachments(fileId, uid, out msg, filename);
            }
            catch (Exception ex)
            {
                result = false;
                msg = ex.Message;
                logger.Error("设置同步附件发生异常：", ex);
            }
            logger.Debug("【SetSyncAttachments】调用完成");
            return result;
        }

        /// <summary>
        /// 关闭文件后的清理动作
        /// </summary>
        public void CleanupAfterClosedFile(string fileId, string uid)
        {
            try
            {
                // The watcher for this key is stopped first, whether or not the meta lookup
                // succeeds. This method skips the init check, so it also runs for keys that were
                // never initialised.
                HWLocalSyncFileWatcherFactory.StopWatcher(fileId, uid);
                HWLocalSyncFileMeta meta;
                string msg;
                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId, uid, out meta, out msg))
                {
                    logger.Warn("获取文件元信息出错了！");
                }
                else
                {
                    string localFullPath = meta.localFullPath;
                    if (File.Exists(localFullPath))
                    {
                        // Closing leaves the local file read-only and hidden. Later operations
                        // undo part of this: TriggerUploadChangeTask clears read-only on the file
                        // in its finally block, and SaveAsLocalFile clears both attributes on the
                        // copy it writes.
                        HWFileUtil.ReadOnly(localFullPath);
                        HWFileUtil.Hide(localFullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("清理动作发生异常：", ex);
            }
            logger.Debug("【CleanupAfterClosedFile】调用完成");
        }

        /// <summary>
        /// 设置元信息
        /// </summary>
        /// <returns></returns>
        private void AddInitSyncFileMetaParamMap(string fileId, string uid, HWSyncFileMetaParam syncFileMetaParam)
        {
            string formatKey = fileId + "#" + uid;

            // This is a check-then-add. When two threads register the same key at once, TryAdd
            // stores only the first value, so the later one is discarded even if both passed
            // ContainsKey.
            if (!InitSyncFileMetaParamMap.ContainsKey(formatKey))
            {
                InitSyncFileMetaParamMap.TryAdd(formatKey, syncFileMetaParam);
                logger.Debug("为【" + formatKey + "】设置初始化状态为【true】完成！");
            }
            else
            {
                logger.Warn("【" + formatKey + "】已经设置过了初始化状态为【true】，无需重复设置！");
            }
        }

        /// <summary>
        /// 获取1个指定同步文件的完整元信息参数
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="syncFileMetaParam"></param>
        /// <returns></returns>
        private bool GetInitSyncFileMetaParam(string fileId, string uid, out HWSyncFileMetaParam syncFileMetaParam)
        {
            syncFileMetaParam = null;

            // This uses the same key format and checks as HasInitLocalSyncFileMeta. The bundle
            // returned is the stored instance, so a change made to it, such as the cancel methods
            // swapping a token source, is seen by every later caller for the key.
            string formatKey = fileId + "#" + uid;

            if (!InitSyncFileMetaParamMap.ContainsKey(formatKey))
            {
                return false;
            }

            if (!InitSyncFileMetaParamMap.TryGetValue(formatKey, out syncFileMetaParam))
            {
                syncFileMetaParam = null;
                return false;
            }

            if (syncFileMetaParam == null)
            {
                return false;
            }
            return true;
        }

        #region 保存另存文件
        /// <summary>
        /// 保存另存文件
        /// </summary>
        /// <param name="localFileFullName">源头文件名</param>
        /// <param name="fullName2SaveAs">另存时候的全名</param>
        private void SaveAsLocalFile(string localFileFullName, string fullName2SaveAs)
        {
            //判断参数是否有效
            if (string.IsNullOrEmpty(fullName2SaveAs))
            {
                // This exception, and any from the file operations below, propagates to the public
                // SaveAsLocalFile, which logs it and returns false.
                throw new Exception("另存的全路径无效！");
            }

            //准备目标全文件名
            FileInfo syncedFileInfo = new FileInfo(localFileFullName);
            // The source extension is read because a renamed target takes the source's extension.
            string syncedFileExtension = syncedFileInfo.Extension; //读取本地文件的扩展名
            // The timestamp is local time to the second, and it is used only when the target is
            // renamed. A rename happens when the target exists or has the same file name as the
            // source, compared case-sensitively. For example, with source "C:\sync\plan.dwg" and
            // target "D:\out\plan.dwg", the copy goes to "D:\out\plan_" followed by the fourteen
            // timestamp digits and ".dwg".
            string timeStr = DateTime.Now.ToString("yyyyMMddHHmmss");

            //新接收到的用户指定另存本地文件的全路径
            FileInfo fileInfo2SaveAs = new FileInfo(fullName2SaveAs);
            //如果没目录则创建字目录
            if (!Directory.Exists(fileInfo2SaveAs.DirectoryName))
            {
                // If the target's directory does not exist yet, it is created together with any
                // missing parent directories, as Directory.CreateDirectory does.
                Directory.CreateDirectory(fileInfo2SaveAs.DirectoryName);
            }

            //判断是否存在此名称的文件，有则命名为1个与时间相关联的其他名称的文件
            if (fileInfo2SaveAs.Exists == true || fileInfo2SaveAs.Name.Equals(syncedFileInfo.Name))
            {
                // The target's extension, if any, is removed from its name. The extension added
                // back is the source file's, not the target's.
                fullName2SaveAs = System.IO.Path.Combine(fileInfo2SaveAs.DirectoryName, System.IO.Path.GetFileNameWithoutExtension(fileInfo2SaveAs.Name) + "_" + timeStr + syncedFileExtension);
            }

            //如果目标文件存在，则首先去掉只读和隐藏属性
            if (File.Exists(fullName2SaveAs))
            {
                // The renamed path is not checked again, so it may exist too. Its read-only and
                // hidden attributes are cleared so the overwriting File.Copy below does not fail
                // on a read-only file.
                HWFileUtil.UnReadOnly(fullName2SaveAs);
                HWFileUtil.UnHide(fullName2SaveAs);
            }
            //把本地同步文件拷贝到目标文件里
            File.Copy(localFileFullName, fullName2SaveAs, true);

            // The finished copy is made visible and writable, whatever attributes it took over
            // from the source; CleanupAfterClosedFile leaves the source read-only and hidden.
            HWFileUtil.UnHide(fullName2SaveAs);
            HWFileUtil.UnReadOnly(fullName2SaveAs);
        }
        #endregion

        /// <summary>
        /// 制作同步文件元信息参数
        /// </summary>
        /// <param name="syncFileBasicMeta"></param>
        /// <returns></returns>
        private HWSyncFileMetaParam MakeSyncFileMetaParam(HWSyncFileBasicMeta syncFileBasicMeta, IHWFileSyncBusinessHandler fileSyncBusinessHandler)
        {
            // Only the four basic fields are copied from the caller's meta; everything else in the
            // bundle is built below. A null syncFileBasicMeta throws here, and
            // InitLocalSyncFileMeta reports that as a failure.
            HWSyncFileMetaParam syncFileMetaParam = new HWSyncFileMetaParam()
            {
                filename = syncFileBasicMeta.filename,
                fingerprintCalculator = syncFileBasicMeta.fingerprintCalculator,
                parentDirComponent = syncFileBasicMeta.parentDirComponent,
                storageType = syncFileBasicMeta.storageType
            };

            //生成上传加锁管理器
            HWSyncFileGlobalUploadLockerManager uploadLockerManager = new HWSyncFileGlobalUploadLockerManager();
            // Every wrapper delegate below follows one pattern. It wraps the business handler's
            // matching method and the arguments in a callback object. It then runs that object's
            // callback in the default AppDomain with DoCallBack, which returns only after the
            // callback has finished. Where the delegate returns a value, it reads that value from
            // this domain's data under the object's CallbackReturnObjID and casts it to the
            // delegate's return type.
            uploadLockerManager.ApplyUploadLocker = new HWSyncFileGlobalUploadLockerDelegate.ApplyUploadLocker(delegate (string fileId, string uid, string hardwareCode, string clientIP)
            {
                CallbackObj4ApplycGlobalUploadLocker callbackObj4ApplyGlobalLockerInvoker = new CallbackObj4ApplycGlobalUploadLocker(fileId, uid, hardwareCode, clientIP,
                    new HWSyncFileGlobalUploadLockerDelegate.ApplyUploadLocker(fileSyncBusinessHandler.ApplycGlobalUploadLocker));
                //执行委托
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplyGlobalLockerInvoker.callback);
                // The cast relies on the callback having stored a result of exactly this type
                // under the ID. A value of another type throws InvalidCastException inside the
                // service that invoked the delegate.
                HWSyncFileUploadLockerApplyResult result = (HWSyncFileUploadLockerApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplyGlobalLockerInvoker.CallbackReturnObjID);
                return result;
            });
            uploadLockerManager.RefreshUploadLocker = new HWSyncFileGlobalUploadLockerDelegate.RefreshUploadLocker(delegate (string fileId, string uid, string hardwareCode)
            {
                CallbackObj4RefreshcGlobalUploadLocker callbackObj4RefreshGlobalLocker = new CallbackObj4RefreshcGlobalUploadLocker(fileId, uid, hardwareCode,
                    new HWSyncFileGlobalUploadLockerDelegate.RefreshUploadLocker(fileSyncBusinessHandler.RefreshcGlobalUploadLocker));
                //执行委托
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4RefreshGlobalLocker.callback);
                HWSyncFileUploadLockerApplyResult result = (HWSyncFileUploadLockerApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4RefreshGlobalLocker.CallbackReturnObjID);
                return result;
            });
            uploadLockerManager.ReleaseUploadLocker = new HWSyncFileGlobalUploadLockerDelegate.ReleaseUploadLocker(delegate (string fileId, string uid, string hardwareCode)
            {
                CallbackObj4ReleasecGlobalUploadLocker callbackObj4ReleaseGlobalLocker = new CallbackObj4ReleasecGlobalUploadLocker(fileId, uid, hardwareCode,
                    new HWSyncFileGlobalUploadLockerDelegate.ReleaseUploadLocker(fileSyncBusinessHandler.ReleasecGlobalUploadLocker));
                //执行委托
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ReleaseGlobalLocker.callback);
                // This wrapper unboxes a bool, so a missing entry under the ID, which GetData
                // returns as null, throws NullReferenceException here.
                bool result = (bool)AppDomain.CurrentDomain.GetData(callbackObj4ReleaseGlobalLocker.CallbackReturnObjID);
                return result;
            });

            //生成上传TOKEN制造器
            HWSyncFileUploadTokenMaker uploadTokenMaker = new HWSyncFileUploadTokenMaker();
            // The upload and download token makers each get their own GetCDNStatus and
            // ApplySFVLRGetToken wrappers, and both pairs call the same business handler methods.
            uploadTokenMaker.GetCDNStatus = new HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate(delegate (string hardwareCode)
            {
                CallbackObj4GetCDNStatus callbackObj4GetCDNStatus = new CallbackObj4GetCDNStatus(hardwareCode,
                    new HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate(fileSyncBusinessHandler.GetCDNStatus));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4GetCDNStatus.callback);
                HWSyncFileCDNStatus result = (HWSyncFileCDNStatus)AppDomain.CurrentDomain.GetData(callbackObj4GetCDNStatus.CallbackReturnObjID);
                return result;
            });
            uploadTokenMaker.ApplySFVLRGetToken = new HWSyncFileTokenDelegate.ApplySFVLRGetToken(delegate (string fileId, string pubKey)
            {
                CallbackObj4ApplySFVLRGetToken callbackObj4ApplySFVLRGetToken = new CallbackObj4ApplySFVLRGetToken(fileId, pubKey,
                    new HWSyncFileTokenDelegate.ApplySFVLRGetToken(fileSyncBusinessHandler.ApplySFVLRGetToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplySFVLRGetToken.callback);
                HWFileSyncTokenApplyResult result = (HWFileSyncTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplySFVLRGetToken.CallbackReturnObjID);
                return result;
            });
            uploadTokenMaker.ApplySFVLRUpdateToken = new HWSyncFileTokenDelegate.ApplySFVLRUpdateToken(delegate (string fileId, string pubKey)
            {
                CallbackObj4ApplySFVLRUpdateToken callbackObj4ApplySFVLRUpdateToken = new CallbackObj4ApplySFVLRUpdateToken(fileId, pubKey,
                    new HWSyncFileTokenDelegate.ApplySFVLRUpdateToken(fileSyncBusinessHandler.ApplySFVLRUpdateToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplySFVLRUpdateToken.callback);
                HWFileSyncTokenApplyResult result = (HWFileSyncTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplySFVLRUpdateToken.CallbackReturnObjID);
                return result;
            });
            // This wrapper forwards the version number along with the file id and public key.
            uploadTokenMaker.ApplySFVUploadToken = new HWSyncFileTokenDelegate.ApplySFVUploadToken(delegate (string fileId, long version, string pubKey)
            {
                CallbackObj4ApplySFVUploadToken callbackObj4ApplySFVUploadToken = new CallbackObj4ApplySFVUploadToken(fileId, version, pubKey,
                    new HWSyncFileTokenDelegate.ApplySFVUploadToken(fileSyncBusinessHandler.ApplySFVUploadToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplySFVUploadToken.callback);
                HWFileSyncTokenApplyResult result = (HWFileSyncTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplySFVUploadToken.CallbackReturnObjID);
                return result;
            });
            // The chunk list is handed to the callback object unchanged, together with the file id
            // and public key.
            uploadTokenMaker.ApplyChunkUploadToken = new HWSyncFileTokenDelegate.ApplyFileChunkUploadToken(delegate (string fileId, List<KeyValuePair<long, long>> chunkVersions, string pubKey)
            {
                CallbackObj4ApplyFileChunkUploadToken callbackObj4ApplyFileChunkUploadToken = new CallbackObj4ApplyFileChunkUploadToken(fileId, chunkVersions, pubKey,
                    new HWSyncFileTokenDelegate.ApplyFileChunkUploadToken(fileSyncBusinessHandler.ApplyFileChunkUploadToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplyFileChunkUploadToken.callback);
                HWFileSyncTokenApplyResult result = (HWFileSyncTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplyFileChunkUploadToken.CallbackReturnObjID);
                return result;
            });
            uploadTokenMaker.ApplyAttachmentUploadToken = new HWSyncFileTokenDelegate.ApplyAttachmentUploadToken(delegate (string fileId, string filename, string pubKey)
            {
                CallbackObj4ApplyAttachmentUploadToken callbackObj4ApplyAttachmentUploadToken = new CallbackObj4ApplyAttachmentUploadToken(fileId, filename, pubKey,
                    new HWSyncFileTokenDelegate.ApplyAttachmentUploadToken(fileSyncBusinessHandler.ApplyAttachmentUploadToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplyAttachmentUploadToken.callback);
                HWAttachUploadTokenApplyResult result = (HWAttachUploadTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplyAttachmentUploadToken.CallbackReturnObjID);
                return result;
            });

            // The two upload callbacks return nothing, so they only run the handler in the default
            // domain and read no data back.
            HWUploadCallback uploadCallback = new HWUploadCallback();
            uploadCallback.DoAfterFailed = new HWFileSyncCallback.DoAfterFailedUpload(delegate (string fileId, string uid, HWFailureLevel failureLevel, string message, HWFileSyncFault fileSyncFault)
            {
                // The failed-upload wrapper reaches DoAfterFailedUpload through a cast to
                // IFileSyncCallback, so the business handler must implement that interface too.
                // Otherwise the cast throws InvalidCastException when a failure is reported, not
                // during init.
                CallbackObj4UploadFailed callbackObj4UploadFailed = new CallbackObj4UploadFailed(fileId, uid, failureLevel, message, fileSyncFault,
                new HWFileSyncCallback.DoAfterFailedUpload(((IFileSyncCallback)fileSyncBusinessHandler).DoAfterFailedUpload));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4UploadFailed.callback);
            });
            uploadCallback.DoAfterSuccess = new HWFileSyncCallback.DoAfterSuccessUpload(delegate (string fileId, string uid)
            {
                CallbackObj4UploadSuccess callbackObj4UploadSuccess = new CallbackObj4UploadSuccess(fileId, uid,
                    new HWFileSyncCallback.DoAfterSuccessUpload(fileSyncBusinessHandler.DoAfterSuccessUpload));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4UploadSuccess.callback);
            });

            // Each call creates a fresh CancellationTokenSource for uploads. CancelUpload later
            // cancels and replaces exactly this field on the stored bundle.
            HWFileUploadChangeHandler fileUploadChangeHandler = new HWFileUploadChangeHandler
            {
                uploadCallback = uploadCallback,
                cancellationTokenSource = new CancellationTokenSource(),

                //注入全局上传加锁管理器
                globalUploadLockerManager = uploadLockerManager,

                //注入上传TOKEN制造器，
                uploadTokenMaker = uploadTokenMaker,
            };

            // The upload handler is attached before the download side is built. The finished
            // bundle is registered in the map only after InitLocalSyncFileMeta's service call
            // succeeds.
            syncFileMetaParam.fileUploadChangeHandler = fileUploadChangeHandler;

            //生成下载TOKEN制造器
            HWSyncFileDownTokenMaker downTokenMaker = new HWSyncFileDownTokenMaker();
            // CheckLocalFileIsLatestVersion and GetServerFileLatestVersion read this maker's
            // ApplySFVLRGetToken, and the first of them also reads its GetCDNStatus, rather than
            // the upload maker's copies.
            downTokenMaker.ApplySFVLRGetToken = new HWSyncFileTokenDelegate.ApplySFVLRGetToken(delegate (string fileId, string pubKey)
            {
                CallbackObj4ApplySFVLRGetToken callbackObj4ApplySFVLRGetToken = new CallbackObj4ApplySFVLRGetToken(fileId, pubKey,
                    new HWSyncFileTokenDelegate.ApplySFVLRGetToken(fileSyncBusinessHandler.ApplySFVLRGetToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplySFVLRGetToken.callback);
                HWFileSyncTokenApplyResult result = (HWFileSyncTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplySFVLRGetToken.CallbackReturnObjID);
                return result;
            });
            // The download token request carries the version, in the same way as the upload one
            // built above.
            downTokenMaker.ApplySFVDownToken = new HWSyncFileTokenDelegate.ApplySFVDownToken(delegate (string fileId, long version, string pubKey)
            {
                CallbackObj4ApplySFVDownToken callbackObj4ApplySFVDownToken = new CallbackObj4ApplySFVDownToken(fileId, version, pubKey,
                    new HWSyncFileTokenDelegate.ApplySFVDownToken(fileSyncBusinessHandler.ApplySFVDownToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplySFVDownToken.callback);
                HWFileSyncTokenApplyResult result = (HWFileSyncTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplySFVDownToken.CallbackReturnObjID);
                return result;
            });
            downTokenMaker.ApplyChunkDownToken = new HWSyncFileTokenDelegate.ApplyFileChunkDownToken(delegate (string fileId, List<KeyValuePair<long, long>> chunks, string pubKey)
            {
                CallbackObj4ApplyFileChunkDownToken callbackObj4ApplyFileChunkDownToken = new CallbackObj4ApplyFileChunkDownToken(fileId, chunks, pubKey,
                    new HWSyncFileTokenDelegate.ApplyFileChunkDownToken(fileSyncBusinessHandler.ApplyFileChunkDownToken));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4ApplyFileChunkDownToken.callback);
                HWFileSyncTokenApplyResult result = (HWFileSyncTokenApplyResult)AppDomain.CurrentDomain.GetData(callbackObj4ApplyFileChunkDownToken.CallbackReturnObjID);
                return result;
            });
            downTokenMaker.GetCDNStatus = new HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate(delegate (string hardwareCode)
            {
                CallbackObj4GetCDNStatus callbackObj4GetCDNStatus = new CallbackObj4GetCDNStatus(hardwareCode,
                    new HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate(fileSyncBusinessHandler.GetCDNStatus));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4GetCDNStatus.callback);
                HWSyncFileCDNStatus result = (HWSyncFileCDNStatus)AppDomain.CurrentDomain.GetData(callbackObj4GetCDNStatus.CallbackReturnObjID);
                return result;
            });

            // The download callbacks carry the version as well as the ids. Like the upload
            // callbacks, they return nothing.
            HWDownCallback downCallback = new HWDownCallback();
            downCallback.DoAfterFailed = new HWFileSyncCallback.DoAfterFailedDown(delegate (string fileId, string uid, long version, HWFailureLevel failureLevel, string message)
            {
                CallbackObj4DownFailed callbackObj4DownFailed = new CallbackObj4DownFailed(fileId, uid, version, failureLevel, message,
                    new HWFileSyncCallback.DoAfterFailedDown(fileSyncBusinessHandler.DoAfterFailedDown));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4DownFailed.callback);
            });
            downCallback.DoAfterSuccess = new HWFileSyncCallback.DoAfterSuccessDown(delegate (string fileId, string uid, long version)
            {
                CallbackObj4DownSuccess callbackObj4DownSuccess = new CallbackObj4DownSuccess(fileId, uid, version,
                    new HWFileSyncCallback.DoAfterSuccessDown(fileSyncBusinessHandler.DoAfterSuccessDown));
                AppDomainHelper.DefaultAppDomain.DoCallBack(callbackObj4DownSuccess.callback);
            });

            // The download handler gets its own CancellationTokenSource, separate from the upload
            // one, so CancelDown and CancelUpload each affect only their own handler.
            HWFileDownChangeHandler fileDownChangeHandler = new HWFileDownChangeHandler
            {
                downCallback = downCallback,
                syncFileDownTokenMaker = downTokenMaker,
                cancellationTokenSource = new CancellationTokenSource(),
            };

            syncFileMetaParam.fileDownChangeHandler = fileDownChangeHandler;

            // The returned bundle holds both handlers. Nothing here registers it;
            // InitLocalSyncFileMeta does that after the service accepts it.
            return syncFileMetaParam;
        }

        /// <summary>
        /// 永久保持此类型的实例，在客户端生命周期内不会自动释放，
        /// 引用不会减为0，该方法不会出现自动赋于新值
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            //返回null意味着永远不租用，永远不租用意味着不会被自动垃圾回收
            return null;
        }
    }
}
