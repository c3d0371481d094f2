/*
 * Holds what a download change is handled with: a download token maker, a download callback and a
 * CancellationTokenSource kept so it can be read back later. As a MarshalByRefObject it is used
 * across application domains through a proxy, not copied.
 */
using JalviRix.core.sync.callback;
using JalviRix.core.sync.token;
using System;
using System.Threading;

namespace JalviRix.core.sync.handler
{
    /// <summary>
    /// 文件下载发生变化后的处理对象
    /// </summary>
    internal class HWFileDownChangeHandler: MarshalByRefObject
    {
        /// <summary>
        /// 文件下载Token制造器
        /// </summary>
        public HWSyncFileDownTokenMaker syncFileDownTokenMaker { get; set; }

        /// <summary>
        /// 文件下载后的回调处理对象
        /// </summary>
        public HWDownCallback downCallback { get; set; }

        /// <summary>
        /// 当前下载超时Token源对象
        /// 因为当前客户端可被多个对象克隆且运行，所以通过缓存增加获取功能。
        /// </summary>
        public CancellationTokenSource cancellationTokenSource { get; set; }


        #region 覆盖基类的无限生命时间--使用代理【此处是服务器端进程】则需要重写基类InitializeLifetimeService()方法，实现永久生存期，否则代理调用时服务器进程会出现“因使用时间长而丢失链接的异常”！

        /// <summary>
        /// 重写基类的InitializeLifetimeService()方法，实现永久生存期，否则代理调用时服务器进程会出现“因使用时间长而丢失链接的异常”！
        /// 
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // A null lease gives the remoting object an unlimited lifetime, so it does not expire
            // after a period without calls.
            return null;
        }
        #endregion
    }
}
