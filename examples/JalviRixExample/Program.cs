/*
 * A command-line sample that exercises the library end to end: a REST GET for this machine's CDN
 * status, an upload of a file, then a download of it back with an MD5 check. The exit code is 1
 * for missing arguments, 2 for a failed or mismatched download and 0 for success, and "sync" as
 * the second argument hands off to SyncExample.
 */
using JalviRix;
using JalviRix.bean;
using JalviRix.common.fingerprint.impl;
using JalviRix.core.download.bean;
using JalviRix.core.sync.bean;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace JalviRixExample
{
    /// <summary>
    /// 像宿主程序那样使用JalviRix：一次REST调用、一次上传（GaltariaLocal）和一次下载。
    /// 用法：JalviRixExample.exe &lt;serverUrl&gt; [fileToUpload]，或同步模式（见SyncExample）
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: JalviRixExample.exe <serverUrl> [fileToUpload]");
                return 1;
            }
            string server = args[0].TrimEnd('/') + "/";
            if (args.Length > 1 && args[1] == "sync")
            {
                // The sync arguments start after the server and the word "sync".
                return SyncExample.Run(server, args.Skip(2).ToArray());
            }
            // Without a file argument, a 256 KiB file of random bytes is generated in the temp
            // folder.
            string file = args.Length > 1 ? args[1] : MakeSampleFile();

            // REST：查询本机的CDN状态
            string hardwareCode = Environment.MachineName;
            // The Placeholder fills {hardwareCode} in the path template with the machine name.
            HWSyncFileCDNStatus cdn = HWRestClient.GetInstance().ExecuteGet4Json<HWSyncFileCDNStatus>(server, "sync/cdn/{hardwareCode}",
                new Placeholder { name = "hardwareCode", value = hardwareCode });
            Console.WriteLine("REST: CDN enabled for " + cdn.hardwareCode + ": " + cdn.enabled);

            // 上传：upToken就是上传地址
            string url = server + "files/example/" + Path.GetFileName(file);
            // The same URL is used later for the download, so the file is fetched from where it
            // was just uploaded.
            HWFileUploadResult uploaded = new HWFileUploadClient().upload("GaltariaLocal", url, Path.GetFileName(file), file,
                new SyncProgress<HWFileUploadProgress>(p =>
                {
                    if (p.IsFinished) Console.WriteLine("UPLOAD: " + p.ProgressPercentage + "% " + p.Message);
                }), CancellationToken.None);
            Console.WriteLine("UPLOAD: success=" + uploaded.success + " hash=" + uploaded.hash);

            // 下载：按服务器给的hash（MD5）校验
            string target = Path.Combine(Path.GetTempPath(), "JalviRixExample", Path.GetFileName(file));
            // An earlier copy of the target is removed so the check below can only see a file from
            // this run.
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            var info = new FileDownInfo
            {
                Filename = Path.GetFileName(file),
                Size = new FileInfo(file).Length,
                URL = url,
                Fingerprint = uploaded.hash,
                FingerprintCalculator = new HWFileFingerprintCalculator4StandardMD5()
            };
            bool downloaded = HWFileDownloadClient.GetInstance().DownPlus(info, target, new SyncProgress<FileDownResult>(r =>
                {
                    // Only an error or the completed size is printed, so intermediate progress
                    // stays quiet.
                    if (r.fileDownError != null || r.fileSize4HasDownloaded == info.Size)
                        Console.WriteLine("DOWNLOAD: " + r.fileSize4HasDownloaded + "/" + info.Size + (r.fileDownError == null ? "" : " " + r.fileDownError.message));
                }), CancellationToken.None);
            // The MD5 is recomputed independently, so success needs DownPlus to succeed, the file
            // to exist and its hash to match the upload's hash.
            bool same = downloaded && File.Exists(target) && new HWFileFingerprintCalculator4StandardMD5().Calculate(target) == uploaded.hash;
            Console.WriteLine("DOWNLOAD: " + (same ? "ok " : "failed ") + target);
            return same ? 0 : 2;
        }

        private static string MakeSampleFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "JalviRixExample-sample.bin");
            // The buffer is 256 × 1024 = 262,144 bytes.
            var bytes = new byte[256 * 1024];
            new Random().NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        /// <summary>
        /// 在报告的线程上直接输出进度
        /// </summary>
        private class SyncProgress<T> : IProgress<T>
        {
            /// <summary>
            /// Reports run on whichever thread calls Report, unlike Progress&lt;T&gt;, which posts
            /// to a captured context.
            /// </summary>
            private readonly Action<T> report;

            public SyncProgress(Action<T> report)
            {
                this.report = report;
            }

            public void Report(T value)
            {
                report(value);
            }
        }
    }
}
