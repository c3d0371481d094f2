/*
 * Uploads a local file by HTTP POST to a URL passed in as the upload token, then reads the
 * server's JSON reply as the result. Upload checks the inputs and the network connection, then
 * starts a WebClient multipart upload under a private synchronization context that runs its events
 * inline. It blocks until the response arrives. Progress events update one shared
 * HWFileUploadProgress with percentage, speed and remaining time and forward it to the caller's
 * reporter. Cancellation is wired both through the token registration and from inside the progress
 * handler.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.core.common;
using JalviRix.core.upload.util;
using log4net;
using Qiniu.IO.Resumable;
using Qiniu.RPC;
using RestSharp;

namespace JalviRix.core.upload
{
	internal class HWFileUploader4GaltariaCloud:IHWFileUploader
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static HWFileUploader4GaltariaCloud instance = new HWFileUploader4GaltariaCloud();

        //最大重试连接次数
        private const int maxRetryTimes_request = 3;

        private HWFileUploader4GaltariaCloud() { }
        
        #region 继承方法          
        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="upToken"></param>
        /// <param name="key"></param>
        /// <param name="fileFullPath"></param>
        /// <param name="progress"></param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        public HWFileUploadResult Upload(string upToken, string key, string fileFullPath, IProgress<HWFileUploadProgress> progress, CancellationToken cancel)
        {
            HWFileUploadResult fileUploadResult = new HWFileUploadResult();
            // Stays false only until it is replaced wholesale by the deserialized server reply.
            fileUploadResult.success = false;

            HWFileUploadProgress fileUploadProgress = new HWFileUploadProgress();
            fileUploadProgress.IsFinished = false;
            fileUploadProgress.Key = key;
            fileUploadProgress.Message = "即将上传...";
            fileUploadProgress.ProgressPercentage = 0;
            fileUploadProgress.Hash = "";
            fileUploadProgress.IsFinished = false;
            fileUploadProgress.IsSuccess = false;            
            try {
                //1、检查参数
                CheckParameters(upToken, key, fileFullPath, fileUploadProgress, progress);

                //2、检查网络连接是否正常，如果网络异常先返回客户端提示网络异常，不再往下走
                bool netConnectState = false;
                for (int i = 1; i <= maxRetryTimes_request; i++) {
                    netConnectState = HWNetUtil.isConnected();
                    if (netConnectState) {
                        logger.Debug("第" + i + "次检查网络连接成功了，开始上传。");
                        break;
                    }
                    logger.Error(
                        "第" + i + "次请求失败，休眠" + i + "秒后继续重试。"
                    );
                    System.Threading.Thread.Sleep(i * 1000);
                }
                if (!netConnectState) {
                    logger.Error("尝试了指定次数后还是不成功，提示用户网络错误！");
                    fileUploadProgress.IsFinished = true;
                    fileUploadProgress.Message = "网络错误，请检查你的网络！";
                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    // On network failure this uploader returns null rather than a result object,
                    // so callers must test for null before reading success.
                    return null;
                }

                //3、校验完毕，开始上传
                long fileLength = new FileInfo(fileFullPath).Length;
                //将进度报告器和实际的进度计算适配起来
                HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(fileLength);
                // Disposed by the using block around the wait below, once the response or failure
                // arrives.
                WebClient webClient = new WebClient();
                // Each event refreshes the calculator with the cumulative BytesSent and reports.
                // On cancellation it reports a finished "cancelled" state and asks WebClient to
                // abort, which ends the wait below with an exception.
                webClient.UploadProgressChanged += (sender, e) =>
                {
                    fileUploadProgress.Message = "上传中...";
                    fileUploadProgress.ProgressPercentage = e.ProgressPercentage;
                    //以下属性是为了计算下载速度和剩余时间添加的，主要是为上层提供展示方便
                    ioProgressCalculator.RefreshTransferredBytes(e.BytesSent);
                    fileUploadProgress.Speed = ioProgressCalculator.Speed;
                    fileUploadProgress.Speed2Show = ioProgressCalculator.Speed2Show;
                    fileUploadProgress.RemainTime = ioProgressCalculator.RemainTime;
                    fileUploadProgress.RemainTime2Show = ioProgressCalculator.RemainTime2Show;
                    //将进度上抛给上层
                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    //检查是否被用户取消
                    if (cancel.IsCancellationRequested) {
                        fileUploadProgress.Message = "上传操作被取消";
                        fileUploadProgress.IsFinished = true;
                        HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                        webClient.CancelAsync();
                    }
                };
                string url = upToken;
                // UploadFileTaskAsync with "POST" sends the file as multipart/form-data, raising the
                // progress as bytes go; the wait ends once the response body has been read, or
                // when the token cancels the upload. WebClient posts its events to the context it
                // starts in: under HWInlineSynchronizationContext they run in order, before the end,
                // and never wait for a caller's UI thread that is blocked here.
                byte[] responseArray;
                // Saved so that the finally block restores the caller's context even if starting
                // the upload throws.
                SynchronizationContext callerContext = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new HWInlineSynchronizationContext());
                System.Threading.Tasks.Task<byte[]> uploadTask;
                try {
                    uploadTask = webClient.UploadFileTaskAsync(new Uri(url), "POST", fileFullPath);
                } finally {
                    SynchronizationContext.SetSynchronizationContext(callerContext);
                }
                using (webClient)
                using (cancel.Register(webClient.CancelAsync)) {
                    // Blocks the calling thread. GetResult rethrows a failed or cancelled upload
                    // as an exception, which reaches the catch below.
                    responseArray = uploadTask.GetAwaiter().GetResult();
                }
                // The whole reply must be UTF-8 JSON shaped like HWFileUploadResult; its success,
                // message and hash replace the local defaults.
                fileUploadResult = HWJsonUtil.Deserialize<HWFileUploadResult>(Encoding.UTF8.GetString(responseArray));
                // The final report follows the server's success flag.
                fileUploadProgress.Message = fileUploadResult.success ? "上传成功" : "上传失败：" + fileUploadResult.message;
                fileUploadProgress.IsFinished = true;
                fileUploadProgress.IsSuccess = fileUploadResult.success;
                // Set to 100 whichever way the server answered.
                fileUploadProgress.ProgressPercentage = 100;
                fileUploadProgress.Hash = fileUploadResult.hash;
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                return fileUploadResult;
            } catch (Exception ex) {
                // Logs the error, marks the progress finished with the exception message, reports
                // it, then rethrows, so the caller gets both a final report and the exception.
                logger.Error("上传失败：", ex);
                fileUploadProgress.Message = "上传失败：" + ex.Message;
                fileUploadProgress.IsFinished = true;
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                throw ex;
            }
        }
        #endregion


        /// <summary>
        /// 获取当前文件流式上传的对象实例
        /// </summary>
        /// <returns></returns>
        public static HWFileUploader4GaltariaCloud GetInstance() {
            return instance;
        }
        
        #region 辅助方法

        /// <summary>
        /// 检测参数是否有效
        /// </summary>
        /// <param name="upToken"></param>
        /// <param name="key"></param>
        /// <param name="fileFullPath"></param>
        /// <param name="fileUploadProgress"></param>
        /// <param name="progress"></param>
        private void CheckParameters(string upToken, string key, string fileFullPath, HWFileUploadProgress fileUploadProgress, IProgress<HWFileUploadProgress> progress) {
            string url = upToken;
            if (String.IsNullOrEmpty(url) || String.IsNullOrEmpty(key) || String.IsNullOrEmpty(fileFullPath)) {
                throw new Exception("存在无效参数，fileResourceURL、key和fileFullPath都必须是有效值。");
            }
            if (!url.ToLower().StartsWith("http://") && !url.ToLower().StartsWith("https://")) {
                throw new Exception("无效的上传token，上传到Zentrix服务器上的文件token必须是有效的以http://或者https://开头的URL地址。");
            }
            if (!File.Exists(fileFullPath)) {
                throw new Exception("待上传的文件【" + fileFullPath + "】不存在！");
            }
            FileInfo fileInfo = new FileInfo(fileFullPath);
            if (fileInfo.Length == 0) {
                throw new Exception("待上传的文件【" + fileFullPath + "】大小为0，禁止上传！");
            }
            fileUploadProgress.Filename = Path.GetFileName(fileFullPath);
            HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
        }

        /// <summary>
        /// 在投递回调的线程上立即执行回调
        /// </summary>
        private class HWInlineSynchronizationContext : SynchronizationContext {
            /// <summary>
            /// Invokes the callback at once on whatever thread posts it instead of queuing it, so
            /// callbacks run in the order they are posted.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) {
                d(state);
            }
        }
        #endregion
        
    }//end class
}//end namesapce
