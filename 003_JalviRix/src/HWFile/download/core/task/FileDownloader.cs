/*
 * Downloads one remote file to a local path, resuming from a partial file when it can and checking
 * the result against an expected fingerprint. DownWithRery runs Down up to seven times with
 * growing pauses, and stops when Down returns true. Down returns true when it wants no more
 * attempts: on success, but also on cancellation and on a failure in the last attempt. Down
 * reports the outcome to the caller through IProgress. When DownWithRery finishes, it removes the
 * file's URL from the client's shared task map under the client's lock.
 */
using System;
using System.Net;
using System.IO;

using JalviRix;
using JalviRix.fault;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.common.fingerprint.impl;
using JalviRix.core.common;

using System.Threading;

namespace HWFile.download.core.task { 
    /// <summary>
    /// 下载文件任务
    /// </summary>
    class FileDownloader {
        /// <summary>
        /// Six retries after the first try, so the loop makes seven attempts and only the seventh
        /// is treated as the last.
        /// </summary>
        private const int maxRetryTimes_downNetException = 6;
        /// <summary>
        /// 20000 ms, used as HttpWebRequest.Timeout (20 seconds to get a response).
        /// </summary>
        private const int timeout4Reqeust = 20000;//这个过程可能要执行业务逻辑，等待的时间比较长，所以设这么大
        /// <summary>
        /// 1000 * 60 * 10 = 600000 ms, used as HttpWebRequest.ReadWriteTimeout for each read from
        /// the response stream.
        /// </summary>
        private const int timeout4ReadWrite = 1000 * 60 * 10;//10分钟（想想看，你开车10分钟可能开80公里呢！不会这个时间都没有读到哪怕1M的数据吧！）

        /// <param name="localPath2SaveFile">下载后存放的本地文件的完整路径（包含文件名），
        ///                                      exp: d:/demo/aa.exe</param>
        protected internal static bool DownWithRery(FileBasicInfo fileBasicInfo, String localPath2SaveFile,
            IProgress<FileDownResult> progress, CancellationToken cancel) {

            // A true return means Down asked to stop retrying, not that the file is complete.
            // After a failure in the last attempt, Down still returns true and the failure reaches
            // the caller only as fileDownError in the progress report. Only HWFaultException is
            // turned into a network error; any other exception is logged and gives false.
            try {
                bool result = false;
                bool isLastTimes4Retry = false;
                bool disableRangeSetting = false;
                // Each attempt is numbered from 1 to 7, and that number is used for both the
                // last-attempt flag and the pause length.
                for (int times = 1; times <= maxRetryTimes_downNetException+1; times++) {
                    if (times == maxRetryTimes_downNetException + 1) {
                        isLastTimes4Retry = true;
                    } else {
                        isLastTimes4Retry = false;
                    }

                    bool isRightFingerprint;
                    result = Down(fileBasicInfo, localPath2SaveFile, progress, cancel,isLastTimes4Retry, out isRightFingerprint, disableRangeSetting); 

                    if (result == true) {
                        break;
                    }

                    // A wrong fingerprint means the bytes on disk cannot be trusted for resuming,
                    // so every later attempt downloads from byte zero.
                    if (isRightFingerprint == false) {
                        disableRangeSetting = true;
                    }

                    // Resuming is allowed at most on attempts 1 and 2. From attempt 3 on, every
                    // request fetches the whole file.
                    if (times >= 2) {
                        disableRangeSetting = true;
                    } 

                    log.Error("第" + times + "次请求失败，休眠" + times + "秒后继续重试。"
                         + "当前线程ID为：" + System.Threading.Thread.CurrentThread.ManagedThreadId);

                    // The pause grows linearly: 1 s after attempt 1 and 7 s after attempt 7. That
                    // adds up to at most 28 s of sleeping.
                    System.Threading.Thread.Sleep(times * 1000);
                }

                // On the last attempt, Down returns false only when the network check fails, so
                // this throw is the "no network" outcome. It is raised inside the try, caught by
                // the HWFaultException handler and rethrown as a fresh network error.
                if (result == false) {
                    log.Error("重试了" + maxRetryTimes_downNetException + "次还是失败了，不再进行重试。"
                                + "当前线程ID为：" + System.Threading.Thread.CurrentThread.ManagedThreadId);
                    throw GetNetworkErrorException();
                }
                log.Info("下载结束，没有发生异常！");           
                return result;
            } catch (HWFaultException) {
                throw GetNetworkErrorException();
            } catch (Exception ex) {
                log.Error("下载过程发生异常：", ex);
                return false;
            } finally {
                try {
                    // The key is the trimmed FileUrl, so it must match how the client stored the
                    // entry. The removal runs on success, failure and thrown errors alike, so the
                    // URL can be queued again afterwards.
                    Monitor.Enter(JalviRix.HWFileDownloadClient.locker);
                    String key = fileBasicInfo.FileUrl.Trim();
                    if (JalviRix.HWFileDownloadClient.fileDownTaskMap.ContainsKey(key)) {
                        JalviRix.HWFileDownloadClient.fileDownTaskMap.Remove(key);
                    }
                    Monitor.Exit(JalviRix.HWFileDownloadClient.locker);
                } catch (Exception ex) {
                    log.Error("下载结束后的清理过程发生异常：", ex);
                }
            }
        }

        /// <summary>
        /// Makes one attempt. It picks how to open the local file (skip, append or recreate), sends
        /// the request with an optional Range header and streams the body into the file. It then
        /// compares the fingerprint and turns each exception into a retry (false) or a final answer
        /// (true). isRightFingerprint is false only when a full download produced the wrong
        /// fingerprint.
        /// </summary>
        private static bool Down(FileBasicInfo fileBasicInfo, String localPath2SaveFile,
            IProgress<FileDownResult> progress, CancellationToken cancel, bool isLastTimes4Retry, 
            out bool isRightFingerprint, bool disableRangeSetting = false) {

            if (fileBasicInfo.FingerprintCalculator == null) {
                // The default calculator is stored back on fileBasicInfo, so later attempts and
                // the caller's object reuse the same instance.
                fileBasicInfo.FingerprintCalculator = new HWFileFingerprintCalculator4QiNiuQETag();
            }

            IFileFingerprintCalculator fileFingerprintCalculator = fileBasicInfo.FingerprintCalculator;

            isRightFingerprint = true;//By Default 
            //兼容windows 的 / => \，这样路径就完全统一了，否则 c:\aa\bb\可能指c:/aa/bb/代表同一目录
            localPath2SaveFile = Path.GetFullPath(localPath2SaveFile);

            log.Debug("开始执行下载任务:" + fileBasicInfo.Filename + " 当前的线程ID为：" + System.Threading.Thread.CurrentThread.ManagedThreadId);

            String downloadedFileFingerprint = null;

            FileDownResult fileDownResult = new FileDownResult();
            fileDownResult.fileBasicInfo = fileBasicInfo;

            FileStream fs = null;
            Stream respWebStream = null;
            #region 计算当前已下载的文件大小
            long currentLength4Downloaded = 0;
            #endregion

            fileDownResult.FileLocalPath2Saved = localPath2SaveFile;
            try {

                /**
                 * 2014-05-08,修改逻辑：1.如果有文件存在，且是完整的文件，则直接执行成功，不再执行下载;
                2.如果有文件存在，且不是完整的文件，则获取文件大小，添加range头，继续下载;
                3.如果没有同名文件存在，直接下载;
                 */
                if (File.Exists(localPath2SaveFile)) {
                    FileInfo fi = new FileInfo(localPath2SaveFile);
                    // A file of the expected size is checked by fingerprint before any network
                    // access. If it matches, the method reports full size and succeeds without
                    // connecting.
                    if (fi.Length == fileBasicInfo.FileSize) {
                        downloadedFileFingerprint = fileFingerprintCalculator.Calculate(localPath2SaveFile);
                        if (fileBasicInfo.FileHash.Equals(downloadedFileFingerprint)) {
                            //推送消息（文件已下载完成） 
                            log.Info("文件存在，且已经是完整下载好了的文件，则直接触发完成下载事件,下载方法直接返回，不再继续执行。");
                            fileDownResult.fileSize4HasDownloaded = fileBasicInfo.FileSize;
                            if (progress != null) {
                                progress.Report(fileDownResult);
                            }
                            return true; //直接下载完成。
                        } else {
                            log.Error("本地已经存在相同大小的同名文件，但是文件指纹不对，删除重新开始下载。");
                            File.Delete(localPath2SaveFile);
                            fs = new FileStream(localPath2SaveFile, FileMode.Create);//如果文件不存在，就创建新文件
                        }
                    } else if (disableRangeSetting == false && fi.Length < fileBasicInfo.FileSize) {//不建议调用客户端禁用断点功能,除非明确知道其导致的一些问题 
                        fs = new FileStream(localPath2SaveFile, FileMode.Append, FileAccess.Write, FileShare.Write);//如果文件已经存在且不完整，表示断点，从断点处进行数据拼接，设置读写方式为append
                        log.Info("文件存在，但是不是完整的文件，当前没有设置禁用断点下载支持，则继续追加方式下载，这里用已经存在的文件创建一个文件流");
                    } else {
                        File.Delete(localPath2SaveFile);
                        fs = new FileStream(localPath2SaveFile, FileMode.Create);
                        log.Info("文件存在，但是不是完整的文件，当前是禁用了断点下载支持，则要先删除不完整的文件，再创建一个空文件用于保存下载数据。");
                    }
                } else {

                    // Path.GetFullPath above has turned the path into the platform's form, so its
                    // last separator (\ on Windows, / elsewhere) ends the folder.
                    int lastSepratorPos = localPath2SaveFile.LastIndexOf(Path.DirectorySeparatorChar);

                    // Everything before the last separator is the folder, for example
                    // d:\demo\aa.exe gives d:\demo. It is created first because FileMode.Create
                    // does not create folders.
                    String dirsOnly = localPath2SaveFile.Substring(0, lastSepratorPos);

                    if (!Directory.Exists(dirsOnly)) {
                        Directory.CreateDirectory(dirsOnly);
                    }
                    fs = new FileStream(localPath2SaveFile, FileMode.Create);//如果文件不存在，就创建新文件
                }

                // The network check runs after the file stream is opened, and the finally block
                // closes it. Only the last attempt logs this case, and every attempt returns false
                // for it.
                if (!HWNetUtil.isConnected()) {
                    if (isLastTimes4Retry == true) {
                        log.Error("下载过程发生异常：网络错误，请检查你的网络！");
                    }
                    return false; //终止下载。
                }

                // In append mode this is the size of the partial file, so progress and the speed
                // calculator count the bytes already on disk.
                currentLength4Downloaded = fs.Length;

                #region -------------准备开始连接-----------------

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(fileBasicInfo.FileUrl);

                if (fileBasicInfo.AcceptEncoding4Compression == true) {
                    httpWebRequest.Headers.Add("Accept-Encoding", "gzip, deflate");
                } else {
                    // With compression not requested, an empty Accept-Encoding header is sent.
                    httpWebRequest.Headers.Add("Accept-Encoding", "");
                }

                httpWebRequest.Accept = "*/*";
                httpWebRequest.UserAgent = "hwclient";

                httpWebRequest.Timeout = timeout4Reqeust;//连接超时时间，可以更长
                httpWebRequest.ReadWriteTimeout = timeout4ReadWrite;//数据接收超时时间

                log.Info("****显示给Timeout赋值之后的值为：" + httpWebRequest.Timeout);
                log.Info("****未显示给ReadWriteTimeout赋值之前的值为：" + httpWebRequest.ReadWriteTimeout);
      
                //启用断点下载
                if (disableRangeSetting == false && fs.Length > 0) {
                    // The range runs from the first missing byte to the last byte. For a 1000-byte
                    // file with 400 bytes on disk this asks for bytes=400-999. In the Create cases
                    // fs.Length is 0, so no Range header is sent.
                    httpWebRequest.AddRange(fs.Length, fileBasicInfo.FileSize - 1);
                    log.Info("启用了断点下载支持（正常设置range头）");
                } else {
                    log.Info("禁用断点下载支持（不设置range头）");
                }

                WebResponse webResponse = httpWebRequest.GetResponse();
                long lengthFromWebResponse = webResponse.ContentLength;

                // A server that ignores the Range header answers 200 with the whole file, so the
                // bytes already on disk are dropped and the file is written from the start.
                if (fs.Length > 0 && webResponse is HttpWebResponse && ((HttpWebResponse)webResponse).StatusCode != HttpStatusCode.PartialContent) {
                    fs.Close();
                    fs = new FileStream(localPath2SaveFile, FileMode.Create);
                    currentLength4Downloaded = 0;
                }

                log.Info(fileBasicInfo.Filename + "文件的下载响应的内容长度头的取值为：" + lengthFromWebResponse);

                respWebStream = webResponse.GetResponseStream();
                // Reads are made in blocks of up to 10240 bytes.
                Byte[] bufferBytes = new Byte[10240];

                #endregion

                #region 计算当前文件传输速度，剩余下载时间等消息 

                // A new calculator is made for each attempt from the total FileSize, so speed and
                // remaining time start over after every retry.
                HWIOProgressCalculator ioProgressCalculator =
                        new HWIOProgressCalculator(fileBasicInfo.FileSize);

                #endregion

                bool hasMoreData = true;

                log.Debug("开始从服务器上接收文件数据...");

                while (hasMoreData) {

                    // Read returns 0 at the end of the body. That pass still writes 0 bytes and
                    // refreshes the calculator before the loop stops.
                    int currentBytesRead4TransferData = respWebStream.Read(bufferBytes, 0, bufferBytes.Length);

                    currentLength4Downloaded += currentBytesRead4TransferData;

                    hasMoreData = (currentBytesRead4TransferData > 0);

                    ioProgressCalculator.RefreshTransferredBytes(currentLength4Downloaded);

                    fileDownResult.speed = ioProgressCalculator.Speed2Show;

                    fileDownResult.remainTime = ioProgressCalculator.RemainTime2Show;

                    fs.Write(bufferBytes, 0, currentBytesRead4TransferData);

                    // The progress report with the full size is held back until the fingerprint
                    // has been checked, so listeners only see FileSize after verification.
                    if (currentLength4Downloaded != fileBasicInfo.FileSize) {
                        fileDownResult.fileSize4HasDownloaded = currentLength4Downloaded;
                        if (progress != null) {
                            progress.Report(fileDownResult);
                        }
                    }

                    // Cancellation is checked once per block after the write. The thrown
                    // OperationCanceledException is handled below, and the partial file is left on
                    // disk.
                    if (cancel.IsCancellationRequested) {
                        cancel.ThrowIfCancellationRequested();
                    }
                }

                log.Debug("从服务器上接收文件数据完成。");

                //两个流在后边的逻辑中都没有再使用的必要了
                fs.Close();

                respWebStream.Close();//防止文件保护机制       

                //下载完成后计算指纹
                downloadedFileFingerprint = fileFingerprintCalculator.Calculate(localPath2SaveFile);
                log.Debug(fileBasicInfo.Filename + "文件下载完成，指纹为：" + downloadedFileFingerprint);

                if (downloadedFileFingerprint.Equals(fileBasicInfo.FileHash)) {
                    //完成下载
                    fileDownResult.fileSize4HasDownloaded = fileBasicInfo.FileSize;
                    if (progress != null) {
                        progress.Report(fileDownResult);
                    }
                    return true; //终止下载。
                }

                log.Error(localPath2SaveFile + "下载结束，但是下载下来的文件指纹不对！");

                // The retry loop reads this flag and disables resuming for later attempts.
                isRightFingerprint = false;

                //重试到最后一次给出指纹错误提示
                if (isLastTimes4Retry == true) {
                    log.Error(localPath2SaveFile + "下载结束(重试也结束了)，但是下载下来的文件指纹不对！");
                    // On the last attempt the error is reported with size 0. The wrong file is
                    // then renamed with a 32-hex-digit GUID suffix (format "N") so the target path
                    // is free, and true ends the retries.
                    fileDownResult.fileSize4HasDownloaded = 0;//如果文件指纹都不对，这个下载是没有意义的
                    if (progress != null) {
                        FileDownError fileDownError = new FileDownError();
                        fileDownError.message = "文件指纹错误";
                        string msg = "重试后下载下来的文件的指纹还是不对，结束下载！";
                        Exception ex = new Exception(msg);
                        log.Error(msg);
                        fileDownError.exception = ex;
                        fileDownResult.fileDownError = fileDownError;
                        progress.Report(fileDownResult);
                    }

                    try { //指纹不对的文件可能导致无法操作，所以重命名之。
                        File.Move(localPath2SaveFile, localPath2SaveFile + "." + Guid.NewGuid().ToString("N"));
                    } catch (Exception ignoreEx) {
                        log.Error(ignoreEx);
                    }

                    return true; //终止下载。
                } else {
                    // On earlier attempts the wrong file is deleted, so the next attempt starts
                    // from an empty file.
                    File.Delete(localPath2SaveFile);//下载到指纹不对的就删除文件
                }

                return false; //重试下载
            } catch (OperationCanceledException ex) {
                // Cancellation stops the retries on any attempt, not only the last.
                fileDownResult.fileSize4HasDownloaded = 0;//如果出现取消异常，则说明任务执行被取消，取消之后，看不到哪个任务下载了一部分数据有什么意义
                if (progress != null) {
                    FileDownError fileDownError = new FileDownError();
                    fileDownError.message = "已取消下载";
                    fileDownError.exception = ex;
                    fileDownResult.fileDownError = fileDownError;
                    progress.Report(fileDownResult);
                }
                log.Info("您取消了下载！");
                return true; //终止下载。
            } catch (WebException webException) {

                // These handlers close the streams early; the finally block closes them again.
                if (respWebStream != null) {
                    respWebStream.Close();
                }
                if (fs != null) {
                    fs.Close();
                }

                log.Error(localPath2SaveFile + "下载过程发生异常：", webException);

                // Only the last attempt reports the error to progress. Earlier attempts return
                // false quietly so the loop sleeps and tries again.
                if (isLastTimes4Retry == true) {
                    fileDownResult.fileSize4HasDownloaded = 0;
                    if (progress != null) {
                        FileDownError fileDownError = new FileDownError();
                        fileDownError.message = "下载失败";
                        fileDownError.exception = webException;
                        fileDownResult.fileDownError = fileDownError;
                        progress.Report(fileDownResult);
                    }
                    log.Error("重试结束，下载过程发生异常：", webException);
                    return true; //终止重试
                } else {
                    return false; //重试下载
                }
            } catch (System.Net.Sockets.SocketException ex) {
                if (respWebStream != null) {
                    respWebStream.Close();
                }
                if (fs != null) {
                    fs.Close();
                }

                log.Error(localPath2SaveFile + "下载过程发生异常:", ex);

                if (isLastTimes4Retry == true) {

                    fileDownResult.fileSize4HasDownloaded = 0;
                    if (progress != null) {
                        FileDownError fileDownError = new FileDownError();
                        fileDownError.message = "下载失败";
                        fileDownError.exception = ex;
                        fileDownResult.fileDownError = fileDownError;
                        progress.Report(fileDownResult);
                    }
                    log.Error("下载过程发生异常:", ex);
                    return true; //终止重试。
                } else {
                    return false; //重试下载
                }
            } catch (Exception ex) {
                //http错误发生在这里,如果无需处理异常，则直接catch(Exception)来结束当前方法
                if (isLastTimes4Retry == true) {

                    fileDownResult.fileSize4HasDownloaded = 0;
                    if (progress != null) {
                        FileDownError fileDownError = new FileDownError();
                        fileDownError.message = "下载失败";
                        fileDownError.exception = ex;
                        fileDownResult.fileDownError = fileDownError;
                        progress.Report(fileDownResult);
                    }
                    log.Error("下载过程发生异常：", ex);
                    return true; //终止重试。
                } else {
                    return false; //重试下载
                }
            } finally {
                if (respWebStream != null) {
                    respWebStream.Close();
                }
                if (fs != null) {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Builds the network error that DownWithRery throws both when every attempt fails and when
        /// an HWFaultException escapes.
        /// </summary>
        private static HWFaultException GetNetworkErrorException() {
            return new HWFaultException(HWFaultName.NetworkError, "无法连接到服务器，请检查您的网络。");
        }

        /// <summary>
        /// A single static logger named after the declaring type, shared by all downloads in this
        /// class.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
