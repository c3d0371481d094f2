/*
 * Bundles a failed upload's file id, uid, failure level, message and HWFileSyncFault with the
 * handler to notify. callback() forwards all five values to doAfterFailed synchronously and
 * returns nothing.
 */
using JalviRix.core.sync.constant;
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于上传同步的文件失败后，产品层需要调用的处理动作的方式是回调，回调函数类型。
    /// 采用回调方式比事件更加轻量，避免事件调用服务类库的方法直接改变动画效果等问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4UploadFailed : ICallback
    {
        public CallbackObj4UploadFailed(string fileId, string uid, HWFailureLevel failureLevel, string message,HWFileSyncFault fileSyncFault
            , HWFileSyncCallback.DoAfterFailedUpload doAfterFailed)
        {
            this.fileId = fileId;
            this.uid = uid;
            this.failureLevel = failureLevel;
            this.message = message;
            // The fault is always stored and passed explicitly, so the delegate's default of
            // HWFileSyncFault.Unknown applies only if the caller passes that value here.
            this.fileSyncFault = fileSyncFault;
            this.doAfterFailed = doAfterFailed;
        }

        private string fileId { get; set; }

        private string uid { get; set; }

        private string message { get; set; }

        private HWFailureLevel failureLevel { get; set; }

        private HWFileSyncFault fileSyncFault { get; set; }

        private HWFileSyncCallback.DoAfterFailedUpload doAfterFailed { get; set; }

        public void callback()
        {
            doAfterFailed.Invoke(fileId, uid, failureLevel, message, fileSyncFault);
        }
    }
}
