namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 服务端文件最新版本引用
    /// </summary>
    internal class HWServerFileVersionLatestReference
    {
        /// <summary>
        /// 文件数据存储目标的文件全路径（最新版本的整体文件）
        /// </summary>
        public string targetKey { get; set; }

        /// <summary>
        /// 文件刷新后的最新版本号
        /// </summary>
        public long version { get; set; }

        /// <summary>
        /// 文件指纹计算方式：服务端"文件同步API客户端"默认的指纹计算实现为：FILE_FPRINT_CAL_4_detail
        /// </summary>
        public string fpCalculator { get; set; }

        /// <summary>
        /// 文件指纹：与file.fpCalculator相对应的文件指纹
        /// </summary>
        public string ffp { get; set; }
    }
}
