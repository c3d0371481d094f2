/*
 * Sync-token result for attachments that adds a public-read flag; like its base, it stays alive
 * indefinitely when used across AppDomains.
 */
namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 附件上传token申请结果
    /// </summary> 
    public class HWAttachUploadTokenApplyResult : HWFileSyncTokenApplyResult
    {
        /// <summary>
        /// 公开读：是否开启附件的公开读
        /// </summary> 
        public bool publicRead { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
