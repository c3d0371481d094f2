/*
 * Minimal owner record: a user id and a file id.
 */
namespace JalviRix.core.sync.bean
{
    internal class HWSyncFileOwnerSimpleInfo
    {
        public string uid { get; set; }
        /// <summary>
        /// 中央文件系统返回的文件指纹
        /// </summary> 
        public string fileId { get; set; }
    }
}
