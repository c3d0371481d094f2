/*
 * Runs uploads one file at a time: each fileId#uid key gets one queue, one monitor object and one
 * background worker thread, all held in static maps. AddUploadChangeTask takes the key's monitor,
 * then trims or deduplicates the queue, enqueues the task and pulses the monitor. In its finally
 * block it tries to start the worker. The worker loops forever, waiting on the same monitor for up
 * to 60 seconds while the queue is empty. It calls UploadChange outside the lock, so uploads for
 * one key run one after another while new tasks can still be added.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using JalviRix.core.sync.constant;
using JalviRix.core.sync.factory.task;
using JalviRix.core.sync.handler;
using JalviRix.core.sync.service;
using JalviRix.core.sync.util;
using log4net;
using JalviRix.core.sync.callback;

namespace JalviRix.core.sync.factory
{
	/// <summary>
	/// 模块名	：JalviRix对同步文件模块封装提供的服务类库
	/// 程序名	：HWLocalSyncFileUploadFactory.cs
	/// 功能概要：增量上传工厂类(临时方案,等产品函增量上传实现后替换该实现)
	///
	/// 备注（程序、逻辑解说）：
	/// 1、构思
	/// 1)以文件id和文件版本（fileId#uid）为key，按照key新建一个队列（Queue）和一个文件锁队列锁（数组）
	/// 2)以fileId#uid为key，新建一个文件上传线程。启动线程，线程开始循环检查对应的队列中是否有上午上传任务（出队）
	/// 3)在添加文件上传任务时，根据key（fileId#uid）获取对应的队列，并把任务假如队列
	/// 4)出队操作之前先检查队列中是否有堆积文件上传任务，后面进入队列的如果和前面的完全一样则抛弃
	/// 5)如果队列中没有文件上传任务，则线程进入Wait等待，直到有上传任务添加到队列中，通知线程干活。
	/// </summary>
	internal class HWLocalSyncFileUploadFactory
	{
		// log4net日志对象
		static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		// 创建文件上传线程的锁
		static Object UploadFileThreadCreateLocker = new Object();

		// 缓存以文件id和版本号为key的文件上传锁（为每一个文件上传任务创建一个文件上传锁，保证一个文件在同一个时刻只有一个上传任务上传文件）
		static ConcurrentDictionary<string, string> Filelocker4QueueMap = new ConcurrentDictionary<string, string>();
		
		// 缓存文件上传线程
		static ConcurrentDictionary<string, System.Threading.Thread> UploadTaskThreadMap = new ConcurrentDictionary<string, System.Threading.Thread>();

		// 缓存文件上传任务队列
		static ConcurrentDictionary<string, Queue<KeyValuePair<string, HWLocalSyncFileTask4Upload>>> UploadTaskQueueMap = new ConcurrentDictionary<string, Queue<KeyValuePair<string, HWLocalSyncFileTask4Upload>>>();

        // 真实的增量上传
        private static IHWSyncFileIncrementalUploadService syncFileIncrementalUploadService = new HWSyncFileIncrementalUploadService();

        /// <summary>
        /// Returns true when the task is queued or an identical task is already waiting. Returns
        /// false if the key's monitor cannot be obtained or an exception occurs, with msg holding
        /// the reason. The finally block runs StartUploadTask even after the duplicate return or an
        /// exception, but the monitor-failure return above the try skips it.
        /// </summary>
        protected internal static bool AddUploadChangeTask(HWLocalSyncFileTask4Upload localSyncFileUploadTask, out string msg)
        {
			bool ok = false;
			msg = "";

            string fileId  = localSyncFileUploadTask.fileId;
            string uid = localSyncFileUploadTask.uid;

			// The queue, monitor and thread are keyed by fileId#uid without the fingerprint; file
			// "a" with uid "u" uses "a#u".
			string key = fileId + "#" + uid;

			string filelocker4Queue = null;
			// 获取文件在队列上的文件锁
			if(!GetFilelocker4Queue(fileId, uid, out filelocker4Queue, out msg))
			{
				ok = false;
				return ok;
			}

			// 对“添加文件上传任务”操作，加锁
			try 
			{
				// The monitor is the string instance stored in Filelocker4QueueMap, not a freshly
				// built key, so every caller for the same key locks the same object. The worker
				// thread waits on it too.
				lock (filelocker4Queue)
				{
					logger.Debug("添加上传任务线程进入锁区域，锁为【" + filelocker4Queue + "】");

					// 先试着从文件队列字典集合里取出这个文件对应的队列
					Queue<KeyValuePair<string, HWLocalSyncFileTask4Upload>> queue = null;
					UploadTaskQueueMap.TryGetValue(key, out queue);
					if (queue == null)
					{
						// 没有队列就创建队列
						queue = new Queue<KeyValuePair<string, HWLocalSyncFileTask4Upload>>(); 
						// The queue is created either here or in the worker, whichever runs first.
						// Both do so under this same monitor, so one queue exists per key.
						UploadTaskQueueMap[key] = queue;
					}
                    // 组装任务的key,考虑前后两次任务的本地文件副本指纹可能不一致
                    var taskKey = localSyncFileUploadTask.fileId + '#'
                        + localSyncFileUploadTask.uid + '#' + localSyncFileUploadTask.localSyncFileCopyFingerprint;
                    // 检查队列中是否已经有文件上传任务
                    int count = queue.Count; //线程安全

					// With the limit of 1, a queue holding 2 tasks gives count 2 > 1, so the loop
					// runs only for i = 1. It drops the oldest task and deletes that task's local
					// copy, then the new task is added, leaving 2. In this branch the new task is
					// not compared with the queued ones.
					if (count > HWFileSyncConfig.LocalSyncFileUploadTaskQueueMaxTaskAmount) 
                    {
                        // 队列已经达到上限，从头删掉早入队的上传任务,保留最新的
						for (int i = 1; i <= count - HWFileSyncConfig.LocalSyncFileUploadTaskQueueMaxTaskAmount; i++) 
                        {
							var result = queue.Dequeue();
							msg = "检查到上传任务队列中当前有【" + count + "】个任务，队列中设置了最多【" + HWFileSyncConfig.LocalSyncFileUploadTaskQueueMaxTaskAmount + "】个任务的限制，移除【" + (Environment.TickCount - result.Value.addTime) + "】毫秒前的上传任务。";
                            logger.Warn(msg);
                            // 移除上传副本
                            HWSyncFileUtil.DeleteLocalSyncTmpFileCopy(result.Value.localSyncFileCopyFullName);
						}
					} 
                    else if(count > 0)
                    {
                        // 队列中的任务个数大于0，检查是否和当前准备入队的任务一样，如果一样则无需要入队
                        foreach (var item in queue) 
                        {
                            // A match means the same file, uid and copy fingerprint. The queued
                            // task is kept, and the new task's own temporary copy is deleted
                            // because it will never be uploaded.
                            if(item.Key.Equals(taskKey))
                            {
                                msg = "在队列中发现了任务key【" + taskKey + "】完全一样的任务，无需重复添加上传任务，该任务是在【"
                                    + (Environment.TickCount - item.Value.addTime)+"】毫秒前添加到队列中的。";
                                logger.Warn(msg);
                                ok = true;
                                // Wakes the worker even though nothing was added; the worker
                                // proceeds only after this thread leaves the lock.
                                Monitor.PulseAll(filelocker4Queue);
                                logger.Info("#添加上传任务线程通知其他线程完成。");
                                // 移除上传副本
                                HWSyncFileUtil.DeleteLocalSyncTmpFileCopy(localSyncFileUploadTask.localSyncFileCopyFullName);
                                return ok;
                            }
                        }
					}

					// 封装文件上传任务并添加到任务队列里
                    var task = new KeyValuePair<string, HWLocalSyncFileTask4Upload>(taskKey, localSyncFileUploadTask);
					// Reached with count 0 or 1, or after trimming, so with the limit of 1 the
					// queue holds at most 2 tasks after this enqueue.
					queue.Enqueue(task);


					msg = "成功把任务【" + taskKey + "】添加到队列中。";
					logger.Debug(msg);

					// 一旦添加任务成功，就通知文件上传线程来处理任务
					Monitor.PulseAll(filelocker4Queue);
					logger.Info("*添加上传任务线程通知其他线程完成。");
				}
				ok = true;
			} 
			catch (System.Exception e)
			{
				msg = e.Message;
                logger.Error("添加上传任务发生异常：", e);
				ok = false;
			}
			finally
			{
				// 线程安全地启动文件上传任务，线程模型是每一个文件对应一个文件上传线程，即一个队列对应一个队列线程
				StartUploadTask(fileId, uid);
			}

			return ok;
		}

		/// <summary>
		/// 启动文件对应的上传线程，调用IHWSyncFileIncrementalUploadService.UploadChange完成增量上传
		/// </summary>
		private static void StartUploadTask(string fileId, string uid)
		{
            logger.Info("【StartUploadTask()】方法被调用！");


            // Read on every call but used only by a thread started in this call, so a worker keeps
            // the progress object that was current when it was created.
            var progress = HWFileSyncProgressChangedEvent.Progress4Upload;

			string key = fileId + "#" + uid;

			System.Threading.Thread thread = null;

			// 获取文件在队列上的文件锁
			string filelocker4Queue = null;
			string msg = "";
			if(!GetFilelocker4Queue(fileId, uid, out filelocker4Queue, out msg))
			{
				return ;
			}

			// Checks without taking the creation lock and returns at once if a worker is already
			// registered.
			UploadTaskThreadMap.TryGetValue(key, out thread);

			// 检查上传任务线程是否已经存在
			if (thread != null)
			{
				logger.Info("*上传任务线程【" + key + "】已经存在");
				return;
			}
            
			// 线程安全的启动上传任务
			lock (UploadFileThreadCreateLocker) 
			{
				
				// 第二次检查上传线程是否已经存在，这是防止有另外的线程抢先启动了线程
				UploadTaskThreadMap.TryGetValue(key, out thread);

				// Second check, made under UploadFileThreadCreateLocker. Two callers that both
				// passed the first check cannot both start a thread, because the winner registers
				// its thread before releasing this lock.
				if (thread != null)
				{
					logger.Info("#上传任务线程【" + key + "】已经存在"); 
					return;
				}
                logger.Info("第一次触发启动上传任务的动作！");
				// 当当前线程准备创建文件上传线程时，再次检查该文件id和版本对应的文件上传线程池里不存在该文件上传的线程
				System.Threading.ThreadStart threadStart = () =>
				{
					long exc_count = 0L;
					long loop_count = 1L;
                    logger.Info("第一次执行【"+ key+"】线程任务！");
					// The loop has no exit, so each worker lives as long as the process.
					while (true) {
						try {
                            logger.Info("循环执行上传任务，现在是第【" + loop_count +"】次执行循环。");
							HWLocalSyncFileTask4Upload localSyncFileTask4Upload = null;

							long tick_start = Environment.TickCount;

							lock (filelocker4Queue) {
								logger.Info("上任务线程进入锁区域，锁为【" + filelocker4Queue + "】");

								// 检查文件id和版本对应的文件上传队列是否存在，不存在就新建
								Queue<KeyValuePair<string, HWLocalSyncFileTask4Upload>> queue = null;
								UploadTaskQueueMap.TryGetValue(key, out queue);

								if (queue == null) {
									queue = new Queue<KeyValuePair<string, HWLocalSyncFileTask4Upload>>();
									UploadTaskQueueMap[key] = queue;
								}

								// 检查文件上传队列中是否有堆积了上传任务，有则执行，干完后继续检查，直到没有为止
								if (queue.Count <= 0) {
                                    logger.Info("----------队列中没有上传任务，上传任务线程开始等待......");
									// Wait releases the monitor and takes it back before
									// returning, either after a pulse from AddUploadChangeTask or
									// after 60 * 1000 = 60000 ms. In both cases the queue is
									// checked once, and at most one task is taken.
									long tick_wait_start = Environment.TickCount;

									// 如果没有上传任务待处理，就暂停等待
									Monitor.Wait(filelocker4Queue, HWFileSyncConfig.UploadChangeTaskMaxWaitTime4Seconds * 1000);

                                    logger.Info("***上传任务线程等待结束，等待耗时【" + ( Environment.TickCount - tick_wait_start) + "】毫秒！");

									if (queue.Count > 0) {
										localSyncFileTask4Upload = queue.Dequeue().Value;
										logger.Info("***上传任务等待结束后，发现队列里有新的上传任务，则取出上传任务。");
									} else {
                                        logger.Info("***上传任务等待结束后，队列里仍然没有新的上传任务，则继续下一次等待。");
                                    }
								} else {
									// 队列中有上传任务
									localSyncFileTask4Upload = queue.Dequeue().Value;
								}

							}

							logger.Info("离开锁区域，耗时【" + (Environment.TickCount - tick_start) + "】毫秒！");

							// The upload runs after the monitor is released, so
							// AddUploadChangeTask can queue or drop tasks meanwhile; null means
							// the wait ended with an empty queue.
							if (localSyncFileTask4Upload != null) {
								exc_count += 1;

                                logger.Info("第【" + exc_count + "】次上传任务开始执行......");
								long tick_exc_start = Environment.TickCount;

								// 获取任务信息
								string fileId1 = localSyncFileTask4Upload.fileId;
								string uid1 = localSyncFileTask4Upload.uid;
								HWFileUploadChangeHandler fileUploadChangeHandler = localSyncFileTask4Upload.fileUploadChangeHandler;
								string localSyncFileCopyFullName = localSyncFileTask4Upload.localSyncFileCopyFullName;

                                // 执行增量上传
                                logger.Info("````````执行上传任务：开始````````");
                                long tick1 = Environment.TickCount;
                                syncFileIncrementalUploadService.UploadChange(fileId1, uid1, localSyncFileCopyFullName, fileUploadChangeHandler, progress);
                                logger.Info("````````执行上传任务：结束，耗时【" + (Environment.TickCount - tick1) + "】毫秒````````");
								logger.Info("第【" + exc_count + "】次上传任务执行结束，耗时【" + (Environment.TickCount - tick_exc_start) + "】毫秒！");
							}

						} catch (System.Exception e) {
							
                            // An exception from one iteration is logged and the loop moves on to
                            // the next one, so the worker keeps running.
                            logger.Error("...上传任务线程发生异常：", e);
						} finally {
							loop_count += 1;
						}
					}
				};

				// 设置为后台线程
                thread = new Thread(threadStart);
				// As a background thread it does not keep the process alive when foreground
				// threads end.
				thread.IsBackground = true;
				thread.Start();

				UploadTaskThreadMap.TryAdd(key, thread);
			}

            logger.Info("上传线程【" + key + "】添加到字典里成功！");

        }

		/// <summary>
		/// Returns the shared lock object for fileId#uid, creating it on first use. The map value
		/// is the key string itself. TryAdd may fail only if another thread added the key first,
		/// and that case reads back the lock the other thread added.
		/// </summary>
		private static bool GetFilelocker4Queue(string fileId, string uid, out string filelocker4Queue, out string msg)
		{
            msg = "";
			string key = fileId + "#" + uid;

			// 获取该文件在队列上的文件锁
			filelocker4Queue = null;
            if (!Filelocker4QueueMap.ContainsKey(key))
            {
                if (!Filelocker4QueueMap.TryAdd(key, key) && !Filelocker4QueueMap.ContainsKey(key))
                {
                    bool ok = false;
                    msg = "添加到文件队列锁字典失败。";
                    return ok;
                }
            }
            // Reading the value back, rather than using the local key string, is what makes all
            // callers share one string instance as their monitor.
            if (!Filelocker4QueueMap.TryGetValue(key, out filelocker4Queue))
            {
                bool ok = false;
                msg = "获取文件锁队列锁失败。";
                return ok;
            }
           
            return true;
		}
	}
}
