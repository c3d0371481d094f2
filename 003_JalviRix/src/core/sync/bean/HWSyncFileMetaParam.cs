/*
 * Extends the basic file metadata with handlers for changes during upload and download, and keeps
 * the base's non-expiring lease so the object stays reachable through a proxy.
 */
using JalviRix.core.sync.handler;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件元信息参数
    /// </summary>
    internal class HWSyncFileMetaParam : HWSyncFileBasicMeta
    {
        /// <summary>
        /// 上传过程中的变化处理器
        /// </summary>
        public HWFileUploadChangeHandler fileUploadChangeHandler { get; set; }

        /// <summary>
        /// 下载过程中的变化处理器
        /// </summary>
        public HWFileDownChangeHandler fileDownChangeHandler { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
