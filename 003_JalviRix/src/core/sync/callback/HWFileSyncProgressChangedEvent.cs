/*
 * Exposes two shared Progress objects, one for uploads and one for downloads, whose handlers
 * forward each progress snapshot to a business handler. The handler is fetched from the current
 * AppDomain's data under "fileSyncBusinessHandler" and paired with the snapshot in a
 * ReportProgressObj. That object's Report then runs inside the default AppDomain. Any failure in
 * this chain, including a missing handler, is logged and not passed back to the code that reports
 * progress.
 */
using JalviRix.common;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.handler;
using log4net;
using System;
using System.Reflection;
using System.Threading;


namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 
    /// 警告：作为系统内部使用功能，慎重改变方法的原有实现！
    /// </summary>
    internal class HWFileSyncProgressChangedEvent
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Progress&lt;T&gt; captures the synchronization context current at construction, which is
        /// when the static initializer runs; without one, handlers run on thread-pool threads.
        /// </summary>
        private static Progress<HWSyncFileSumInfo> _Progress4Upload =
            new Progress<HWSyncFileSumInfo>();

        private static Progress<HWSyncFileSumInfo> _Progress4Down =
            new Progress<HWSyncFileSumInfo>();


        static HWFileSyncProgressChangedEvent()
        {
            _Progress4Upload.ProgressChanged += (object sender, HWSyncFileSumInfo syncSumProgress) =>
            {
                try
                {
                    IHWFileSyncBusinessHandler fileSyncBusinessHandler = (IHWFileSyncBusinessHandler)AppDomain.CurrentDomain.GetData("fileSyncBusinessHandler");
                    ReportProgressObj obj = new ReportProgressObj(syncSumProgress, fileSyncBusinessHandler.ReportUploadProgress);
                    // DoCallBack runs the delegate in the default domain, so its target must cross
                    // the domain boundary; that is why ReportProgressObj is serializable.
                    AppDomainHelper.DefaultAppDomain.DoCallBack(obj.Report);

                    logger.Debug("触发了上传进度改变事件，线程ID：" + Thread.CurrentThread.ManagedThreadId.ToString());

                }
                catch (Exception e)
                {
                    logger.Error("汇报上传进度发生异常:", e);
                }
            };

            _Progress4Down.ProgressChanged += (object sender, HWSyncFileSumInfo syncSumProgress) =>
            {
                try
                {
                    IHWFileSyncBusinessHandler fileSyncBusinessHandler = (IHWFileSyncBusinessHandler)AppDomain.CurrentDomain.GetData("fileSyncBusinessHandler");
                    ReportProgressObj obj = new ReportProgressObj(syncSumProgress, fileSyncBusinessHandler.ReportDownProgress);
                    AppDomainHelper.DefaultAppDomain.DoCallBack(obj.Report);

                    logger.Debug("触发了下载进度改变事件，线程ID：" + Thread.CurrentThread.ManagedThreadId.ToString());
                }
                catch (Exception e)
                {
                    logger.Error("汇报下载进度发生异常:", e);
                }
            };
        }

        public static Progress<HWSyncFileSumInfo> Progress4Upload
        {
            get { return _Progress4Upload; }
        }

        public static Progress<HWSyncFileSumInfo> Progress4Down
        {
            get { return _Progress4Down; }
        }
    }

    /// <summary>
    /// Copied by value into the default AppDomain; the snapshot, being a MarshalByRefObject,
    /// travels as a proxy to the calling domain.
    /// </summary>
    [Serializable]
    internal class ReportProgressObj
    {
        public ReportProgressObj(HWSyncFileSumInfo syncFileSumInfo, HWFileSyncCallback.ReportProgress reportProgress)
        {
            this.syncFileSumInfo = syncFileSumInfo;
            this.reportProgress = reportProgress;
        }

        private HWSyncFileSumInfo syncFileSumInfo { get; set; }

        private HWFileSyncCallback.ReportProgress reportProgress { get; set; }

        public void Report()
        {
            reportProgress(syncFileSumInfo);
        }
    }
}
