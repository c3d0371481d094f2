/*
 * Holds a finished upload's file id and uid together with the handler to call. callback() invokes
 * that handler synchronously with those two values and stores no result.
 */
using System;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对于上传同步的文件成功后，产品层需要调用的处理动作的方式是回调，回调函数类型。
    /// 采用回调方式比事件更加轻量，避免事件调用服务类库的方法直接改变动画效果等问题。
    /// </summary>
    [Serializable]
    internal class CallbackObj4UploadSuccess:ICallback
    {
        public CallbackObj4UploadSuccess(string fileId, string uid, HWFileSyncCallback.DoAfterSuccessUpload doAfterSuccess)
        {
            this.fileId = fileId;
            this.uid = uid;
            this.doAfterSuccess = doAfterSuccess;
        }
      

        private string fileId { get; set; }

        private string uid { get; set; }

        private HWFileSyncCallback.DoAfterSuccessUpload doAfterSuccess { get; set; }

        public void callback()
        {
            doAfterSuccess.Invoke(fileId, uid);
        }
    }
}
