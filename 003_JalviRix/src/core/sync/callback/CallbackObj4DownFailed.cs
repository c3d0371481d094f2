/*
 * Carries the outcome of a failed download (file id, uid, version, failure level and message)
 * together with the handler to notify. Unlike the token callbacks it yields no result. callback()
 * simply forwards the stored values to doAfterFailed, synchronously, on whichever thread calls it.
 */
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于下载同步的文件失败后，产品层需要调用的处理动作的方式是回调，回调函数类型。
    /// 采用回调方式比事件更加轻量，避免事件调用服务类库的方法直接改变动画效果等问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4DownFailed : ICallback
    {
        public CallbackObj4DownFailed(string fileId, string uid, long version, HWFailureLevel failureLevel, string message, HWFileSyncCallback.DoAfterFailedDown doAfterFailed)
        {
            this.fileId = fileId;
            this.uid = uid;
            this.version = version;
            this.failureLevel = failureLevel;
            this.message = message;
            this.doAfterFailed = doAfterFailed;
        }

        private string fileId { get; set; }

        private string uid { get; set; }

        private long version { get; set; }

        private string message { get; set; }

        private HWFailureLevel failureLevel { get; set; }

        private HWFileSyncCallback.DoAfterFailedDown doAfterFailed { get; set; }

        public void callback()
        {
            doAfterFailed.Invoke(fileId, uid, version, failureLevel, message);
        }
    }
}
