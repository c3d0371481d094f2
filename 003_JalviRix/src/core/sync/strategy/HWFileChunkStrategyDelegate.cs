using JalviRix.core.sync.bean;

namespace JalviRix.core.sync.strategy
{
    /// <summary>
    /// 文件分块策略的委托类
    /// </summary>
    internal class HWFileChunkStrategyDelegate
    {
        /// <summary>
        /// 文件分块策略的委托类
        /// <para> <see cref="HWFileChunkStrategyCache"/> </para>
        /// 定义文件后缀-文件块大小的缓存
        /// </summary>
        public delegate HWFileChunkStrategy GetChunkStrategy(string extension);
    }
}
