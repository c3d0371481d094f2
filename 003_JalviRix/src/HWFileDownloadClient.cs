/*
 * Downloads files from a URL to a local path, either on the caller's thread or on a thread-pool
 * task, and hands the transfer to FileDownloader.DownWithRery. Every call first registers the
 * trimmed URL in a process-wide static map under a shared lock. A URL already in the map makes the
 * call return false without downloading. DownPlus validates a FileDownInfo and converts it into a
 * FileBasicInfo, DownAsyncPlus awaits DownPlus on a background thread, and DownAsync registers and
 * downloads an existing FileBasicInfo directly. Download exceptions are logged and turned into
 * false, while argument checks throw.
 */
using HWFile.download.core.task;
using JalviRix.bean;
using JalviRix.core.download.bean;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace JalviRix
{
    /// <summary>
    /// 文件下载客户端
    /// </summary>
    public class HWFileDownloadClient
    {
       private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards every check-and-add on fileDownTaskMap, so two threads cannot both find a URL
        /// missing and both start downloading it.
        /// </summary>
        public static object locker = new object();// 声明同步执行的锁

        public static Dictionary<string, FileBasicInfo> fileDownTaskMap = new Dictionary<string, FileBasicInfo>();


        /// <summary>
        /// Created once when the class is initialized, and both instance getters return this same
        /// object, though the implicit public constructor still lets callers create others.
        /// </summary>
        private static HWFileDownloadClient myFileDownloadClient = new HWFileDownloadClient();


        /// <summary>
        /// 【该方法已经废弃】获取文件下载客户端实例，注意：本方法并没有实现Singleton模式，
        /// 需要获取实例时，请务必使用本方法
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public static HWFileDownloadClient getInstance()
        {
            return myFileDownloadClient;
        }


        /// <summary>
        /// 获取文件下载客户端实例，注意：本方法并没有实现Singleton模式，
        /// 需要获取实例时，请务必使用本方法
        /// </summary>
        /// <returns></returns>
        public static HWFileDownloadClient GetInstance()
        {
            return myFileDownloadClient;
        }

        /// <summary>
        /// 异步下载某个文件到某个指定的本地目录
        /// </summary>
        /// <param name="fileBasicInfo">文件基本信息，其中包含文件下载地址</param>
        /// <param name="localPath2SaveFile">文件保存到本地的路径，需要指定到文件名</param>
        /// <param name="progress">异步下载进度返回处理器【使页面可以及时显示多线程下载进度】</param>
        /// <param name="cancel">异步下载取消操作标记【及时取消后台多线程下载任务执行】</param>
        /// <returns></returns>

        [Obsolete]
        public async Task<bool> DownAsync(FileBasicInfo fileBasicInfo, string localPath2SaveFile, IProgress<FileDownResult> progress, CancellationToken cancel)
        {

            bool isDownTaskExisted = false;
            // Trim runs before the lock and outside the try, so a null fileBasicInfo or FileUrl
            // throws here and faults the returned task rather than yielding false.
            string url = fileBasicInfo.FileUrl.Trim();

            // 【同步操作，通过fileBasicInfo.fileUlr进行同步】
            lock (locker)
            {


                if (fileDownTaskMap.ContainsKey(url))
                {
                    isDownTaskExisted = true;
                }
                else
                {
                    fileDownTaskMap.Add(url, fileBasicInfo);
                    isDownTaskExisted = false;
                }

            }

            if (!isDownTaskExisted)
            {
                try
                {
                    // The retrying download blocks, so it runs on the thread pool. The token goes
                    // only to the downloader, not to Task.Run.
                    bool result = await Task.Run<bool>(() =>
                    {

                        return FileDownloader.DownWithRery(fileBasicInfo, localPath2SaveFile, progress, cancel);

                    });

                    return result;
                }
                catch (Exception ex)
                {
                    // Any exception thrown by the download is logged here and reported to the
                    // caller as false.
                    log.Error("下载过程发生异常：", ex);
                    return false;
                }

            }
            else
            {
                // A URL that is already registered returns false: nothing is downloaded to this path.
                return false;
            }
        }

        /// <summary>
        /// 异步下载某个文件到某个指定的本地目录
        /// </summary>
        /// <param name="fileDownInfo">文件下载请求实体类对象</param>
        /// <param name="localPath2SaveFile">文件保存到本地的路径，需要指定到文件名</param>
        /// <param name="progress">异步下载进度返回处理器【使页面可以及时显示多线程下载进度】</param>
        /// <param name="cancel">异步下载取消操作标记【及时取消后台多线程下载任务执行】</param>
        /// <returns></returns>
        public async Task<bool> DownAsyncPlus(FileDownInfo fileDownInfo, string localPath2SaveFile, IProgress<FileDownResult> progress, CancellationToken cancel)
        {
            // Moves the blocking DownPlus onto a thread-pool thread. An exception from DownPlus's
            // argument checks is not caught here and is rethrown when the task is awaited.
            bool result = await Task.Run<bool>(() =>
            {

                return DownPlus(fileDownInfo, localPath2SaveFile, progress, cancel);

            });
            return result;
        }

        /// <summary>
        /// 下载某个文件到本地并返回下载是否成功的标志
        /// </summary>
        /// <param name="fileDownInfo">文件下载请求实体类对象</param>
        /// <param name="localPath2SaveFile">文件保存到本地的路径，需要指定到文件名</param>
        /// <param name="progress">异步下载进度返回处理器【使页面可以及时显示多线程下载进度】</param>
        /// <param name="cancel">异步下载取消操作标记【及时取消后台多线程下载任务执行】</param>
        /// <returns>下载成功返回true,下载失败返回false</returns>
        public bool DownPlus(FileDownInfo fileDownInfo, string localPath2SaveFile, IProgress<FileDownResult> progress, CancellationToken cancel)
        {


            // All required fields must be present and Size must be positive. For example, a
            // FileDownInfo with Size 0 throws here, before anything is registered in the map.
            if (fileDownInfo == null  || string.IsNullOrEmpty(fileDownInfo.Filename) || string.IsNullOrEmpty(fileDownInfo.Fingerprint) ||
                string.IsNullOrEmpty(fileDownInfo.URL) || fileDownInfo.FingerprintCalculator == null || fileDownInfo.Size <= 0)
            {
                throw new Exception("FileDownInfo参数无效，请确保取值不为空，且值为有效值。");
            }

            if (string.IsNullOrEmpty(localPath2SaveFile))
            {
                throw new Exception("需要设置有效的保存下载文件的本地路径参数值。");
            }

            // 构建文件基本信息实体类对象
            FileBasicInfo fileBasicInfo = new FileBasicInfo();
            fileBasicInfo.FileHash = fileDownInfo.Fingerprint;
            // FileKey gets a fixed value because no field of FileDownInfo supplies it.
            fileBasicInfo.FileKey = "default";
            fileBasicInfo.Filename = fileDownInfo.Filename;
            fileBasicInfo.FileSize = fileDownInfo.Size;
            fileBasicInfo.FileUrl = fileDownInfo.URL;

            fileBasicInfo.FingerprintCalculator = fileDownInfo.FingerprintCalculator;
            fileBasicInfo.AcceptEncoding4Compression = fileDownInfo.AcceptEncoding4Compression;

            bool isDownTaskExisted = false;
            // The map key is the trimmed URL, while FileUrl keeps the untrimmed value that is
            // passed to the downloader.
            string url = fileBasicInfo.FileUrl.Trim();

            // 【同步操作，通过fileBasicInfo.fileUlr进行同步】
            lock (locker)
            {


                if (fileDownTaskMap.ContainsKey(url))
                {
                    isDownTaskExisted = true;
                }
                else
                {
                    fileDownTaskMap.Add(url, fileBasicInfo);
                    isDownTaskExisted = false;
                }

            }

            if (!isDownTaskExisted)
            {
                try
                {
                    // Runs on the caller's thread and blocks until the retrying download ends. Its
                    // boolean result is returned as is.
                    bool result = FileDownloader.DownWithRery(fileBasicInfo, localPath2SaveFile, progress, cancel);
                    return result;
                }
                catch (Exception ex)
                {
                    // Exceptions from the download itself are logged and become false, unlike the
                    // argument checks above, which throw to the caller.
                    log.Error("下载发生异常：", ex);
                    return false;
                }

            }
            else
            {
                return false;
            }
        }

    }
}
