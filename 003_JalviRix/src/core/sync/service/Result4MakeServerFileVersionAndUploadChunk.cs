using JalviRix.bean;
using JalviRix.core.sync.bean;

namespace JalviRix.core.sync.service
{
    /// <summary>
    /// 创建服务器端文件版本，并上传分片方法的返回结果类。
    /// </summary>
    internal  class Result4MakeServerFileVersionAndUploadChunk : HWCommonResult
    {
        /// <summary>
        /// 服务器端文件版本，方法调用成功的时候不为空。
        /// </summary>
        public HWServerFileVersion serverFileVersion { get; set; }
    }
}
