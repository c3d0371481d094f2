/*
 * Uploads a local file to one of several storage back ends, chosen by a string that must parse to
 * a HWFileStorageType member, and hands the work to that back end's singleton uploader. Callers
 * get the one shared instance through GetInstance. They then call either upload, which blocks and
 * returns the uploader's result, or uploadAsync, which runs the same call on a thread-pool thread
 * so the caller is not held for the many seconds a large file can take. Both methods check all
 * four strings first and throw a plain Exception, after logging, on empty input or an unsupported
 * type. Progress reports and the cancellation token pass straight through to the chosen uploader.
 */
using JalviRix.bean;
using JalviRix.constant;
using JalviRix.core.upload;
using log4net;
using Qiniu.Util;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace JalviRix
{
    public class HWFileUploadClient
    {

        /// <summary>
        /// 文件上传客户端引用。
        /// </summary>
        private static HWFileUploadClient myFileClient = new HWFileUploadClient();

        /// <summary>
        /// The logger is keyed to the declaring type found by reflection, so its output is tagged
        /// with this class's full name.
        /// </summary>
        private static ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 异步上传文件到七牛云存储，可查看最新进度进度的unit8字符串。
        /// 提效：一分钟100KB的网速上传2.5MB的一张图片大概需要花费25s，并且图片越大耗时越长，因而最好异步执行。
        /// </summary>
        /// <param name="upToken">凭证。</param>
        /// <param name="key">特殊的文件名称唯一码。</param>
        /// <param name="fname">full path。</param>
        /// <param name="progress">进度。</param>
        /// <param name="cancel">取消令牌。</param>
        /// <returns></returns>
        [Obsolete]
        public async Task upload2QiNiuAsync(string upToken, string key, string fname, IProgress<QiNiuFileUploadResult> progress, CancellationToken cancel)
        {
            // The two debug lines record the thread ID before and after the await, and the two IDs
            // can differ because the code after an await may resume on another thread.
            logger.Debug("upload2QiNiuAsynck第一行代码，线程ID：" + Thread.CurrentThread.ManagedThreadId);
            // This obsolete path bypasses the storage-type switch and always calls FileUploader's
            // resumable upload, reporting progress as QiNiuFileUploadResult rather than
            // HWFileUploadProgress.
            await Task.Run(() => { FileUploader.ResumablePutFile2QiNiu(upToken, key, fname, progress, cancel); });
            logger.Debug("upload2QiNiuAsynck最后一行代码，线程ID：" + Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// 异步上传文件到指定的云存储，可查看最新进度进度的HWFileUploadProgress对象。
        /// 提效：一分钟100KB的网速上传2.5MB的一张图片大概需要花费25s，并且图片越大耗时越长，因而最好异步执行。
        /// </summary>
        /// <param name="storageType">方式</param>
        /// <param name="upToken">凭证</param>
        /// <param name="key">特殊的文件名称唯一码</param>
        /// <param name="fileFullPath">full path</param>
        /// <param name="progress">上传进度对象</param>
        /// <param name="cancel">取消令牌</param>
        /// <returns>上传任务。失败时抛出异常。</returns>
        public async Task uploadAsync(string storageType, string upToken, string key, string fileFullPath, IProgress<HWFileUploadProgress> progress, CancellationToken cancel)
        {

            //==请将fname参数（文件的绝对路径）进行null和空值校验
            if (string.IsNullOrEmpty(storageType) || string.IsNullOrEmpty(upToken) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(fileFullPath))
            {
                // Null and "" both fail this check, but a whitespace-only string passes and is
                // left to Enum.Parse or the uploader.
                string msg = "参数无效：storageType、upToken、key和fileFullPath都不能为空。";
                logger.Error(msg);
                throw new Exception(msg);
            }

            //==检测存储方式并创建相应的上传实例
            HWFileStorageType fileStorageType = HWFileStorageType.QiNiu;
            // Enum.Parse here is case-sensitive and also accepts numeric strings. For example,
            // "qiniu" throws, while a digit string that matches no declared member parses to an
            // undefined value and falls to the default branch below.
            try
            {
                fileStorageType = (HWFileStorageType)Enum.Parse(typeof(HWFileStorageType), storageType);
            }
            catch (System.Exception ee)
            {
                logger.Error("存储方式字符串转枚举类型失败：", ee);
                // The parse error is logged and then rethrown, so callers see the
                // ArgumentException from Enum.Parse rather than the generic message used for empty
                // input.
                throw ee;
            }
            logger.Info("--------------上传文件实现里获取到的文件存储类型参数取值为：【" + storageType + "】");
            switch (fileStorageType)
            {
                // Each case runs the uploader's synchronous Upload on a thread-pool thread, and
                // any exception it throws surfaces from the await.
                case HWFileStorageType.QiNiu:
                    //获取文件上传结果
                    await Task.Run(() =>
                    {
                        return HWFileUploader4QiNiuCloud.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                    });
                    break;
                case HWFileStorageType.GaltariaLocal:
                    await Task.Run(() =>
                    {
                        return HWFileUploader4GaltariaCloud.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                    });
                    break;
                case HWFileStorageType.Aliyun:
                    await Task.Run(() =>
                    {
                        return HWFileUploader4Aliyun.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                    });
                    break;
                // Reached only by values that parse but are not handled above, such as a numeric
                // string with no matching member.
                default:
                    string noHandler = "不支持的存储方式！";
                    logger.Error(noHandler);
                    throw new Exception(noHandler);
            }
        }

        /// <summary>
        /// 同步上传文件到指定的云存储，可查看最新进度进度的HWFileUploadProgress对象。
        /// 提效：一分钟100KB的网速上传2.5MB的一张图片大概需要花费25s，并且图片越大耗时越长，因而最好异步执行。
        /// </summary>
        /// <param name="storageType">方式</param>
        /// <param name="upToken">凭证</param>
        /// <param name="key">特殊的文件名称唯一码</param>
        /// <param name="fileFullPath">full path</param>
        /// <param name="progress">上传进度对象</param>
        /// <param name="cancel">取消令牌</param>
        /// <returns>上传结果对象。上传成功时返回该对象；失败时抛出异常。</returns>
        public HWFileUploadResult upload(string storageType, string upToken, string key, string fileFullPath, IProgress<HWFileUploadProgress> progress, CancellationToken cancel)
        {
            //==请将fname参数（文件的绝对路径）进行null和空值校验
            if (string.IsNullOrEmpty(storageType) || string.IsNullOrEmpty(upToken) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(fileFullPath))
            {
                string msg = "参数无效：storageType、upToken、key和fileFullPath都不能为空。";
                logger.Error(msg);
                throw new Exception(msg);
            }

            //==创建返回值对象
            HWFileUploadResult uploadResult = null;
            //==检测存储方式并创建相应的上传实例
            HWFileStorageType fileStorageType = HWFileStorageType.QiNiu;
            try
            {
                fileStorageType = (HWFileStorageType)Enum.Parse(typeof(HWFileStorageType), storageType);
            }
            catch (System.Exception ee)
            {
                logger.Error("存储方式字符串转枚举类型失败：", ee);
                throw ee;
            }
            logger.Info("--------------上传文件实现里获取到的文件存储类型参数取值为：【" + storageType + "】");
            // Same dispatch as uploadAsync, but the upload runs on the calling thread and its
            // result is kept.
            switch (fileStorageType)
            {
                case HWFileStorageType.QiNiu:
                    //获取文件上传结果
                    uploadResult = HWFileUploader4QiNiuCloud.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                    break;
                case HWFileStorageType.GaltariaLocal:
                    //获取文件上传结果
                    uploadResult= HWFileUploader4GaltariaCloud.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                    break;
                case HWFileStorageType.Aliyun:
                    //获取文件上传结果
                    uploadResult= HWFileUploader4Aliyun.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                    break;
                default:
                    string noHandler = "不支持的存储方式！";
                    logger.Error(noHandler);
                    throw new Exception(noHandler);
            }
            // Every branch either assigns uploadResult or throws, so this returns whatever the
            // selected uploader returned.
            return uploadResult;
        }

        /// <summary>
        /// 返回唯一的文件上传客户端实例...过期的方法。统一使用“属性”命名方式。
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public static HWFileUploadClient getInstance()
        {
            // Both accessors return the same instance, created once when the type is initialised.
            return myFileClient;
        }

        public static HWFileUploadClient GetInstance()
        {
            return myFileClient;
        }

    }


}
