using System;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.constant;

namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 对文件同步（上传或下载）定义的回调接口的委托，调用方需要这些回调类型
    /// 否则无法注册回调函数做动画效果等。
    /// 由于采用事件方式直接调用产品线的方法，会由于软件架构的问题产生调用死锁。如在调用同步文档的线程是主线程，而采用
    /// 事件方式调用事件处理方法，会在事件方法里使用修改界面动画的方法，由于本来就是主线程调用产生的事件，又调用主线程
    /// 的方法产生死锁
    /// </summary>
    internal class HWFileSyncCallback:MarshalByRefObject
    {
        // 远程调用对象的生存期不限
        public override object InitializeLifetimeService()
        {
            // Returning null gives an infinite lease, so the remoting proxy to this object is
            // never collected while other domains still hold it.
            return null;
        }

        /// <summary>
		/// 上传成功的回调。
		/// </summary>
		/// <param name="fileId">上传的文档文档id</param>
		public delegate void DoAfterSuccessUpload(string fileId, string uid);

		/// <summary>
		/// 上传失败的回调
		/// </summary>
		/// <param name="fileId">上传的文档文档id</param>
		/// <param name="message">失败的原因</param>
		/// <param name="fileSyncFault">上传失败的类型</param>
		public delegate void DoAfterFailedUpload(string fileId, string uid,HWFailureLevel failureLevel, string message,HWFileSyncFault fileSyncFault = HWFileSyncFault.Unknown);

		/// <summary>
		/// 下载成功的回调。
		/// </summary>
		/// <param name="fileId">下载的文档文档id</param>
		public delegate void DoAfterSuccessDown(string fileId, string uid, long version);

		/// <summary>
		/// 下载失败的回调。
		/// </summary>
		/// <param name="fileId">下载的文档id</param>
		/// <param name="message">下载失败的错误信息</param>
		public delegate void DoAfterFailedDown(string fileId, string uid, long version,HWFailureLevel failureLevel, string message);


		/// <summary>
		/// 上传下载进度回调(以流的方式返回回来)
		/// </summary>
		public delegate void ReportProgress(HWSyncFileSumInfo syncFileSumInfo);
		
    }

    /// <summary>
    /// 产品层在同步文档的时候，会对上传下载结果执行回调操作，如开发动画效果等。
    /// 该类是为下载定义回调类型的实现
    /// </summary>
    internal class HWDownCallback:MarshalByRefObject
    {
        /// <summary>
		/// 下载失败的回调
		/// </summary>
		public HWFileSyncCallback.DoAfterFailedDown DoAfterFailed { get; set; }

		/// <summary>
		/// 下载成功的回调
		/// </summary>
		public HWFileSyncCallback.DoAfterSuccessDown DoAfterSuccess { get; set; }

        public override object InitializeLifetimeService()
        {
            // Infinite lease, same as HWFileSyncCallback, so cross-domain references to these
            // callbacks do not expire.
            return null;
        }
    }
}
