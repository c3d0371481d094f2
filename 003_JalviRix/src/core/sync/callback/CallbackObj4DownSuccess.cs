/*
 * Captures a successful download's file id, uid and version, plus the handler to run. callback()
 * passes them to that handler on the calling thread. Nothing is stored or returned, and a null
 * handler makes callback() throw.
 */
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于下载同步的文件成功后，产品层需要调用的处理动作的方式是回调，回调函数类型。
    /// 采用回调方式比事件更加轻量，避免事件调用服务类库的方法直接改变动画效果等问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4DownSuccess :ICallback
    {
        public CallbackObj4DownSuccess(string fileId, string uid, long version, HWFileSyncCallback.DoAfterSuccessDown doAffterSuccess)
        {
            this.fileId = fileId;
            this.uid = uid;
            this.version = version;
            this.doAffterSuccess = doAffterSuccess;
        }

        private string fileId { get; set; }

        private string uid { get; set; }

        private long version { get; set; }

        private HWFileSyncCallback.DoAfterSuccessDown doAffterSuccess { get; set; }

        public void callback()
        {
            doAffterSuccess.Invoke(fileId, uid, version);
        }
    }
}
