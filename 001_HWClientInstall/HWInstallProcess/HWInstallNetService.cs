/*
 * Talks to the publishing server in three stages that callers run in order.
 * ApplyForNewVersionFromServer fills a NewVersionInfo, ApplyDownloadUrl adds a URL for each
 * package not yet on disk, and DownloadFiles fetches those packages in the background and records
 * where each one was saved. A package counts as present when its _downloadZipLocalPath names an
 * existing file, so offline packages skip both the URL request and the download. Every method logs
 * a failure and returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using HWInstallProcess.api.rest;
using JalviRix;
using JalviRix.bean;
using JalviRix.common.fingerprint.impl;
using JalviRix.core.download.bean;

namespace HWInstallProcess
{
    /// <summary>
    /// 与服务器交互：请求新版本、下载地址，下载安装包
    /// </summary>
    public static class HWInstallNetService
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 向服务器请求新版本，填写newVersion；失败返回false
        /// </summary>
        public static bool ApplyForNewVersionFromServer(int productId, string requestVersion, string userId, NewVersionInfo newVersion)
        {
            try
            {
                var version = new SoftPublishVersionRestProxy().applyForNewVersion(productId, requestVersion, userId);
                // A null reply, or one without a version name, means no new version is available,
                // and newVersion is then left untouched.
                if (version == null || string.IsNullOrEmpty(version.versionName))
                {
                    return false;
                }
                newVersion._versionName = version.versionName;
                // An unknown productId throws KeyNotFoundException here, and the catch turns that
                // into false after some fields are already written.
                newVersion._productName = HWInstallTool.ValidProductInfo[productId].Item1;
                newVersion._applyTitle = version.title ?? "";
                newVersion._applyContent = version.content ?? "";
                newVersion._applyFileKey = version.fileKey;
                newVersion._applyFileHash = version.fileHash;
                // These three are cleared here and filled later, in order, by ApplyDownloadUrl,
                // DownloadFiles and the install step.
                newVersion._applyVersionUrl = "";
                newVersion._fileSize = version.fileSize;
                newVersion._downloadZipLocalPath = "";
                newVersion._installDestPath = "";
                newVersion._minRevitVersion = version.minRevitVersion;
                newVersion._maxRevitVersion = version.maxRevitVersion;
                return true;
            }
            catch (Exception ex)
            {
                log.Error("请求新版本出错：", ex);
                return false;
            }
        }

        /// <summary>
        /// 请求每个安装包的下载地址；已在本地的（离线）包跳过
        /// </summary>
        public static bool ApplyDownloadUrl(List<InstallVersionInfo> allInstallInfos)
        {
            try
            {
                var proxy = new SoftPublishVersionRestProxy();
                // This uses the same filter as DownloadFiles, so the packages that get URLs here
                // are exactly the ones downloaded there.
                foreach (var info in allInstallInfos.Where(p => !File.Exists(p._newVersion._downloadZipLocalPath)))
                {
                    var url = proxy.applyDownloadUrl(info._iProductId, info._newVersion._versionName, info._newVersion._applyFileKey);
                    // The first empty URL ends the loop, and packages handled before it keep their
                    // new URLs.
                    if (string.IsNullOrEmpty(url))
                    {
                        return false;
                    }
                    info._newVersion._applyVersionUrl = url;
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error("请求下载地址出错：", ex);
                return false;
            }
        }

        /// <summary>
        /// 后台依次下载所有安装包（按_applyFileHash的标准MD5和_fileSize校验），在调用者的线程（UI线程）上回调进度：
        /// (安装信息集, 所有文件已下载大小, 下载总大小, 下载速度, 预计剩余时间)。
        /// 全部校验通过后才回调一次已下载大小等于总大小；失败或取消时回调0和"下载失败"。
        /// </summary>
        public static Task<bool> DownloadFiles(List<InstallVersionInfo> allInstallInfos, Action<List<InstallVersionInfo>, long, long, string, string> callback, CancellationToken cancel = default(CancellationToken))
        {
            // The context is captured on the caller's thread before Task.Run so progress can be
            // posted back to it; with no context, as in a console caller, the callback runs on the
            // download thread.
            var context = SynchronizationContext.Current;
            var infos = allInstallInfos.Where(p => !File.Exists(p._newVersion._downloadZipLocalPath)).ToList();
            // The total counts only the packages still to fetch; for example, packages of 100 and
            // 50 bytes give 150.
            long totalSize = infos.Sum(p => p._newVersion._fileSize);
            Action<long, string, string> report = (size, speed, remainTime) =>
            {
                if (context == null)
                {
                    callback(allInstallInfos, size, totalSize, speed, remainTime);
                }
                else
                {
                    context.Post(o => callback(allInstallInfos, size, totalSize, speed, remainTime), null);
                }
            };
            return Task.Run(() =>
            {
                long finishedSize = 0;
                //下载线程在DownPlus返回后仍可能送来进度，返回后的进度不再转发
                object reportLocker = new object();
                try
                {
                    foreach (var info in infos)
                    {
                        var newVersion = info._newVersion;
                        // Each package goes to a fixed temp name, for example 2_3.0.1.zip for
                        // product 2 and version 3.0.1, so an earlier partial file with that name
                        // is reused as the target.
                        string localPath = Path.Combine(Path.GetTempPath(), "HWClientInstall", info._iProductId + "_" + newVersion._versionName + ".zip");
                        var fileDownInfo = new FileDownInfo
                        {
                            Filename = Path.GetFileName(localPath),
                            Size = newVersion._fileSize,
                            URL = newVersion._applyVersionUrl,
                            Fingerprint = newVersion._applyFileHash,
                            FingerprintCalculator = new HWFileFingerprintCalculator4StandardMD5()
                        };
                        FileDownError error = null;
                        bool bFileDone = false;
                        var progress = new DownloadProgress(r =>
                        {
                            lock (reportLocker)
                            {
                                // The latest error reported is kept, and a later report without an
                                // error does not clear it.
                                error = r.fileDownError ?? error;
                                //整个下载的最后一次回调留到全部校验之后
                                if (!bFileDone && r.fileDownError == null && finishedSize + r.fileSize4HasDownloaded < totalSize)
                                {
                                    report(finishedSize + r.fileSize4HasDownloaded, r.speed, r.remainTime);
                                }
                            }
                        });
                        bool bDown = HWFileDownloadClient.GetInstance().DownPlus(fileDownInfo, localPath, progress, cancel);
                        // The flag is set under the same lock, so no report from this file is
                        // forwarded once DownPlus has returned, even if one is still in flight.
                        lock (reportLocker)
                        {
                            bFileDone = true;
                        }
                        // A false return, a reported error or a missing file each count as
                        // failure, and the exception ends the whole loop, so later packages are
                        // not downloaded.
                        if (!bDown || error != null || !File.Exists(localPath))
                        {
                            throw new Exception("下载失败：" + fileDownInfo.URL + (error == null ? "" : " " + error.message));
                        }
                        newVersion._downloadZipLocalPath = localPath;
                        // The base moves on by the declared size rather than the reported bytes,
                        // so the next file's progress adds to a fixed offset.
                        finishedSize += newVersion._fileSize;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("下载安装包出错：", ex);
                    report(0, "下载失败", "");
                    return false;
                }
                // When nothing needed downloading, totalSize is 0 and this single report carries 0
                // of 0.
                report(totalSize, "", "");
                return true;
            });
        }

        /// <summary>
        /// 在下载线程上直接转发进度（Progress&lt;T&gt;会异步投递，顺序和时机都不确定）
        /// </summary>
        private class DownloadProgress : IProgress<FileDownResult>
        {
            private readonly Action<FileDownResult> _handler;

            public DownloadProgress(Action<FileDownResult> handler)
            {
                _handler = handler;
            }

            public void Report(FileDownResult value)
            {
                _handler(value);
            }
        }
    }
}
