/*
 * Uploads a local file to Aliyun OSS in one PutObject request, using credentials and options
 * carried in an encoded upload token. Upload checks the inputs, decodes the token and requires its
 * file key to match the requested key, then checks the network with backoff and hashes the file.
 * It builds the request metadata (optional Content-MD5 check, user metadata, optional server
 * callback headers) and streams the file. One HWFileUploadProgress object is updated through every
 * stage and passed to the caller's reporter; a failure is reported as finished before it is
 * rethrown. The singleton holds no per-call state, so each call works only on its own locals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Aliyun.OSS;
using Aliyun.OSS.Util;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.core;
using JalviRix.core.common;
using JalviRix.core.upload.util;
using log4net;

namespace JalviRix.core.upload
{
    /// <summary>
    /// 阿里云文件上传器
    /// </summary>
 	internal class HWFileUploader4Aliyun:IHWFileUploader
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created eagerly with the class and reached through GetInstance, because the constructor
        /// is private.
        /// </summary>
        private static HWFileUploader4Aliyun instance = new HWFileUploader4Aliyun();

        //最大重试连接次数
        private const int maxRetryTimes_request = 3;

        private HWFileUploader4Aliyun() { }

        /// <summary>
        /// 上传文件到阿里云存储服务器
        /// </summary>
        /// <param name="upToken">文件上传token或者阿里云的Json格式的STS认证信息</param>
        /// <param name="key">上传到阿里云后的默认文件key（不能以"/"开头和结束；按"/"将key分割为多段后，每一段中不能包含换行符、连续的"/"，并且"."不能在开头或者结尾）</param>
        /// <param name="fileFullPath">文件本地绝对路径</param>
        /// <param name="progress">上传进度跟踪器</param>
        /// <param name="cancel">上传操作取消令牌，可以通过构建CancellationTokenSource来取消上传操作。</param>
        /// <returns></returns>
        public HWFileUploadResult Upload(string upToken, string key, string fileFullPath, IProgress<HWFileUploadProgress> progress, CancellationToken cancel)
        {
            // Returned on success and on the network-failure path; every other failure leaves this
            // method as an exception instead.
            HWFileUploadResult fileUploadResult=new HWFileUploadResult();
            OssClient client=null;//存储服务操作实例

            HWFileUploadProgress fileUploadProgress=new HWFileUploadProgress();
            fileUploadProgress.IsFinished = false;
            fileUploadProgress.Key = key;           
            fileUploadProgress.Message = "即将上传...";
            fileUploadProgress.ProgressPercentage = 0;
            fileUploadProgress.Hash = "";          
            fileUploadProgress.IsFinished = false;
            fileUploadProgress.IsSuccess = false;
            // Everything below runs inside the try, so validation, token and I/O errors all reach
            // the catch. The catch reports a finished, failed progress before it rethrows.
            try {
                       
                //1、检查参数是否都有效
                CheckParameters(upToken, key, fileFullPath, fileUploadProgress, progress);

                //2、解码token，初始化配置信息
                HWOSSUploadToken token;
                // Decode signals failure by returning false. A token that does not decode, or
                // whose fk differs from key, stops the upload before any network check.
                if (!HWAliyunTokenUtil.Decode(upToken, out token)) {
                    throw new Exception("非法参数：upToken参数无效！");
                }
                if (!token.fk.Equals(key)) {
                    throw new Exception("非法参数：key参数无效！");
                }
                //3、检查网络连接是否正常，如果网络异常先返回客户端提示网络异常，不再往下走
                bool netConnectState = false;
                // Sleeps 1, 2, then 3 seconds after each failed check, so three failures wait
                // about 6 seconds in total before giving up.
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
                // This path returns a result with success false instead of throwing, so callers
                // must check success as well as catch exceptions.
                if (!netConnectState) {
                    logger.Error("尝试了指定次数后还是不成功，提示用户网络错误！");

                    fileUploadProgress.IsFinished = true;
                    fileUploadProgress.Message = "网络错误，请检查你的网络！";
                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    fileUploadResult.success = false;
                    fileUploadResult.message = "网络错误，请检查你的网络！";
                    return fileUploadResult;
                }

                //4、初始化OSS客户端
                string endpoint = token.ossep;
                string accessKeyId = token.akid;
                string accessKeySecret = token.aks;
                string securityToken = token.st;
                string bucketName = token.bk;
                bool need2CheckContentMD5 = token.n2ccmd5;
                string callbackUrl = token.cburl;
                string callbackBody4URL = token.cbb4url;
                Dictionary<string, string> userMetadatas = token.userMetadatas;

                // Endpoint, key id, secret and security token all come from the decoded token, so
                // the client runs only on the temporary credentials carried in upToken.
                client = new OssClient(endpoint, accessKeyId, accessKeySecret, securityToken);
                //5、开始上传						
                PutObjectResult result = null; //文件上传响应实例
                long fileLength = 0;
                //5.1计算文件md5
                string fileContentMD5;
                // Opened for reading only and shared with other readers and writers, so a
                // read-only file or one held open elsewhere can still be uploaded. Hashing reads
                // this stream to the end, so the upload opens the file again from position 0.
                using (var inStream = File.Open(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The MD5 is computed over inStream.Length bytes. The same value serves as the
                    // Content-MD5 header, the callback variable, and the returned hash and
                    // fingerprint.
                    fileContentMD5 = OssUtils.ComputeContentMd5(inStream, inStream.Length);
                    fileLength = inStream.Length;
                }
                //5.2 将进度报告器和实际的进度计算适配起来
                HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(fileLength);
                //5.3 构建文件上传请求云资源描述信息
                ObjectMetadata metadata = BuildUploadMetadata(need2CheckContentMD5, fileContentMD5, callbackUrl, callbackBody4URL, userMetadatas);
                //5.4 开始上传
                using (var inStream = File.Open(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var putObjectRequest = new PutObjectRequest(bucketName, key, inStream, metadata);
                    // Runs for each transfer progress event raised while PutObject sends the
                    // stream. On cancellation, the progress is reported as finished and failed,
                    // then OperationCanceledException is thrown inside the handler. If that
                    // exception leaves PutObject, the catch below reports again with a failure
                    // message and rethrows.
                    putObjectRequest.StreamTransferProgress += (sender, streamTransferProgressArgs) => {
                        ReportOSSUploadProgress(streamTransferProgressArgs, fileUploadProgress, ioProgressCalculator, progress, fileContentMD5);
                        if (cancel.IsCancellationRequested) {
                            fileUploadProgress.IsFinished = true;
                            fileUploadProgress.IsSuccess = false;
                            HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                            cancel.ThrowIfCancellationRequested();
                        }
                    };
                    // Blocks the calling thread until the request completes or throws.
                    result = client.PutObject(putObjectRequest);					                    					
                    //Make PutObject request, this might return a reponse which contains the server callback result when the 'x-oss-callback' header is set.
                    string callbackResponseMsg = "";
                    // Uses the same condition as BuildUploadMetadata uses to add the callback
                    // headers, so the response body is read only when a callback was requested.
                    if (!string.IsNullOrEmpty(callbackUrl) && !string.IsNullOrEmpty(callbackBody4URL))
                    {
                        callbackResponseMsg = HWFileUploader4Aliyun.GetCallbackResponse(result);
                        logger.Debug("上传回调响应内容为：" +  callbackResponseMsg);
                    }
                }
                // Sent after PutObject returns, so it follows the server's acceptance; the 100%
                // transfer event may already have marked success before the response arrived.
                fileUploadProgress.Message = "上传完成";
                fileUploadProgress.IsFinished = true;
                fileUploadProgress.IsSuccess = true;
                fileUploadProgress.Hash = fileContentMD5;
                fileUploadProgress.ProgressPercentage = 100;
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                fileUploadResult.success = true;
                fileUploadResult.message = "上传成功";
                // Both hash and fingerprint carry the Base64 MD5 computed locally, not a value
                // returned by OSS.
                fileUploadResult.hash = fileContentMD5;
                fileUploadResult.fingerprint = fileContentMD5;

				logger.Info(string.Format("Put object:{0} succeeded", key));
				
            } catch(Exception ex) {
				// Logs the error, marks the shared progress finished and failed, reports it, and
				// rethrows. The caller therefore gets both a final failed report and the
				// exception.
				logger.Error("上传失败：", ex);
                fileUploadProgress.Message = "上传失败：" + ex.Message;
                fileUploadProgress.IsFinished = true;
                fileUploadProgress.IsSuccess = false;
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                throw ex;
			}
            return fileUploadResult;
        }
        
        #region 私有方法      
        
        /// <summary>
        /// 将网盘上传用户流式任务的进度上报给进度跟踪器
        /// </summary>
        /// <param name="streamTransferProgressArgs"></param>
        /// <param name="fileUploadProgress"></param>
        /// <param name="progress"></param>
        private void ReportOSSUploadProgress(StreamTransferProgressArgs streamTransferProgressArgs, HWFileUploadProgress fileUploadProgress,HWIOProgressCalculator ioProgressCalculator, IProgress<HWFileUploadProgress> progress, string fileContentMD5)
        {
            long totalBytes = streamTransferProgressArgs.TotalBytes;
            long transferredBytes = streamTransferProgressArgs.TransferredBytes;
            int progressPercentage = streamTransferProgressArgs.PercentDone;
            // Either condition counts as done. For example, TransferredBytes 1,048,576 of
            // TotalBytes 1,048,576 marks the upload finished whatever PercentDone says. This sets
            // IsSuccess true once the bytes are sent, before PutObject has a response; a later
            // failure is overwritten by the catch in Upload.
            if (progressPercentage == 100 || transferredBytes == totalBytes)
            {
                fileUploadProgress.Message = "上传完成";
                fileUploadProgress.IsFinished = true;
                fileUploadProgress.IsSuccess = true;
                fileUploadProgress.Hash = fileContentMD5;
                fileUploadProgress.ProgressPercentage = progressPercentage;
            }
            else
            {
                fileUploadProgress.Message = "上传中...";
                fileUploadProgress.ProgressPercentage = progressPercentage;
            }
            // Feeds the cumulative byte count first, then copies the calculator's derived speed
            // and remaining time, both raw and display forms, onto the progress object.
            ioProgressCalculator.RefreshTransferredBytes(transferredBytes);
            fileUploadProgress.Speed = ioProgressCalculator.Speed;
            fileUploadProgress.Speed2Show = ioProgressCalculator.Speed2Show;
            fileUploadProgress.RemainTime = ioProgressCalculator.RemainTime;
            fileUploadProgress.RemainTime2Show = ioProgressCalculator.RemainTime2Show;
            HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
        }
        #endregion
        
        /// <summary>
        /// 获取当前文件流式上传的对象实例
        /// </summary>
        /// <returns></returns>
        public static HWFileUploader4Aliyun GetInstance() {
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
            // A null or empty token, key or path throws, as does a missing file or a zero-byte
            // file.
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
            // This is the first report of the run: only Filename has changed from the initial
            // state, and the progress is still not finished.
            fileUploadProgress.Filename = Path.GetFileName(fileFullPath);
            HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
        }
        
        /// <summary>
        /// 构建文件上传请求云资源描述信息ObjectMetadata
        /// </summary>
        /// <param name="fileContentMD5"></param>
        /// <param name="callbackUrl"></param>
        /// <param name="callbackBody4URL"></param>
        /// <returns></returns>
        private static ObjectMetadata BuildUploadMetadata(bool need2CheckContentMD5, string fileContentMD5, string callbackUrl, string callbackBody4URL, Dictionary<string, string> userMetadatas)
        {            
            var metadata = new ObjectMetadata();
			
			//当调用进行单流式上传并传入contentMD5后，该MD5会用于服务器的校验。上传成功后，会在ObjectMetadata中存储该值，用于文件下载时的check。
			//当调用进行单流式上传但没有传入contentMD5，该MD5不会用于服务器的校验，单ObjectMetadata中ContentMd5值为空。
			if (need2CheckContentMD5){				
				metadata.ContentMd5 = fileContentMD5;//字符串 MD5值，经过Base64加密。
			}		
			
            // Copies each user metadata pair supplied by the token; a null or empty dictionary
            // adds nothing.
            if (userMetadatas != null && userMetadatas.Count > 0) {
                foreach (string key in userMetadatas.Keys) {
                    metadata.UserMetadata.Add(key, userMetadatas[key]);
                }
            }

            //设置回调服务器地址，OSS发生上传完成事件后会将事件信息POST到回调地址，用户可以通过接受到的事件及时知道上传成功的消息
            if (!string.IsNullOrEmpty(callbackUrl) && !string.IsNullOrEmpty(callbackBody4URL))
            {
                string callback = new CallbackHeaderBuilder(callbackUrl, callbackBody4URL)
                {
                    CallbackBodyType = CallbackBodyType.Url //设置回调内容类型，不设置为CallbackBodyType.Json类型
                }.Build();
                metadata.AddHeader("x-oss-callback", callback);

                //这样OSS在回调的时候，会把客户端设置的变量值一起回调回来
                string callbackVar = new CallbackVariableHeaderBuilder()
                        .AddCallbackVariable("x:AliyunContentMD5", "x:" + fileContentMD5)
                        .Build();
                metadata.AddHeader("x-oss-callback-var", callbackVar);
            }
            return metadata;
        }

        /// <summary>
        /// 获取回调响应数据
        /// </summary>
        /// <param name="putObjectResult"></param>
        /// <returns></returns>
        private static string GetCallbackResponse(PutObjectResult putObjectResult)
        {
            string responseContent = null;
            // The using block disposes the response stream once it has been read; StreamReader
            // decodes the bytes as UTF-8.
            using (Stream stream = putObjectResult.ResponseStream)
            {
                // Read to the end: the callback response may be larger than 4 KB or come in
                // several chunks.
                responseContent = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
            return responseContent;
        }
        #endregion
        
    }//end class
}//end namesapce
