/*
 * Runs a producer-consumer queue of download-change tasks. AddDownChangeTask enqueues a task keyed
 * by fileId#uid under Locker4DownChangeQueue and pulses waiting workers, and a fixed pool of
 * background threads, started on the first add, dequeues tasks and hands them to the incremental
 * download service. A shared map from each key to a start tick count marks a file as being
 * downloaded. The entry is written when the task is enqueued, rewritten when a worker starts it,
 * and removed in the worker's finally block. A new add is rejected while its key is queued or in
 * that map, and map entries older than an hour count as stale and are dropped.
 */
using JalviRix.core.sync.bean;
using JalviRix.core.sync.callback;
using JalviRix.core.sync.constant;
using JalviRix.core.sync.factory.task;
using JalviRix.core.sync.handler;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace JalviRix.core.sync.factory
{
    internal class HWLocalSyncFileDownChangeFactory
    {

        /// <summary>
        /// One logger shared by every method and by all worker threads.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A single service instance used by all worker threads at once.
        /// </summary>
        private static JalviRix.core.sync.service.IHWSyncFileIncrementalDownService syncFileIncrementalDownService = new JalviRix.core.sync.service.HWSyncFileIncrementalDownService();

        /// <summary>
        /// Set to true only under Locker4StartDownChangeThreads, before any thread is created, and
        /// never reset here, so the pool starts at most once per process.
        /// </summary>
        private static bool HasStartedDownChangeThreads = false;
        private static object Locker4StartDownChangeThreads = new object();

        //------------------------下载更新队列------------------------
        //下载更新
        private static object Locker4DownChangeQueue = new object();
        /// <summary>
        /// Queue is not thread-safe, so every read, scan and dequeue shown here runs under
        /// Locker4DownChangeQueue, which is also the monitor that workers Wait on and adders Pulse.
        /// </summary>
        private static Queue<KeyValuePair<string, HWLocalSyncFileTask4DownChange>> Queue4DownChange = new Queue<KeyValuePair<string, HWLocalSyncFileTask4DownChange>>();

        //--------------正在下载中的文件----------------
        /// <summary>
        /// key是本地同步文件的fileId#uid，value用来存放文件开始下载的时间毫秒数。
        /// </summary>        
        private static ConcurrentDictionary<string, long> LocalFileDownloadingMap = new ConcurrentDictionary<string, long>();

        #region 队列任务添加
        //任务增加-添加下载更新任务
        protected internal static bool AddDownChangeTask(HWLocalSyncFileTask4DownChange localSyncFileTask4DownChange, out string msg)
        {
            msg = "";

            //确保执行策略的线程开始工作
            StartDownChangeThreads();

            // The duplicate checks and the enqueue share one lock, so two concurrent adds for the
            // same key cannot both pass the checks.
            lock (Locker4DownChangeQueue)
            {
                //判断队列原有数据中是否存在这个相同的下载任务，如果存在就直接忽略后来新添加的任务  
                string tFileId = localSyncFileTask4DownChange.fileId;
                string tUid = localSyncFileTask4DownChange.uid;
                // The same fileId#uid format keys the queue entries and LocalFileDownloadingMap.
                // For example, fileId "a1" and uid "u7" give "a1#u7".
                string key = tFileId + "#" + tUid;
                // A linear scan over every queued entry, comparing keys with ordinal string
                // equality.
                if (Queue4DownChange.Where(item => item.Key.Equals(key)).Count() >= 1)
                {
                    // Workers are woken even when the add is rejected. They re-check the queue
                    // after waking, so an extra pulse only makes them loop again.
                    Monitor.PulseAll(Locker4DownChangeQueue);
                    msg = "------下载更新队列中已经存在相同的下载任务，无需重复添加。";
                    logger.Error(msg);
                    return false;
                }
                //增加对正在下载中此文件的检查。
                if (ExistDownloadingFileInMap(tFileId, tUid))
                {
                    Monitor.PulseAll(Locker4DownChangeQueue);
                    msg = "------正在下载更新该文件，无需重复添加下载更新任务。";
                    logger.Error(msg);
                    return false;
                }

                Queue4DownChange.Enqueue(new KeyValuePair<string, HWLocalSyncFileTask4DownChange>(key, localSyncFileTask4DownChange));//让消费者执行策略去优先执行此次下载更新                
                Monitor.PulseAll(Locker4DownChangeQueue);//唤醒等待中的执行策略线程结束等待，并获得Queue的监视权.

                // The map entry is written at enqueue time as well. A second add for this key is
                // then rejected while the task still waits in the queue, and also while it runs.
                AddFileDownloadingMap(tFileId, tUid);
            }

            // Returns true only when the task was actually enqueued. Both rejections leave msg set
            // and return false.
            return true;
        }
        #endregion //任务增加

        //判断队列中是否有给定fileid的任务
        //返回true，表示等待队列里有这个fileid的任务；返回false表示没有发现。
        protected internal static bool IsWaiting2DownChange(string fileId, string uid, out bool isWaiting)
        {
            // The return value tracks isWaiting. It is true only when the key was found, and false
            // for an empty queue, a missing key or an exception.
            bool isSucc = false;
            isWaiting = false;

            try
            {
                // Reads the queue under Locker4DownChangeQueue, the lock the workers dequeue
                // under.
                string tKey = fileId + "#" + uid;
                lock (Locker4DownChangeQueue)
                {
                    // An empty queue is reported as not waiting without scanning.
                    if (Queue4DownChange.Count() <= 0)
                    {
                        isSucc = false;
                    }
                    else if (Queue4DownChange.Where(item => item.Key.Equals(tKey)).Count() >= 1) //队列中有此文件在待下载队列里。
                    {
                        isWaiting = true;
                        isSucc = true;
                    }
                    else
                    {
                        isSucc = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as not found, never thrown to the caller.
                isSucc = false;
                logger.Error("发生错误：", ex);
            }

            return isSucc;
        }

        /*
         * 执行策略的线程实例-开始。
         */
        private static void StartDownChangeThreads()
        {
            // Read on every call, even once the pool is running. The lambdas capture the value
            // from the call that starts the threads.
            Progress<HWSyncFileSumInfo> progress = HWFileSyncProgressChangedEvent.Progress4Down;

            //如果线程已经开始了，就不再执行。
            //DCL
            if (HasStartedDownChangeThreads)
            {
                return;
            }

            // Second check under the lock: another caller may have started the pool between the
            // unlocked check and acquiring the lock.
            lock (Locker4StartDownChangeThreads)
            {
                if (HasStartedDownChangeThreads)
                {
                    return;
                }

                HasStartedDownChangeThreads = true;

                // Thread count comes from HWFileSyncConfig.ThreadAmount4DownChange. Each thread
                // loops forever, so the pool never shrinks.
                for (int i = 0; i < HWFileSyncConfig.ThreadAmount4DownChange; i++)//设定固定个数的线程执行下载更新任务。
                {
                    // Background threads do not keep the process alive when it exits.
                    new Thread(() =>
                    {//启动下载更新线程
                        while (true)
                        {
                            try
                            {
                                HWLocalSyncFileTask4DownChange localSyncFileTask4DownChange = null;
                                // Only the dequeue runs under the lock. The download itself runs
                                // outside it, so other workers and adders are not blocked.
                                lock (Locker4DownChangeQueue)
                                {
                                    if (Queue4DownChange.Count() <= 0)//队列是空的，则开始等待.
                                    {
                                        logger.Info("***队列里没有下载更新任务，则开始等待......");
                                        // Monitor.Wait releases the lock and takes it back after a
                                        // pulse or the timeout. A setting of 30 waits at most
                                        // 30000 ms.
                                        Monitor.Wait(Locker4DownChangeQueue, HWFileSyncConfig.DownChangeTaskMaxWaitTime4Seconds * 1000);//等待；释放Locker4DownChangeQueue的监视权                                                                                                    

                                        //等待给定的秒数后,再判断队列中还有没有任务，如果有再执行
                                        if (Queue4DownChange.Count() != 0)//醒来时Queue中有任务.
                                        {
                                            // After waking, the queue is counted again, because
                                            // another worker may have taken the task that the
                                            // pulse announced.
                                            localSyncFileTask4DownChange = Queue4DownChange.Dequeue().Value;//取下载更新任务
                                            logger.Info("***下载更新线程等待结束，队列有下载更新任务，完成从队列里取出一个下载更新任务。");
                                        }
                                        else
                                        {
                                            logger.Info("***下载更新线程等待结束，队列里还是没有下载更新任务，即将进行下一次等待.....");
                                        }
                                    }
                                    else
                                    {//队列下载是有任务的，则直接取出任务整                            
                                        localSyncFileTask4DownChange = Queue4DownChange.Dequeue().Value;//取下载更新任务
                                        logger.Info("队列里有下载更新任务，取出来执行");
                                    }
                                }

                                // Null when the wait ended with an empty queue. The loop then goes
                                // straight into the next wait.
                                if (localSyncFileTask4DownChange != null)
                                {
                                    string tFileId = localSyncFileTask4DownChange.fileId;
                                    string tUid = localSyncFileTask4DownChange.uid;

                                    try
                                    {
                                        HWFileDownChangeHandler fileDownChangeHandler = localSyncFileTask4DownChange.fileDownChangeHandler;
                                        bool giveUpLocalChange = localSyncFileTask4DownChange.giveUpLocalChange;

                                        //正在下载，则增加此文件到下载中且没有下载完的集合里。
                                        AddFileDownloadingMap(tFileId, tUid);
                                        // Rewriting the entry resets its start tick, so the
                                        // one-hour stale limit is counted from when the worker
                                        // began, not from the enqueue.
                                        logger.Info("=============【" + tFileId + "】文件已经添加到正在下载map里。");

                                        // A false result only logs and moves to the next task. The
                                        // continue still runs the finally block, so the map entry
                                        // is removed either way.
                                        if (!syncFileIncrementalDownService.DownChange(tFileId, tUid, fileDownChangeHandler, giveUpLocalChange, progress))
                                        {
                                            logger.Warn("***下载更新【" + localSyncFileTask4DownChange.localSyncFileFullname + "】文件发生错误！");
                                            continue;
                                        }

                                        logger.Info("---下载更新任务【" + localSyncFileTask4DownChange.localSyncFileFullname + "】执行完成！");
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure in one task is logged and swallowed, and the
                                        // thread goes on to the next task.
                                        logger.Error("文件下载更新发生异常：", ex);
                                    }
                                    finally
                                    {
                                        //最后，需要把任务结束下载文件fileId从正在下载的map里删除掉                                        
                                        DeleteDownCompletedFileFromDownloadingMap(tFileId, tUid);
                                        logger.Info("=============【" + tFileId + "】文件已经从正在下载的map里删除掉！");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The outer catch keeps the worker alive after any error in the
                                // dequeue step.
                                logger.Error("下载更新线程发生异常：", ex);
                            }
                        }
                    })
                    { IsBackground = true }.Start();
                }
            }
        }
        /*
         * 执行策略的线程实例-结束。
         */

        /// <summary>
        /// 把下载中的文件添加map
        /// </summary>
        /// <param name="fileId"></param>
        private static void AddFileDownloadingMap(string fileId, string uid)
        {
            try
            {
                string key = fileId + "#" + uid;
                // Environment.TickCount counts milliseconds since system start as an int. It is
                // stored widened to long.
                long now = Environment.TickCount;
                // AddOrUpdate overwrites an existing entry with the new tick count instead of
                // failing on a duplicate key.
                JalviRix.core.sync.factory.HWLocalSyncFileDownChangeFactory.LocalFileDownloadingMap.AddOrUpdate(key, now, (k, v) => { return now; });
            }
            catch (Exception ex)
            {
                logger.Error("添加文件到正在下载的map里发生异常：", ex);
            }
        }

        /// <summary>
        /// 把下载完的文件从downloadingMap里删除掉。
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="uid"></param>
        private static void DeleteDownCompletedFileFromDownloadingMap(string fileId, string uid)
        {
            try
            {
                string key = fileId + "#" + uid;
                // A missing key is a no-op, so removing a key twice is harmless.
                if (!JalviRix.core.sync.factory.HWLocalSyncFileDownChangeFactory.LocalFileDownloadingMap.ContainsKey(key))
                {
                    return;
                }

                long tTemp;
                JalviRix.core.sync.factory.HWLocalSyncFileDownChangeFactory.LocalFileDownloadingMap.TryRemove(key, out tTemp);
            }
            catch (Exception ex)
            {
                logger.Error("把结束下载的文件从下载中的map里删除发生异常：", ex);
            }
        }

        /// <summary>
        /// 检查文件是否存在于正在下载的map
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        private static bool ExistDownloadingFileInMap(string fileId, string uid)
        {
            bool exist = false;

            try
            {
                string tKey = fileId + "#" + uid;

                if (!JalviRix.core.sync.factory.HWLocalSyncFileDownChangeFactory.LocalFileDownloadingMap.ContainsKey(tKey))
                {
                    exist = false;
                    return exist;
                }

                long tValue;
                // The entry may be removed by another thread between ContainsKey and TryGetValue.
                // That case is reported as not downloading.
                if (!JalviRix.core.sync.factory.HWLocalSyncFileDownChangeFactory.LocalFileDownloadingMap.TryGetValue(tKey, out tValue))
                {
                    exist = false;
                    return exist;
                }

                //判断文件下载超过1小时
                if (Environment.TickCount - tValue > 3600000)
                {
                    long tRemovedValue = 0;
                    JalviRix.core.sync.factory.HWLocalSyncFileDownChangeFactory.LocalFileDownloadingMap.TryRemove(tKey, out tRemovedValue);

                    exist = false;

                    logger.Warn("-----------文件持续在正在下载map已经有1个小时了，删除掉map里该记录，当成不在map里。");
                }
                else
                {
                    exist = true;
                }
            }
            catch (Exception ex)
            {
                // Errors count as not downloading, so an exception here lets the task be enqueued.
                exist = false;
                logger.Error("检查文件是否存在于正在下载得map里发生以常：", ex);
            }

            return exist;
        }
    }
}
