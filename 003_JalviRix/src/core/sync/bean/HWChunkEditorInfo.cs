namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// The same shape serves both the creator and the last modifier of a version; time is a long
    /// and this class does not fix its unit.
    /// </summary>
    internal class HWChunkEditorInfo
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string uid { get; set; }

        /// <summary>
        /// 身份鉴权的时间戳
        /// </summary>
        public long time { get; set; }
        /// <summary>
        /// 客户端名称
        /// </summary>
        public string cName { get; set; }
        /// <summary>
        /// 客户端地址
        /// </summary>
        public string lip { get; set; }
        /// <summary>
        /// 客户端硬件码
        /// </summary>
        public string hwc { get; set; }
        /// <summary>
        /// 备注说明
        /// </summary>
        public string comment { get; set; }
    }
}
