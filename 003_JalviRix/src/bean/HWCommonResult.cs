using JalviRix.core.upload;
using Qiniu.RPC;
using RestSharp;

namespace JalviRix.bean
{
    /// <summary>
    /// 通用返回结果类
    /// </summary>
    class HWCommonResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool success { get; set; }

        /// <summary>
        /// （失败时）失败原因
        /// </summary>
        public string msg { get; set; }
    }
}
