/*
 * Uploads one local file to Qiniu cloud storage through the SDK's resumable put and feeds one
 * QiNiuFileUploadResult object to the caller's progress reporter. The method builds that object
 * and wires the SDK's progress and finish events to update and report it. It then checks the
 * network connection up to three times before it starts the put. The same object is changed and
 * reported again on each event, so a receiver that keeps the reference sees later values. Nothing
 * is returned, so the outcome shows only in the reports and the log.
 */
using System;
using System.Threading;
using log4net;
using System.Reflection;
using JalviRix.bean;
using JalviRix.common;
using Qiniu.IO.Resumable;
using Qiniu.RPC;

namespace JalviRix.core.upload
{
	internal class FileUploader
	{
		/// <summary>
		/// Logger named after this class: in a static field initializer, GetCurrentMethod returns
		/// the type's static constructor, whose DeclaringType is FileUploader.
		/// </summary>
		private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public const int maxRetryTimes_request = 3;
		
		public FileUploader()
		{
		}
		
        /// <summary>
        /// 分块上传文件
        /// </summary>
        /// <param name="upToken"></param>
        /// <param name="key"></param>
        /// <param name="fname"></param>
        public static void ResumablePutFile2QiNiu(string upToken, string key, string fname, IProgress<QiNiuFileUploadResult> progress, CancellationToken cancel) {
            log.Debug("1ResumablePutFile2QiNiu程序开始运行，线程ID：" + System.Threading.Thread.CurrentThread.ManagedThreadId);

            QiNiuFileUploadResult fileUploadResult = new QiNiuFileUploadResult();
            fileUploadResult.filename = fname;
            fileUploadResult.key = key;
            fileUploadResult.isFinished = false;
            fileUploadResult.progress = 0;
            fileUploadResult.callRet = null;
            fileUploadResult.message = "准备上传...";

            // The first argument is 4 * 1024 * 1024 = 4,194,304 bytes; TryTimes is then assigned 3
            // again explicitly.
            var setting = new Settings(4 * 1024 * 1024, 3);
            setting.TryTimes = 3;//默认尝试3次

            var extra = new ResumablePutExtra(); 
            extra.Notify += new EventHandler<PutNotifyEvent>(showNotify); 
            extra.NotifyErr += new EventHandler<PutNotifyErrorEvent>(showNotifyErr); 

            var client = new ResumablePut(setting, extra); 
            // p is a fraction from the SDK, so p = 0.25 is logged and shown as 25%. After
            // reporting, a requested cancellation throws OperationCanceledException from inside
            // this handler, so it surfaces wherever the SDK raises Progress.
            client.Progress += (float p) =>
            {
                log.Debug("当前进度:" + (p * 100) + "%");//上传进度数值，为浮点小数
                fileUploadResult.progress = p;
                fileUploadResult.message = "文件" + fname + "上传中...进度：" + (p * 100) + "%";
                if (progress != null)
                    progress.Report(fileUploadResult);
                if (cancel.IsCancellationRequested) {
                    cancel.ThrowIfCancellationRequested();
                }
                
            };
            // Marks the shared result finished and keeps the raw CallRet, so the receiver can read
            // the response or the exception; the result is reported whether the put succeeded or
            // not.
            client.PutFinished += (object o, CallRet ret) =>
                {
                    fileUploadResult.isFinished = true;
                    fileUploadResult.callRet = ret;
                    if (ret.OK)
                    {
                        log.Debug("上传成功,响应体为:" + ret.Response);
                        fileUploadResult.message = "文件" + fname + "上传完成";
                    }
                    else
                    {
                        log.Error("上传失败,响应体为:" + ret.Response);
                        log.Error("上传失败,异常为：" + ret.Exception);

                        fileUploadResult.message = "文件" + fname + "上传失败！" + ret.Exception;
                    }
                    if (progress != null)
                        progress.Report(fileUploadResult);
                };

            bool netConnectState = false;
            // Waits i seconds after the i-th failed check: 1, 2, then 3 seconds. Three failures
            // therefore cost about 6 seconds before giving up, because the loop also sleeps after
            // the last failure.
            for (int i = 1; i <= maxRetryTimes_request; i++) {
                netConnectState = HWNetUtil.isConnected();
                if (netConnectState) {
                    log.Debug("第" + i + "次检查网络连接成功了，开始下载。");
                    break;
                }
                log.Error(
                    "第" + i + "次请求失败，休眠" + i + "秒后继续重试。"
                );
                System.Threading.Thread.Sleep(i * 1000);
            }
            if (!netConnectState) {
                log.Error("尝试了指定次数后还是不成功，提示用户网络错误！");

                fileUploadResult.isFinished = true;
                fileUploadResult.message = "网络错误，请检查你的网络！";
                if (progress != null)
                    progress.Report(fileUploadResult);
                return;
            }

            // Reached only after a successful connectivity check; a failed check has already
            // reported the result as finished with a network error message.
            client.PutFile(upToken, fname, key);
        }

        private static void showNotifyErr(object sender, PutNotifyErrorEvent e){
            log.Error("上传发生异常*:" + e.Error);
        }

        private static void showNotify(object sender, PutNotifyEvent e){
            log.Error("上传中*BlkIdx:" + e.BlkIdx);
        }
	}
}
