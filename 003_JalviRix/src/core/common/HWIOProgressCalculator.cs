/*
 * Turns a series of cumulative transferred-byte reports into a transfer speed and an estimated
 * remaining time, with readable strings for both. Each report adds the elapsed milliseconds and
 * new bytes to a measuring window. Once the window covers at least 66 ms, speed and remaining time
 * are recomputed and the window restarts. Reports are serialized by a lock.
 */
using System;
using System.Threading;
using System.Reflection;
using log4net;

namespace JalviRix.core.common
{
    /// <summary>
    /// IO传输进度计算器
    /// </summary>
    internal class HWIOProgressCalculator
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Minimum window length, in milliseconds, before a new speed is computed.
        /// </summary>
        private static long DefaultTimeInterval2Calculate = 66;

        private long _totalBytes;
        private long _transferredBytes;

        private long _speed;
        private long _remainTime;

        /// <summary>
        /// Window accumulators, reset each time a speed is computed.
        /// </summary>
        private long time4HasCosted = 0;
        private long length4HasReaded = 0;

        /// <summary>
        /// Timestamp of the previous report; it starts at construction, so the first window
        /// includes the time before the first report.
        /// </summary>
        long startTime = Environment.TickCount;
        long endTime = 0;
        private object locker4Cal = new object();
        /// <summary>
        /// 构造传输进度计算器 
        /// </summary>
        /// <param name="totalBytes">文件总大小（单位：字节）</param>
        public HWIOProgressCalculator(long totalBytes)
        {
            // A zero total is rejected.
            if (totalBytes == 0)
            {
                throw new Exception("非法参数：总大小不能为0！");
            }
            this._totalBytes = totalBytes;
        }

        /// <summary>
        /// 刷新已传输的字节数
        /// </summary>
        /// <param name="transferredBytes">已经传输的字节数</param>
        public void RefreshTransferredBytes(long transferredBytes)
        {
            try
            {
                Monitor.Enter(this.locker4Cal);

                // The argument is a running total, not an increment; a value equal to or below the
                // previous one is only logged and changes nothing.
                long newTransferredBytes = transferredBytes - this._transferredBytes;
                logger.Debug("newTransferredBytes:" + newTransferredBytes);

                if (newTransferredBytes > 0)
                {
                    // Stored before Calculate, so the remaining-time estimate there uses the total
                    // just reported.
                    this._transferredBytes = transferredBytes;

                    this.Calculate(newTransferredBytes);
                }
                else
                {
                    logger.Warn("调用异常：刷新已经传输的字节数，传递的参数值必须比之前的值大！");
                }
            }
            catch (Exception e)
            {
                logger.Error("刷新传输字节数发生错误：", e);
            }
            finally
            {
                Monitor.Exit(this.locker4Cal);
            }
        }

        /// <summary>
        /// 速度（单位：字节/秒）
        /// </summary>
        public long Speed
        {
            get { return _speed; }
        }

        /// <summary>
        /// 剩余时间（单位：秒）
        /// </summary>
        public long RemainTime
        {
            get { return _remainTime; }
        }

        /// <summary>
        /// 格式化之后的速度描述
        /// </summary>
        public string Speed2Show
        {
            get { return FormatSpeed(this._speed); }
        }

        /// <summary>
        /// 格式化之后的剩余时间描述
        /// </summary>
        public string RemainTime2Show
        {
            get { return this.FormatRemainTime(this._remainTime); }
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="newTransferredBytes"></param>
        private void Calculate(long newTransferredBytes)
        {
            endTime = Environment.TickCount;
            // Time since the previous report is counted even when no speed is computed, so short
            // gaps add up until the window is reached.
            this.time4HasCosted += endTime - startTime;
            this.length4HasReaded += newTransferredBytes;

            //当读取的数据块达到DefaultTimeInterval2Calculate个毫秒，计算一次速度
            if (this.time4HasCosted >= DefaultTimeInterval2Calculate)
            {
                //计算当前速度
                _speed = (long)(Math.Round(((decimal)length4HasReaded / (decimal)time4HasCosted), 4) * 1000);
                // Speed is bytes per millisecond times 1000: 500,000 bytes over 100 ms is
                // 5,000,000 B/s. A zero result is raised to 1 so the remaining-time division
                // cannot divide by zero. With 20,000,000 bytes in total and 5,000,000 done,
                // 15,000,000 / 5,000,000 leaves 3 s.
                if (_speed == 0)
                {
                    _speed = 1;
                }
                //计算预估剩余时间
                _remainTime = (this._totalBytes - this._transferredBytes) / _speed;

                //重置计量器
                time4HasCosted = 0;
                length4HasReaded = 0;
            }

            // Restarting the clock on every report makes each increment measure only the time
            // between consecutive reports.
            startTime = Environment.TickCount;
        }

        /// <summary>
        /// 格式化速度
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        private string FormatSpeed(long speed)
        {
            string result;
            // Example: 5,000,000 B/s is at least 1 MiB/s and shows as 4.77M/s, while 512,000 B/s
            // shows as 500K/s.
            if (speed / 1048576 > 0)
            {
                result = Math.Round(((decimal)speed / 1048576), 2).ToString() + "M/s";
            }
            else
            {
                result = Math.Round(((decimal)speed / 1024), 2).ToString() + "K/s";
            }
            return result;
        }

        /// <summary>
        /// 格式化剩余时间
        /// </summary>
        /// <param name="remainTime"></param>
        /// <returns></returns>
        private string FormatRemainTime(long remainTime)
        {
            string result;
            // The largest whole unit wins, rounded to two decimals: 5400 s shows as 1.5 with the
            // hour suffix, 45 s as 45 with the seconds suffix, and 0 as "--".
            if (remainTime / 86400 > 0)
            {
                result = Math.Round(((decimal)remainTime / 86400), 2).ToString() + "天";
            }
            else if (remainTime / 3600 > 0)
            {
                result = Math.Round(((decimal)remainTime / 3600), 2).ToString() + "小时";
            }
            else if (remainTime / 60 > 0)
            {
                result = Math.Round(((decimal)remainTime / 60), 2).ToString() + "分";
            }
            else if (remainTime == 0)
            {
                result = "--";
            }
            else
            {
                //秒级最细粒度
                result = remainTime.ToString() + "秒";
            }
            return result;
        }
    }
}
