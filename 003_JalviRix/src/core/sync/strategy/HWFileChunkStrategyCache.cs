/*
 * Keeps a process-wide map from file extension to chunk strategy, seeded once from the built-in
 * defaults when the class is first used. GetChunkStrategy reads this map first and calls the
 * supplied delegate only on a miss. It stores any non-null answer, so later calls for that
 * extension stay local. GetDefaultChunkStrategy reads the same map without calling out, so it
 * returns the seeded defaults plus whatever earlier server lookups added. Both methods report
 * through a bool and out parameters and never let exceptions escape.
 */
using JalviRix.core.sync.bean;
using JalviRix.core.sync.constant;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace JalviRix.core.sync.strategy
{
    /// <summary>
    /// 文件分块策略
    /// <para>缓存类，优先读取缓存，如果缓存中没有，就调用远程获取</para>
    /// </summary>
    internal class HWFileChunkStrategyCache
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The map is concurrent because the static methods can run on several threads at once;
        /// this class adds and replaces entries but never removes them.
        /// </summary>
        private static ConcurrentDictionary<string, HWFileChunkStrategy> fileChunkStrategyMap = new ConcurrentDictionary<string, HWFileChunkStrategy>();

        static HWFileChunkStrategyCache()
        {
            // Keys are stored exactly as the default table gives them, while GetChunkStrategy
            // searches with a lower-cased extension.
            Dictionary<string, long> chunkStrategy = HWFileDefaultChunkStrategy.Get();
            foreach (string key in chunkStrategy.Keys)
            {
                long chunkSize;
                chunkStrategy.TryGetValue(key, out chunkSize);
                fileChunkStrategyMap.TryAdd(key, new HWFileChunkStrategy() { extension = key, chunkSize = chunkSize });
            }
        }

        /// <summary>
        /// 获取分块策略
        /// <para>优先从缓存里找，如果缓存里没有，就去服务器获取</para>
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="GetChunkStrategy">委托类</param>
        /// <param name="chunkStrategy">分块策略</param>
        /// <param name="msg">返回消息</param>
        /// <returns>操作结果</returns>
        protected internal static bool GetChunkStrategy(string extension, HWFileChunkStrategyDelegate.GetChunkStrategy GetChunkStrategy, out HWFileChunkStrategy chunkStrategy, out string msg)
        {
            bool success = false;
            msg = "";
            chunkStrategy = null;
            try
            {
                // Lower-casing makes ".PDF" and ".pdf" share one entry. A null extension throws
                // here and comes back as false with the exception message.
                extension = extension.ToLower();
                fileChunkStrategyMap.TryGetValue(extension, out chunkStrategy);
                if (chunkStrategy == null)
                {
                    // A null delegate, or an exception thrown inside it, is caught below. A null
                    // result caches nothing, so the next call for that extension asks the delegate
                    // again.
                    HWFileChunkStrategy chunkStrategyFromServer = GetChunkStrategy(extension);
                    if (chunkStrategyFromServer != null)
                    {
                        //从服务器获取到了分块策略
                        fileChunkStrategyMap.AddOrUpdate(extension, chunkStrategyFromServer, (k, v) =>
                       {
                           // The update branch returns the fresh answer, so it replaces any entry
                           // another thread added after the lookup above.
                           return chunkStrategyFromServer;
                       });
                        chunkStrategy = chunkStrategyFromServer;
                        success = true;
                    }
                    else
                    {
                        //从服务器获取：失败
                        msg = "获取分块策略失败：缓存里和服务器上都无法获取到有效的分块策略！";
                        success = false;
                    }
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception e)
            {
                success = false;
                msg = e.Message;
                logger.Error("获取分块策略发生异常：", e);
            }
            return success;
        }

        /// <summary>
        /// 获取默认的文件分块信息
        /// <para>用在从服务器或者缓存里获取分块策略时网络异常的情况下。本方法不依赖任何网络请求。</para>
        /// </summary>
        /// <param name="extension">文件扩展名</param>
        /// <param name="chunkStrategy">文件分块策略</param>
        /// <param name="msg">描述</param>
        /// <returns>操作结果</returns>
        protected internal static bool GetDefaultChunkStrategy(string extension, out HWFileChunkStrategy chunkStrategy, out string msg)
        {
            bool success = false;
            msg = "";
            chunkStrategy = null;
            try
            {
                // The extension is used as given, without lower-casing, and no delegate is called,
                // so this lookup needs no network access.
                bool getOk = fileChunkStrategyMap.TryGetValue(extension, out chunkStrategy);
                if (!getOk)
                {
                    msg = "获取默认分块策略发生错误";
                    success = false;
                    return success;
                }
                if (chunkStrategy == null)
                {
                    msg = "没有获取到【" + extension + "】的有效的分块策略。";
                    success = false;
                    return success;
                }
                success = true;
            }
            catch (Exception e)
            {
                logger.Error("获取分块策略发生异常：", e);
                success = false;
            }
            return success;
        }
    }
}
