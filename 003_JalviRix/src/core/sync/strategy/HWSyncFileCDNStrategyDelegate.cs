using JalviRix.core.sync.bean;

namespace JalviRix.core.sync.strategy
{
    /// <summary>
    /// 获取文件CDN状态的委托类
    /// </summary>
    internal class HWSyncFileCDNStrategyDelegate
    {
        /// <summary>
        /// 获取文件CDN状态的委托
        /// <para> <see cref="HWSyncFileCDNStrategyCache"/> </para>
        /// </summary>
        public delegate HWSyncFileCDNStatus GetCDNStatusDelegate(string hardwareCode);
    }
}
