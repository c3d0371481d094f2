/*
 * Helpers for the local side of file sync. They check the global root settings and the id
 * arguments, name temporary copies, and delete those copies. Temporary copies live in a "tmp"
 * folder next to each synced file, named with an "up_" or "down_" prefix plus a GUID. The same
 * prefixes guard both the delete of a single copy and the age-based sweep. The sweep runs at most
 * once per fileId for the life of the process, tracked in a static map.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.IO;
using JalviRix.common;
using JalviRix.core.sync.constant;
using log4net;

namespace JalviRix.core.sync.util
{
    /// <summary>
    /// 客户端和文件服务器之间传输的常用工具类
    /// 
    /// 注意：此工具可以完成：
    /// 1、根据服务器返回的信息对文件状态的判断
    /// 2、文件元数据的管理，包括文件当前的状态
    /// 3、更新文件的元数据信息
    /// </summary>
    internal class HWSyncFileUtil
    {
        private static ILog logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// fileId mapped to whether CleanupLocalSyncTmp has already run for that file. Values are
        /// only ever set to true and never removed, so a second run needs a new process.
        /// </summary>
        private static ConcurrentDictionary<string, bool> HasRunCleanupLocalSyncTmpMap = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// 同步文件的临时拷贝文件集合 
        /// （前缀用于下载之后或者上传之前产生的临时文件，与TransferTask.PREFIX不一样）
        /// </summary>
        public const string CopyFilenamePrefix4Upload = "up_";
        /// <summary>
        /// Neither prefix is checked at the start of a name. Deleting code matches these strings
        /// anywhere in the text it tests.
        /// </summary>
        public const string CopyFilenamePrefix4Down = "down_";

        /// <summary>
        /// Throws if either SyncRoot or LocalFileConfigRoot is null or empty.
        /// </summary>
        protected internal static void CheckRootSetting()
        {
            if (string.IsNullOrEmpty(HWFileSyncGlobalSetting.SyncRoot)
                || string.IsNullOrEmpty(HWFileSyncGlobalSetting.LocalFileConfigRoot))
            {
                throw new Exception("【HWFileSyncGlobalSetting】的【SyncRoot】或者【LocalFileConfigRoot】还没有设置值，请先设置值！");
            }
        }

        protected internal static void CheckFileIdAndUID(string fileId, string uid)
        {
            //参数验证
            if (string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(uid))
            {
                throw new Exception("参数错误：fileId和uid都不能为空！");
            }
        }

        /// <summary>
        /// 重新生成一个临时文件，主要用于下载到本地之后 
        /// 对文件的重命名，为了应用程序在监测到文件修改之后不能第一个时间就获取到，
        /// 这样文件肯定是更新完毕的状态了
        /// </summary>
        /// <param name="localSyncFileFullname">下载还未完成的相对目录文件名称</param>
        /// <returns>下载之后的文件名称全路径</returns>
        protected internal static string MakeTmpDownFileFullName(string localSyncFileFullname)
        {
            // Example: for "D:\sync\a\b.doc" this gives "D:\sync\a\tmp\down_" plus 32 hex digits,
            // since the "N" format drops the hyphens. GetLocalSyncFileTmpDir creates the tmp
            // folder if it is missing.
            return Path.Combine(GetLocalSyncFileTmpDir(localSyncFileFullname), CopyFilenamePrefix4Down + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// 重新生产一个临时文件，主要用于上传文件之前生成临时校验文件
        /// </summary>
        /// <param name="localSyncFileFullname">上传之前同步文件的相对目录文件名称</param>
        /// <returns>用来上传之前校验用的临时文件</returns>
        protected internal static string MakeTmpUploadFileFullName(string localSyncFileFullname)
        {
            return Path.Combine(GetLocalSyncFileTmpDir(localSyncFileFullname), CopyFilenamePrefix4Upload + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// 清理掉上传或者下载产生的临时文件，保证同步文件是一个整仓库文件服务器拷贝下来的文件
        /// </summary>
        /// <param name="localSyncFileCopy">同步文件的临时相对本地目录全路径名称</param>
        protected internal static void DeleteLocalSyncTmpFileCopy(string localSyncFileCopy)
        {
            // Null or empty input is ignored without logging.
            if (string.IsNullOrEmpty(localSyncFileCopy))
            {
                return;
            }
            //以防误删除掉文件，做下安全的检测
            if (localSyncFileCopy.Contains(CopyFilenamePrefix4Upload) || localSyncFileCopy.Contains(CopyFilenamePrefix4Down))
            {
                //Delete the temp download or upload tmp file.
                try
                {
                    // Clearing the read-only and hidden flags first lets File.Delete remove the
                    // file, since it refuses read-only files. Any failure is logged as a warning
                    // and not rethrown.
                    HWFileUtil.UnReadOnly(localSyncFileCopy);
                    HWFileUtil.UnHide(localSyncFileCopy);
                    File.Delete(localSyncFileCopy);
                    logger.Debug("同步文件的临时拷贝【" + localSyncFileCopy + "】删除成功！");
                }
                catch (Exception e)
                {
                    logger.Warn("清理同步文件的临时拷贝文件【" + localSyncFileCopy + "】发生错误：", e);
                }
            }
        }

        /// <summary>
        /// 定期清理验证过的文件已经老的下载或者临时上传文件，
        /// 每个文件只执行一次清理动作
        /// 
        /// 这个方法需要调用的机会多一点，理论上调用越多越好，多清理动作总是好的，只有益处没有害处
        /// </summary>
        protected internal static void CleanupLocalSyncTmp(string fileId, string localSyncFileFullName)
        {
            if (string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(localSyncFileFullName))
            {
                logger.Warn("参数错误：fileId和localSyncFileFullName不能为空！");
                return;
            }

            // A fileId already marked true returns here, so later calls skip the sweep.
            if (HasRunCleanupLocalSyncTmpMap.ContainsKey(fileId) && HasRunCleanupLocalSyncTmpMap[fileId])
            {
                logger.Debug("*文件【" + fileId + "】已经执行过清理临时目录的动作，不再重复执行清理动作。");
                return;
            }

            try
            {
                // The mark is set before any work. A run that fails or returns early still counts,
                // and the sweep is not retried for that fileId.
                HasRunCleanupLocalSyncTmpMap.AddOrUpdate(fileId, true, delegate(string k, bool v) { return true; });

                string localSyncTmpDir = GetLocalSyncFileTmpDir(localSyncFileFullName);
                DirectoryInfo localSyncTmpDirInfo = new DirectoryInfo(localSyncTmpDir);
                // A missing folder is created and the sweep ends, since a new folder has nothing
                // to clean.
                if (!localSyncTmpDirInfo.Exists)
                {
                    Directory.CreateDirectory(localSyncTmpDir);
                    logger.Warn("*清理程序发现错误：同步文件的临时目录【" + localSyncTmpDir + "】不存在，自动创建上！");
                    return;
                }

                if (localSyncTmpDirInfo.GetFiles().Length == 0)
                {
                    logger.Debug("*目录里没有任何文件，跳过执行清理动作。");
                    //有可能是被上次清理删除完了，或者是第一次执行遍历，或者目录里面本来就没有文件
                    return;
                }

                foreach (FileInfo fi in localSyncTmpDirInfo.GetFiles())
                {
                    /**
                     * 只清理最近最久没有访问过的文件，
                     * 这样应用程序正在使用的上传文件或者正在下载的文件 就不会被删除掉，
                     * 随着应用程序每次对文件作上传校验 或者 下载拷贝，下载拷贝都会访问生成的文件，
                     * 文件会一直被访问，直到这些文件消失
                     */
                    DateTime lastAccessTime = fi.LastAccessTimeUtc;
                    // TimeSpan.Days counts whole days only. With a lifecycle of 3, a file last
                    // accessed 3 days and 23 hours ago gives Days = 3 and is kept; it goes once 4
                    // full days have passed.
                    if (DateTime.UtcNow.Subtract(lastAccessTime).Days > HWFileSyncConfig.TempFileCopyLifeCycle4Day)
                    {
                        // Only names containing one of the two prefixes are deleted, so other
                        // files in tmp stay whatever their age.
                        if (!string.IsNullOrEmpty(fi.Name)
                            && (fi.Name.Contains(CopyFilenamePrefix4Upload)
                            || fi.Name.Contains(CopyFilenamePrefix4Down)))
                        {
                            HWFileUtil.UnReadOnly(fi.FullName);
                            HWFileUtil.UnHide(fi.FullName);
                            File.Delete(fi.FullName);
                            logger.Warn("文件【" + fi.FullName + "】的最后访问时间距离现在已经超过了最大的同步文件临时拷贝副本的有效期天数【" + HWFileSyncConfig.TempFileCopyLifeCycle4Day + "】，自动删除掉。");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any error, including one partway through the loop, ends the sweep here. Files
                // not yet visited are left for the next process, since the fileId is already
                // marked.
                logger.Error("*清理同步文件临时目录发生异常：", e);
            }
        }

        /// <summary>
        /// Returns the "tmp" folder beside the file and creates it if needed. The file itself does
        /// not have to exist, because only its directory name is used.
        /// </summary>
        private static string GetLocalSyncFileTmpDir(string localSyncFileFullName)
        {
            FileInfo localSyncFileInfo = new FileInfo(localSyncFileFullName);
            string localSyncTmpDir = Path.Combine(localSyncFileInfo.DirectoryName, "tmp");
            if (!Directory.Exists(localSyncTmpDir))
            {
                // The string literal is interned, so every caller locks the same object. The
                // second Exists check skips creation when another thread made the folder while
                // this one waited.
                lock ("GetLocalSyncFileTmpDir")
                {
                    if (!Directory.Exists(localSyncTmpDir))
                    {
                        Directory.CreateDirectory(localSyncTmpDir);
                    }
                }
            }
            return localSyncTmpDir;
        }
    }
}
