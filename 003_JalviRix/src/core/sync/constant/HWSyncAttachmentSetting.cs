using JalviRix.core.sync.constant;

namespace JalviRix.core.sync.constant
{
    /// <summary>
    /// 同步附件的配置
    /// </summary>
    internal class HWSyncAttachmentSetting
    {
        /// <summary>
        /// 上传附件的相对URL地址
        /// </summary>
        protected internal const string RelativeRoot = "attach";
        /// <summary>
        /// 附件数限制在5
        /// </summary>
        protected internal const int MaxAmount = 5;
        /// <summary>
        /// 单个附件的大小限制在2MB
        /// </summary>
        protected internal const long MaxSingleFileSize = 2 * 1024 * 1024L;
    }
}
