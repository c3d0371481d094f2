namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 分块信息模型
    /// </summary>
    internal class HWChunk
    {
        /// <summary>
        /// 块序号
        /// </summary>
        public long idx { get; set; }

        /// <summary>
        /// 文件块版本号
        /// </summary>
        public long v { get; set; }

        /// <summary>
        /// 引用计数
        /// </summary>
        public int iref { get; set; }

        /// <summary>
        /// 分块指纹
        /// </summary>
        public string cfp { get; set; }
    }
}
