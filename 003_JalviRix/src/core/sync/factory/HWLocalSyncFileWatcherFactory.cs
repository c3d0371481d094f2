/*
 * Keeps one FileSystemWatcher per synced file, keyed by fileId#uid, and turns change events on
 * that file into upload-change tasks. CreateWatcher resolves the file's local path, then
 * re-enables an existing watcher or builds a new one on the file's directory filtered to its name,
 * and clears any stopped mark for the key. StopWatcher records a stopped mark and disables the
 * watcher without disposing it. OnChanged maps the changed path back to fileId and uid, drops
 * events that arrive within a configured interval of the last accepted one, copies the file to a
 * temporary upload copy with a delay and retries, and queues the task with
 * HWLocalSyncFileUploadFactory. Its finally block re-enables the watcher and clears the file's
 * read-only flag only when the key has no stopped mark, then cleans up the temporary copy.
 */
using JalviRix.core.sync.bean;
using JalviRix.core.sync.factory.task;
using JalviRix.core.sync.handler;
using log4net;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;

namespace JalviRix.core.sync.factory
{
    /// <summary>
    /// 给本地需要同步的文件  的监视器工厂类。
    /// </summary>
    internal class HWLocalSyncFileWatcherFactory
    {
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Serialises watcher creation, so two callers cannot both build a watcher for the same
        /// key.
        /// </summary>
        private static object locker4Watcher = new object();
        private static JalviRix.core.sync.service.IHWSyncFileBasicService syncFileBasicService = new JalviRix.core.sync.service.HWSyncFileBasicService();

        //用来存放文件对应的监视器集合，key为文件完整路径，value为FileSystemWatcher，但是value一旦设置成null，代表暂停监视；否则value有对应的监控器示例
        private static ConcurrentDictionary<string, FileSystemWatcher> localSyncFileWatcherMap = new ConcurrentDictionary<string, FileSystemWatcher>();

        //被StopWatcher停止的监视器的key：OnChanged结束时不再恢复它们的监视，也不再取消文件的只读，直到CreateWatcher重新监视
        private static ConcurrentDictionary<string, bool> stoppedWatcherKeyMap = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Makes the read-compare-update of the last-accepted time atomic. Two events for the same
        /// key arriving together cannot both pass the interval check.
        /// </summary>
        private static object locker4CheckFileLatestAutoPreAddUploadTaskTime = new object();
        //毫秒值
        private static ConcurrentDictionary<string, int> fileLatestAutoPreAddUploadTaskTimeMap = new ConcurrentDictionary<string, int>();//上次自动添加上传任务的的毫秒值

        /// <summary>
        /// Overwritten by every CreateWatcher call, including calls that fail or return early.
        /// OnChanged puts whatever value is current into each task it builds.
        /// </summary>
        private static JalviRix.core.sync.handler.HWFileUploadChangeHandler _fileUploadChangeHandler;

        /// <summary>
        /// 创建文件监视器
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        /// <param name="uploadChangeHandler"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        protected internal static bool CreateWatcher(string fileId, string uid, HWFileUploadChangeHandler uploadChangeHandler, out string msg)
        {
            bool isSucc = false;
            // Same fileId#uid key format as the download factory and as the key OnChanged rebuilds
            // from the file's owner info.
            string tKey = fileId + "#" + uid;
            HWLocalSyncFileMeta tLocalSyncFileMeta = null;
            string tLocalFullpath = null;

            // Assigned before the metadata lookup, so it changes even when creation fails.
            _fileUploadChangeHandler = uploadChangeHandler;//设置文件上传更新句柄

            try
            {
                //获取本地同步文件的路径和格式、类型等元信息
                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId,uid, out tLocalSyncFileMeta,out msg))
                {
                    isSucc = false;                    
                    logger.Error("创建监视器发生错误："+msg);
                    return isSucc;
                }
                // The watcher map is keyed by fileId#uid, not by this path. The path only serves
                // logging and configuring a new watcher.
                tLocalFullpath = tLocalSyncFileMeta.localFullPath;

                //如果监视器已经存在，则直接忽略
                if (localSyncFileWatcherMap.ContainsKey(tKey))
                {
                    FileSystemWatcher tWatcher = localSyncFileWatcherMap[tKey];
                    msg = "*用户【" + uid + "】，文件【" + tLocalFullpath + "】已经存在监视器，监视状态："+tWatcher.EnableRaisingEvents;
                    logger.Warn(msg);
                    // Clearing the stopped mark makes OnChanged's finally block again re-enable
                    // the watcher and clear the read-only flag for this key.
                    stoppedWatcherKeyMap.TryRemove(tKey, out _);
                    if (tWatcher.EnableRaisingEvents == false)
                    {
                        tWatcher.EnableRaisingEvents = true;
                        localSyncFileWatcherMap.TryUpdate(tKey,  tWatcher, tWatcher);//更新的目的是为了安全
                        logger.Warn(" * 用户【" + uid + "】，文件【" + tLocalFullpath + "】监视器没有在监听，重新设置成监听状态！");
                    }

                    isSucc = true;
                    return isSucc;
                }

                //DCL
                lock (locker4Watcher)
                {
                    //如果监视器已经存在，则直接忽略
                    if (localSyncFileWatcherMap.ContainsKey(tKey))
                    {
                        // Second check under the lock: another thread may have added the watcher
                        // after the unlocked check above.
                        FileSystemWatcher tWatcher = localSyncFileWatcherMap[tKey];
                        msg = "#用户【" + uid + "】，文件【" + tLocalFullpath + "】已经存在监视器，不用再次添加监视器。";
                        logger.Warn(msg);
                        stoppedWatcherKeyMap.TryRemove(tKey, out _);
                        if (tWatcher.EnableRaisingEvents == false)
                        {
                            tWatcher.EnableRaisingEvents = true;
                            localSyncFileWatcherMap.TryUpdate(tKey,  tWatcher, tWatcher);//更新的目的是为了安全
                            logger.Warn(" * 用户【" + uid + "】，文件【" + tLocalFullpath + "】监视器没有在监听，重新设置成监听状态！");
                        }

                        isSucc = true;
                        return isSucc;
                    }

                    FileInfo tLocalFile = new FileInfo(tLocalFullpath);
                    var tFileWatcher = new System.IO.FileSystemWatcher();
                    // The buffer holds pending change notifications. If it overflows, events are
                    // lost and the Error event fires.
                    tFileWatcher.InternalBufferSize = 8192;//封顶值64K，要是buffer溢出，就会触发错误回调。
                    tFileWatcher.IncludeSubdirectories = false;//不监听子目录                    
                    // FileSystemWatcher watches directories, so the parent directory is watched
                    // and Filter narrows events to this one file name.
                    tFileWatcher.Path = tLocalFile.DirectoryName;//设置要监视的目录，必须是目录

                    logger.Debug("为用户【" + uid + "】，文件【" + tLocalFullpath + "】设置的监视目录为【" + tLocalFile.DirectoryName + "】");

                    // Only last-write, creation-time and size changes raise Changed. Renames and
                    // attribute-only changes do not.
                    tFileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.Size;
                    tFileWatcher.Filter = tLocalFile.Name;//监视目录里哪个文件

                    logger.Debug("为用户【" + uid + "】，文件【" + tLocalFullpath + "】设置的监视过滤器值为【" + tLocalFile.Name + "】");

                    tFileWatcher.Created += new System.IO.FileSystemEventHandler(OnCreated);
                    tFileWatcher.Changed += new System.IO.FileSystemEventHandler(OnChanged);
                    tFileWatcher.Error += new System.IO.ErrorEventHandler(OnError);
                    // Raising starts before the watcher is added to the map. An event in that gap
                    // finds no map entry in OnChanged and is logged and dropped.
                    tFileWatcher.EnableRaisingEvents = true;//监视器开始监视。

                    if (!localSyncFileWatcherMap.TryAdd(tKey, tFileWatcher))
                    {
                        isSucc = false;
                        msg = "添加监视器到监视器map里失败了！";
                        logger.Error(msg);
                        return isSucc;
                    }

                    isSucc = true;
                }
            }
            catch (Exception ex)
            {
                // msg carries the exception message back to the caller.
                isSucc = false;
                logger.Error("创建监视器发生异常：", ex);
                msg = ex.Message;
                return isSucc;
            }

            return isSucc;
        }

        /// <summary>
        /// 停止文件监视器
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        protected internal static void StopWatcher(string fileId, string uid)
        {
            // The key is built from fileId and uid only, with no metadata lookup, so this works
            // even when the file's path is unknown.
            string tWatcherKey = fileId + "#" + uid;

            try
            {
                //判断监视器是否存在
                if (localSyncFileWatcherMap.ContainsKey(tWatcherKey))
                {
                    //判断监视器的监视状态
                    var tWatcher = localSyncFileWatcherMap[tWatcherKey];
                    // 先记下停止，再停止监视，这样正在执行的OnChanged看到监视器停了时一定也能看到这个记录
                    stoppedWatcherKeyMap[tWatcherKey] = true;
                    // A watcher that is already disabled keeps its stopped mark, so a later
                    // OnChanged still will not re-enable it.
                    if (tWatcher.EnableRaisingEvents)//处于监视状态时
                    {
                        tWatcher.EnableRaisingEvents = false;//不监视；不能直接销毁监视器，否则之前的引用就都不存在了，会导致程序出异常。
                        localSyncFileWatcherMap.TryUpdate(tWatcherKey, tWatcher, tWatcher);//更新的目的是为了安全

                        logger.Warn("******用户【" + uid + "】，文件【" + fileId + "】的监视器被停止，不再监听。");
                    }
                    else
                    {
                        logger.Debug("【" + tWatcherKey + "】的监视器不在监听中，跳过停止监视。");
                    }
                }
                else
                {
                    logger.Debug("【" + tWatcherKey + "】的监视器不存在，跳过停止监视。");
                }
            }
            catch (Exception ex)
            {
                logger.Error("停止文件的变化监视器失败：", ex);
            }
        }

        /// <summary>
        /// 监控创建文件事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnCreated(object sender, FileSystemEventArgs e)
        {
            // Created events are only logged and never queue an upload.
            logger.Debug("-------------监视器OnCreated的线程ID为：" + Thread.CurrentThread.ManagedThreadId);
            logger.Debug("##################发生文件创建事件，创建的文件为：" + e.FullPath);
        }

        /// <summary>
        /// 监控文件变化（Changed事件）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected internal static void OnChanged(object sender, FileSystemEventArgs e)
        {
            logger.Debug("-------------监视器OnChanged的线程ID为：" + Thread.CurrentThread.ManagedThreadId);
            logger.Debug("************监视器OnChanged触发的事件类型为：" + e.ChangeType);

            // Used only to give the error logs an exception object. Nothing is thrown from this
            // variable.
            Exception ex;

            //获取文件的完整路径
            string tFileFullpath = e.FullPath;
            logger.Debug("--------侦测到文件【" + tFileFullpath + "】被修改了，自动触发增量上传任务：开始--------");

            //1获取本地文件
            HWSyncFileOwnerSimpleInfo tSyncFileOwnerInfo;
            string msg;
            // Resolves the owner from the full path reported by the event, because the sender
            // watcher carries no fileId or uid.
            if (!syncFileBasicService.GetLocalSyncFileOwner(tFileFullpath,out tSyncFileOwnerInfo,out msg))
            {
                ex = new Exception("获取本地同步文件【" + tFileFullpath + "】的所有人ID失败："+msg);
                logger.Error("OnChanged异常：",ex);
                return;
            }

            string fileId = tSyncFileOwnerInfo.fileId;
            string uid = tSyncFileOwnerInfo.uid;                        
            string tWatcherKey = fileId + "#" + uid;//监视器的key
            FileSystemWatcher tWatcher;
            // Each early return here happens before any file is touched, so the watcher and the
            // read-only flag stay as they were.
            if (!localSyncFileWatcherMap.TryGetValue(tWatcherKey, out tWatcher))
            {
                ex = new Exception("获取【" + tWatcherKey + "】的监视器失败！");
                logger.Error("OnChanged异常：",ex);
                return;
            }
            if (tWatcher == null)
            {
                ex = new Exception("程序错误：【" + tWatcherKey + "】的监视器为空！");
                logger.Error("OnChanged异常：",ex);
                return;
            }

            //2、对自动添加上传任务做5秒钟的控制，防止用户连续保存本地同步文件时，会产生大量的上传任务。
            lock (locker4CheckFileLatestAutoPreAddUploadTaskTime)
            {
                try
                {
                    // The first event for a key always passes. Later events pass only once the
                    // configured interval has elapsed since the last accepted one.
                    bool canAdd = false;
                    if (fileLatestAutoPreAddUploadTaskTimeMap.ContainsKey(tWatcherKey))
                    {
                        int tLastTime = 0;
                        if (fileLatestAutoPreAddUploadTaskTimeMap.TryGetValue(tWatcherKey, out tLastTime))
                        {
                            // Example: last accepted at tick 10,000 and now at 12,500 gives a
                            // difference of 2,500. With a 5-second setting the minimum is 5,000,
                            // so the event is dropped.
                            int tDiff = Environment.TickCount - tLastTime;
                            int tSetMinIntervalMS = JalviRix.core.sync.constant.HWFileSyncConfig.MinAutoAddSyncUploadTaskInterval4Seconds * 1000;
                            if (tDiff < tSetMinIntervalMS)
                            {
                                logger.Warn("***距离上次自动添加上传同步任务的时间间隔为【" + tDiff + "】毫秒，短于最短自动添加上传任务间隔【" + tSetMinIntervalMS + "】毫秒，抛弃掉当次上传任务。");
                                canAdd = false;
                                // The return leaves both the lock and OnChanged. It runs before
                                // the later try, so no copy, restore or cleanup happens for a
                                // dropped event.
                                return;
                            }

                            logger.Info("---距离上次自动添加上传同步任务已经过去【" + tDiff + "】毫秒，超过了最短毫秒数【" + tSetMinIntervalMS + "】设置，需要把当前上传任务添加到上传任务队列里。");
                            canAdd = true;//可以添加同步任务

                            logger.Info("*更新预添加上传任务时间");
                        }
                    }
                    else//第一次添加同步任务时
                    {
                        canAdd = true;
                        logger.Info("-第一次预添加上传任务时间");
                    }

                    //如果可以添加此同步上传任务，就更新上次自动添加同步上传任务的时间                    
                    if (canAdd)
                    {
                        //更新此次同步上传任务的时间。
                        try
                        {
                            // The time is recorded when the event is accepted, before the copy. A
                            // copy that fails later still starts a new interval.
                            int tNowTime = Environment.TickCount;
                            fileLatestAutoPreAddUploadTaskTimeMap.AddOrUpdate(tWatcherKey, tNowTime, (k, v) => { return tNowTime; });
                        }
                        catch (Exception ex4UpdateTime)
                        {
                            logger.Warn("更新自动添加上传任务的时间发生错误：", ex4UpdateTime);
                        }                        
                    }
                }
                catch (Exception ex4CheckAddUploadTaskTime)
                {
                    // A failure in the throttle check is only logged, and the event goes on to be
                    // copied and queued.
                    logger.Warn("控制不能高频率自动添加同步上传任务发生错误：", ex4CheckAddUploadTaskTime);
                }                
            }

            // Initialised so the finally block can tell whether a local path was ever resolved.
            string tSyncFileCopy = "";
            string tLocalFile = "";
            try
            {
                //获取准备本地同步的文件的存储路径
                HWLocalSyncFileMeta tLocalSyncFileMeta;
                // Metadata is fetched again here, and its fingerprint calculator is used later on
                // the copy.
                if (!syncFileBasicService.GetLocalSyncFileMeta(fileId,uid,out tLocalSyncFileMeta,out msg))
                {
                    msg = "严重错误：获取本地同步文件元信息失败！";
                    throw new Exception(msg);
                }
                tLocalFile = tLocalSyncFileMeta.localFullPath;

                //判断本地同步文件是否存在                                
                if (!File.Exists(tLocalFile))//准备上传的本地文件文件不存在
                {
                    // Thrown into the catch below, so the finally block still runs with tLocalFile
                    // already set.
                    throw new Exception("严重错误：文件【" + tLocalFile + "】不存在，不能触发自动添加上传任务动作！");
                }

                //把本地同步文件隐藏，防止被误操作
                JalviRix.common.HWFileUtil.Hide(tLocalFile);
                
                //生成准备添加到上传任务队列中的本地同步文件副本文件的文件名                
                tSyncFileCopy = JalviRix.core.sync.util.HWSyncFileUtil.MakeTmpUploadFileFullName(tLocalFile);


                //拷贝操作，是有延迟拷贝的情况
                int tDelayMilliemSeconds = 100;//默认100毫秒
                //根据同步文件的后缀名，区分是采用delay拷贝还是无延迟拷贝。
                FileInfo tLocalFileInfo = new FileInfo(tLocalFile);
                // FileInfo.Extension includes the leading dot, and the lookup uses the dotted,
                // lower-cased form. An unknown or empty extension keeps the 100 ms default.
                string tExtension = tLocalFileInfo.Extension.ToLower();
                if (!String.IsNullOrEmpty(tExtension) && JalviRix.core.sync.constant.HWFileSyncConfig.DelayMillisecondsConfigs4CopyLocalSyncFile2AddUploadChangeTask.ContainsKey(tExtension))
                {
                    tDelayMilliemSeconds = JalviRix.core.sync.constant.HWFileSyncConfig.DelayMillisecondsConfigs4CopyLocalSyncFile2AddUploadChangeTask[tExtension];
                }
                logger.Debug("获取到的延迟毫秒数为【" + tDelayMilliemSeconds + "】");

                #region 实际的文件拷贝动作
                logger.Debug("开始准备拷贝文件......");
                long tStartCopyTime = 0;
                // A delay of zero or less skips this first sleep.
                if (tDelayMilliemSeconds > 0)
                {
                    logger.Debug("延迟拷贝进行休眠：开始");
                    Thread.Sleep(tDelayMilliemSeconds);
                    logger.Debug("延迟拷贝进行休眠：结束");
                }

                bool copied = false;
                // A retry count of zero or less makes no copy attempt at all, so copied stays
                // false.
                int tCopyRetryCount = JalviRix.core.sync.constant.HWFileSyncConfig.MaxRetryTimes4CopyLocalSyncFile2AddUploadChangeTask;
                while (!copied && tCopyRetryCount > 0)
                {
                    try
                    {
                        // Decremented before each attempt. With a setting of 3, three failures
                        // leave 0, which is the number the error log below reports.
                        tCopyRetryCount--;

                        tStartCopyTime = Environment.TickCount;
                        // A copy left over from an earlier run may be read-only or hidden, and
                        // those flags are cleared first so the overwriting copy can succeed.
                        if (File.Exists(tSyncFileCopy))//判断本地同步文件副本文件是否存在，是否已经设置了只读属性
                        {
                            JalviRix.common.HWFileUtil.UnReadOnly(tSyncFileCopy);
                            JalviRix.common.HWFileUtil.UnHide(tSyncFileCopy);
                        }
                        File.Copy(tLocalFile, tSyncFileCopy, true);//默认覆盖已经存在的同名文件；拷贝动作触发时间大概10毫秒钟，所以仍存在和下面操作的文件发生竞争的情况，
                                                                       //就需要对没有副本文件导致的异常进行自动重试操作。
                        logger.Info("--拷贝成功，拷贝耗时：" + (Environment.TickCount - tStartCopyTime) + "毫秒，文件大小为：" + tLocalFileInfo.Length + "字节");
                        //设置同步文件副本文件的属性为隐藏并取消只读。
                        JalviRix.common.HWFileUtil.Hide(tSyncFileCopy);
                        // The copy keeps the source's attributes, so read-only is cleared on the
                        // copy after copying.
                        JalviRix.common.HWFileUtil.UnReadOnly(tSyncFileCopy);

                        copied = true;//拷贝成功了
                    }
                    catch (Exception ex4Copy)
                    {
                        logger.Warn("---拷同步文件副本失败：", ex4Copy);
                        // Retries wait the same delay as the first sleep. With a delay of 0 they
                        // retry immediately.
                        Thread.Sleep(tDelayMilliemSeconds);//等待，再次尝试；
                    }
                }
                if (!copied)
                {
                    logger.Error("====重试【"+tCopyRetryCount+"】次，重试间隔【"+tDelayMilliemSeconds+"】毫秒，拷贝副本文件【"+tLocalFile+"】还是失败了，结束文件改变添加上传更新任务动作！");
                    // This return still runs the finally block, which restores watching and
                    // removes the temporary copy.
                    return;
                }
                #endregion
                
                //添加上传任务到本地的上传更新队列里。
                HWLocalSyncFileTask4Upload tTask = new HWLocalSyncFileTask4Upload()
                {
                    fileId = fileId,
                    uid = uid,
                    fileUploadChangeHandler = _fileUploadChangeHandler,

                    addTime = Environment.TickCount,

                    localSyncFileFullname = tLocalFile,
                    localSyncFileCopyFullName = tSyncFileCopy,
                    localSyncFileCopyFingerprint = tLocalSyncFileMeta.fingerprintCalculator.Calculate(tSyncFileCopy)                    
                };
               
                //把自动上传任务添加到队列里
                if (!HWLocalSyncFileUploadFactory.AddUploadChangeTask(tTask, out msg))
                {
                    // A rejected task is only logged. The finally block still runs, including the
                    // cleanup of the local sync temporary files.
                    ex = new Exception(msg);
                    logger.Error("文件改变自动添加上传更新任务到队列失败：", ex);
                }
                else
                {
                    logger.Debug("文件改变自动添加增量上传任务队列成功！");
                }

                logger.Debug("--------侦测到文件【" + tFileFullpath + "】被修改了，自动触发增量上传任务：结束--------");
            }
            catch (Exception ex4AutoUpload)
            {
                logger.Error("文件改变自动触发增量上传发生错误：", ex4AutoUpload);
            }
            finally
            {
                //重新让文件监视起来
                if (tWatcher != null)
                {
                    try
                    {
                        // A disabled watcher whose key has a stopped mark is left off. Any other
                        // disabled watcher is switched back on here.
                        if (tWatcher.EnableRaisingEvents == false && !stoppedWatcherKeyMap.ContainsKey(tWatcherKey))
                        {
                            tWatcher.EnableRaisingEvents = true;
                            logger.Debug("检测到文件监视器没有进行监视，重新设置成监视！");
                        }
                        else
                        {
                            logger.Debug("检测到文件监视器正常监视中");
                        }
                    }
                    catch (Exception exRestoreWatcherException)
                    {
                        logger.Error("恢复文件监控发生异常：", exRestoreWatcherException);
                    }
                }

                //把本地的文件取消只读（文件在拷贝的时候，被设置成只读，所以需要及时还原只读属性，这样可以保证同步文件的自动更新）；监视器已被停止（文件已关闭）时保持只读
                if (!String.IsNullOrEmpty(tLocalFile) && File.Exists(tLocalFile) && !stoppedWatcherKeyMap.ContainsKey(tWatcherKey))
                {
                    // With a stopped mark, the read-only flag is kept on the local file. Without
                    // one, it is cleared after every event that got this far.
                    JalviRix.common.HWFileUtil.UnReadOnly(tLocalFile);
                    logger.Debug("#本地同步文件【" + tLocalFile + "】取消只读成功！");
                }

                logger.Debug("---自动添加上传任务结束，重新把本次监视器设置成有效---");//注意：这段代码子线程也可能执行，

                //上传任务添加成功后，把本地的同步文件副本从本地删除掉
                JalviRix.core.sync.util.HWSyncFileUtil.CleanupLocalSyncTmp(fileId,tLocalFile);
            }
        }

        /// <summary>
        /// 监控错误
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected internal static void OnError(object sender, ErrorEventArgs e)
        {
            logger.Debug("-------------监视器OnError的线程ID为：" + Thread.CurrentThread.ManagedThreadId);

            // Errors such as a buffer overflow are only logged. The watcher is not restarted or
            // recreated here.
            logger.Error("监视器发生异常：", e.GetException());
        }

    }
}
