using System;

namespace JalviRix.bean
{
    /// <summary>
    /// Both fields may be null, and the shown code sets neither.
    /// </summary>
    public class FileDownError
    {
        /// <summary>
        /// 失败原因相关的信息
        /// </summary>
        public String message { get; set; }

        /// <summary>
        /// 失败的原因：改error最终将会返回到界面
        /// </summary>
        public Exception exception { get; set; }
    }
}
