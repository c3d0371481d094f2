/*
 * Caches a single CDN status for the whole process. The first non-null status returned by the
 * supplied delegate is kept in a static field and handed back on every later call. Until that
 * happens, each call invokes the delegate again.
 */
using JalviRix.core.sync.bean;
using log4net;
using System;
using System.Reflection;

namespace JalviRix.core.sync.strategy
{
    /// <summary>
    /// 文件CDN状态的缓存
    /// </summary>
    internal class HWSyncFileCDNStrategyCache
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Nothing in this class clears the field once it is set, so after that the hardwareCode of
        /// later calls no longer reaches the delegate.
        /// </summary>
        private static HWSyncFileCDNStatus FileCDNStatusCache = null;

        /// <summary>
        /// 获取同步文件的CDN状态
        /// <para>优先从缓存里获取，如果没有，则请求服务器</para>
        /// </summary>
        /// <param name="hardwareCode">硬件码</param>
        /// <param name="GetCDNStatus">获取CDN状态委托</param>
        /// <param name="CDNStatus">CDN状态</param>
        /// <param name="msg">返回信息</param>
        /// <returns>操作结果</returns>
        protected internal static bool GetCDNStatus(string hardwareCode, HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate GetCDNStatus, out HWSyncFileCDNStatus CDNStatus, out string msg)
        {
            bool success = false;
            CDNStatus = null;
            msg = "";
            try
            {
                if (FileCDNStatusCache != null)
                {
                    CDNStatus = FileCDNStatusCache;
                    success = true;
                }
                else
                {
                    // Invoke on a null delegate throws. That exception, like any thrown by the
                    // delegate itself, becomes a false result with its message in msg.
                    HWSyncFileCDNStatus status = GetCDNStatus.Invoke(hardwareCode);
                    if (status == null)
                    {
                        success = false;
                        msg = "获取CDN状态发生错误：缓存和服务器上都没有获取到CDN状态！";
                    }
                    else
                    {
                        success = true;
                        FileCDNStatusCache = status;
                        CDNStatus = status;
                    }
                }
            }
            catch (Exception e)
            {
                success = false;
                msg = e.Message;
                logger.Error("获取CDN状态发生异常：", e);
            }
            return success;
        }
    }
}
