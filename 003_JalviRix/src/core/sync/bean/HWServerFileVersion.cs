namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 服务端侧的指定版本信息模型
    /// </summary>
    internal class HWServerFileVersion
    {
        /// <summary>
        /// 文件ID，服务端分配的文件唯一标识
        /// </summary>
        public string fileId { get; set; }

        /// <summary>
        /// 文件名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 文件刷新后的最新版本号
        /// </summary>
        public long version { get; set; }

        /// <summary>
        /// 文件总大小（字节）
        /// </summary>
        public long size { get; set; }

        /// <summary>
        /// 文件指纹计算方式：服务端"文件同步API客户端"默认的指纹计算实现为：FILE_FPRINT_CAL_4_detail
        /// </summary>
        public string fpCalculator { get; set; }

        /// <summary>
        /// 文件指纹：与file.fpCalculator相对应的文件指纹
        /// </summary>
        public string ffp { get; set; }

        /// <summary>
        /// 文件切块大小
        /// </summary>
        public long chunkSize { get; set; }

        /// <summary>
        /// 创建者信息
        /// </summary>
        public HWChunkEditorInfo creatorInfo { get; set; }

        /// <summary>
        /// 最后修改者信息
        /// </summary>
        public HWChunkEditorInfo lastModifierInfo { get; set; }

        /// <summary>
        /// Per-chunk records: idx is the chunk position, with its own version v and fingerprint
        /// cfp, kept separate from the whole-file ffp.
        /// </summary>
        public HWChunk[] chunks { get; set; }
    }
}
