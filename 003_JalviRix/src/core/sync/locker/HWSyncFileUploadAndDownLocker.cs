/*
 * Hands out one shared string per fileId from a process-wide concurrent dictionary, creating the
 * entry on first request, so every caller asking for the same fileId gets the same string
 * instance.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JalviRix.core.sync.locker
{
    /// <summary>
    /// 同步文件上传下载锁类
    /// -------------------
    /// 注意：该类为程序集内部作用域，不要外部项目去直接引用
    /// 注意：在同一个文件，要么是上传，要么是下载，两者不能同时进行
    /// 注意：防止多线程，CM网络盘下载和上传出问题
    /// -------------------
    /// </summary>
    internal class HWSyncFileUploadAndDownLocker
    {
        #region v定义文件上传下载使用的锁对象
        //注意：约定--于同一文档不会上传下载同时进行，故以递联方式考虑，字符串最优！
        private static ConcurrentDictionary<string, string> SyncFileUploadAndDownLockerMap = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// 获取文件上传下载锁
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="syncFileUploadAndDownLocker"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        protected internal static bool GetLocker(string fileId, out string syncFileUploadAndDownLocker, out string msg)
        {
            msg = "";
            syncFileUploadAndDownLocker = null;
            if (!SyncFileUploadAndDownLockerMap.ContainsKey(fileId))
            {
                // A failed TryAdd is tolerated when another thread added the key between the check
                // and the add; the call fails only if the key is still absent afterwards.
                if (!SyncFileUploadAndDownLockerMap.TryAdd(fileId, fileId) && !SyncFileUploadAndDownLockerMap.ContainsKey(fileId))
                {

                    msg = "添加到文件上传下载锁字典失败。";
                    return false;
                }
            }


            // The stored instance is read back instead of returning fileId, because a racing
            // thread may have stored a different string object for the same id.
            if (!SyncFileUploadAndDownLockerMap.TryGetValue(fileId, out syncFileUploadAndDownLocker))
            {
                msg = "获取文件上传下载锁失败。";
                return false;
            }

            return true;
        }
        #endregion
    }
}
