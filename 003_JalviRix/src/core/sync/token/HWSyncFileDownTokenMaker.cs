/*
 * Holds the delegates a download uses to get the SFV LR token, the SFV download token, chunk
 * download tokens and the CDN status. Callers assign the public fields; an unassigned field stays
 * null and throws when invoked.
 */
using JalviRix.core.sync.strategy;

namespace JalviRix.core.sync.token
{
    /// <summary>
    /// 文件下载同步token制作类
    /// </summary>
    internal class HWSyncFileDownTokenMaker : System.MarshalByRefObject
    {
        /// <summary>
        /// 获取SFV文件LR的token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplySFVLRGetToken ApplySFVLRGetToken;

        /// <summary>
        /// 申请下载SFV文件的token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplySFVDownToken ApplySFVDownToken;

        /// <summary>
        /// 下载文件块的token的委托类
        /// </summary>
        public HWSyncFileTokenDelegate.ApplyFileChunkDownToken ApplyChunkDownToken;

        /// <summary>
        /// 获取文件的CDN状态
        /// </summary>
        public HWSyncFileCDNStrategyDelegate.GetCDNStatusDelegate GetCDNStatus;

        /// <summary>
        /// Returning null gives an infinite remoting lease, so the proxy for this object never
        /// expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
