/*
 * Uploads a local file to Qiniu storage with the SDK's resumable put and returns the hash from
 * Qiniu's JSON reply. Upload checks the inputs and the network connection, then configures the
 * put. It turns the fractional progress into a percentage, a byte estimate, speed and remaining
 * time on one shared HWFileUploadProgress. The finish event fills in the result and the final
 * report. The return value of PutFile is then checked again, and a refused put becomes an
 * exception. All per-call state lives in locals, so the singleton instance can be shared.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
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
    /// <summary>
    /// 七牛文件上传器
    /// </summary>
 	internal class HWFileUploader4QiNiuCloud:IHWFileUploader
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static HWFileUploader4QiNiuCloud instance = new HWFileUploader4QiNiuCloud();

        //最大重试连接次数
        private const int maxRetryTimes_request = 3;

        private HWFileUploader4QiNiuCloud() { }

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
            // Returned with success false when the connectivity check fails.
            fileUploadResult.success = false;

            HWFileUploadProgress fileUploadProgress = new HWFileUploadProgress();
            fileUploadProgress.Key = key;
            fileUploadProgress.IsFinished = false;
            fileUploadProgress.ProgressPercentage = 0;
            fileUploadProgress.Message = "准备上传...";
            fileUploadProgress.IsSuccess = false;
            try {
                // These are the same rules as CheckParameters in the other uploaders, done inline.
                // Unlike there, Filename is set only after the network check, and nothing is
                // reported at this point.
                if (String.IsNullOrEmpty(upToken) || String.IsNullOrEmpty(key) || String.IsNullOrEmpty(fileFullPath)) {
                    throw new Exception("存在无效参数，fileResourceURL、key和fileFullPath都必须是有效值。");
                }
                if (!File.Exists(fileFullPath)) {
                    throw new Exception("待上传的文件【" + fileFullPath + "】不存在！");
                }
                FileInfo fileInfo = new FileInfo(fileFullPath);
                if (fileInfo.Length == 0) {
                    throw new Exception("待上传的文件【" + fileFullPath + "】大小为0，禁止上传！");
                }
                //检查网络连接是否正常，如果网络异常先返回客户端提示网络异常，不再往下走
                bool netConnectState = false;
                // Sleeps 1, 2, then 3 seconds after each failed check, about 6 seconds in all
                // before giving up.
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
                    return fileUploadResult;
                }

                //校验完毕，开始上传
                fileUploadProgress.Filename = Path.GetFileName(fileFullPath);
                // The first argument is 4 * 1024 * 1024 = 4,194,304 bytes; TryTimes is then
                // reassigned to 3.
                var setting = new Settings(4 * 1024 * 1024, 3);
                setting.TryTimes = 3;//默认尝试3次

                var extra = new ResumablePutExtra(); 
                // Block and error notifications are only logged, never passed to the caller's
                // reporter.
                extra.Notify += (sender, e) => {
                    logger.Info("上传中*BlkIdx:" + e.BlkIdx);
                };

                extra.NotifyErr += (sender, e) => {
                    logger.Error("上传发生异常*:" + e.Error);
                };

                var client = new ResumablePut(setting, extra); 
                long fileLength = new FileInfo(fileFullPath).Length;
                //将进度报告器和实际的进度计算适配起来
                HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(fileLength);
                client.Progress += (float p) => {
                    logger.Debug("当前进度:" + (p * 100) + "%");//上传进度数值，为浮点小数
                    // p is a fraction and the cast truncates, so p = 0.999 shows 99, not 100.
                    fileUploadProgress.ProgressPercentage = (int)(p * 100);
                    fileUploadProgress.Message = "文件【" + fileFullPath + "】上传中...进度：" + (p * 100) + "%";
                    //以下属性是为了计算下载速度和剩余时间添加的，主要是为上层提供展示方便
                    long currentTransferBytes = (long)(fileLength * p);
                    ioProgressCalculator.RefreshTransferredBytes(currentTransferBytes);
                    fileUploadProgress.Speed = ioProgressCalculator.Speed;
                    fileUploadProgress.Speed2Show = ioProgressCalculator.Speed2Show;
                    fileUploadProgress.RemainTime = ioProgressCalculator.RemainTime;
                    fileUploadProgress.RemainTime2Show = ioProgressCalculator.RemainTime2Show;
                    //将进度上抛给上层
                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    //检查是否被用户取消
                    if (cancel.IsCancellationRequested){
                        fileUploadProgress.IsFinished = true;
                        fileUploadProgress.IsSuccess = false;
                        HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                        cancel.ThrowIfCancellationRequested();
                    }
                
                };

                // On success, the handler parses Qiniu's JSON reply for the hash and fills both
                // the progress and the result; on failure, only the progress message changes.
                client.PutFinished += (object o, CallRet ret) =>
                {
                    fileUploadProgress.IsFinished = true;
                    if (ret.OK) {
                        fileUploadProgress.IsSuccess = true;
                        QiNiuFileUploadResponse response = HWJsonUtil.Deserialize<QiNiuFileUploadResponse>(ret.Response);
                        fileUploadProgress.Hash = response.hash;
                        logger.Debug("上传成功,响应体为:" + ret.Response);
                        fileUploadProgress.Message = "文件【" + fileFullPath + "】上传完成";
                        fileUploadResult.success = true;
                        fileUploadResult.hash = response.hash;
                        fileUploadResult.fingerprint = response.hash;
                    } else {
                        logger.Error("上传失败,响应体为:" + ret.Response);
                        logger.Error("上传失败,异常为：" + ret.Exception);
                        fileUploadProgress.Message = "文件【" + fileFullPath + "】上传失败！" + ret.Exception;
                    }
                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                };

                // The returned CallRet is checked separately from PutFinished, so the outcome here
                // does not depend on that event having fired.
                CallRet callRet = client.PutFile(upToken, fileFullPath, key);
                // A refused or failed put has already been reported by PutFinished; the caller
                // gets it as an exception, as from the other uploaders.
                if (!callRet.OK) {
                    throw new Exception("七牛返回状态码【" + (int)callRet.StatusCode + "】：" + (callRet.Exception != null ? callRet.Exception.Message : callRet.Response), callRet.Exception);
                }
                // Parses the reply again, so hash and fingerprint are set here even if the finish
                // handler has already set them.
                QiNiuFileUploadResponse qiNiuFileUploadResponse = HWJsonUtil.Deserialize<QiNiuFileUploadResponse>(callRet.Response);
                fileUploadResult.success = true;
                fileUploadResult.hash = qiNiuFileUploadResponse.hash;
                fileUploadResult.fingerprint = qiNiuFileUploadResponse.hash;                
                return fileUploadResult;
            } catch (Exception ex) {
                // Logs the error, marks the progress finished with the failure message, reports
                // it, and rethrows.
                logger.Error("发生异常：", ex);
                fileUploadProgress.IsFinished = true;
                fileUploadProgress.Message = "上传失败：" + ex.Message;
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                throw ex;
            }
        }
        #endregion
                
        /// <summary>
        /// 获取当前文件流式上传的对象实例
        /// </summary>
        /// <returns></returns>
        public static HWFileUploader4QiNiuCloud GetInstance() {
            return instance;
        }
        
    }//end class
}//end namesapce
