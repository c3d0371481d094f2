/*
 * A console driver that starts one file sync client through HWFileSyncClientSupervisor, then runs
 * a list of named steps from the command line against a synced file and prints each result. The
 * handler sends lock, token and CDN requests to a REST server and turns upload and download
 * outcomes into strings in a shared static queue. Wait blocks on that queue until an event of the
 * wanted kind arrives or two minutes pass with none. The loop shares state across steps: path,
 * which init or open fills, is the local file that later steps edit, check or hash; held keeps a
 * stream open as another program would; file and rename change fileId and filename partway
 * through. So init or open must come before any step that uses path, which starts empty.
 */
using JalviRix;
using JalviRix.bean;
using JalviRix.common.fingerprint.impl;
using JalviRix.core.rest;
using JalviRix.core.sync;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.callback;
using JalviRix.core.sync.constant;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace JalviRixExample
{
    /// <summary>
    /// 宿主的文件同步业务处理器：锁、令牌和CDN的请求都经HWRestClient交给服务器，结果和进度输出到控制台。
    /// 每次回调都在宿主的应用程序域里的一份新副本上执行，所以上传/下载的结果经静态的Events交给等待的步骤。
    /// </summary>
    [Serializable]
    public class SyncBusinessHandler : IHWFileSyncBusinessHandler
    {
        /// <summary>
        /// Every outcome callback adds one line that begins with "down" or "up", and Wait takes
        /// lines in the order they arrived, so an event left over from an earlier step can satisfy
        /// a later wait of the same kind.
        /// </summary>
        public static BlockingCollection<string> Events = new BlockingCollection<string>();

        /// <summary>
        /// Base address passed to every HWRestClient call made by this handler.
        /// </summary>
        private readonly string server;

        public SyncBusinessHandler(string server) { this.server = server; }

        /// <summary>
        /// Looked up on each use rather than kept in a field, so the handler stores nothing but the
        /// server address.
        /// </summary>
        private static IHWRestClient Rest { get { return HWRestClient.GetInstance(); } }

        /// <summary>
        /// Builds one URL path placeholder with its value percent-escaped, so an id with a space or
        /// '/' stays one path segment; for example, "a b" becomes "a%20b".
        /// </summary>
        private static Placeholder P(string name, string value) { return new Placeholder { name = name, value = Uri.EscapeDataString(value) }; }

        /// <summary>
        /// Apply (POST), refresh (PUT) and release (DELETE) all address sync/lock; apply and
        /// refresh send their fields as a JSON body built from an anonymous object.
        /// </summary>
        public HWSyncFileUploadLockerApplyResult ApplycGlobalUploadLocker(string fileId, string uid, string hardwareCode, string clientIP)
        {
            return Rest.ExecutePost4Json<HWSyncFileUploadLockerApplyResult>(server, new { fileId, uid, hardwareCode, clientIP }, "sync/lock");
        }

        public HWSyncFileUploadLockerApplyResult RefreshcGlobalUploadLocker(string fileId, string uid, string hardwareCode)
        {
            return Rest.ExecutePut4Json<HWSyncFileUploadLockerApplyResult>(server, new { fileId, uid, hardwareCode }, "sync/lock");
        }

        /// <summary>
        /// Release puts the three keys in the path instead of a body, and keeps only the success
        /// flag of the reply.
        /// </summary>
        public bool ReleasecGlobalUploadLocker(string fileId, string uid, string hardwareCode)
        {
            return Rest.ExecuteDelete4Json<HWSyncFileUploadLockerApplyResult>(server, "sync/lock/{fileId}/{uid}/{hardwareCode}",
                P("fileId", fileId), P("uid", uid), P("hardwareCode", hardwareCode)).success;
        }

        public HWSyncFileCDNStatus GetCDNStatus(string hardwareCode)
        {
            return Rest.ExecuteGet4Json<HWSyncFileCDNStatus>(server, "sync/cdn/{hardwareCode}", P("hardwareCode", hardwareCode));
        }

        /// <summary>
        /// Every token request is posted to sync/token/{kind}, and the kind picks the server
        /// endpoint; for example, "chunk-down" gives sync/token/chunk-down.
        /// </summary>
        private T Token<T>(string kind, object body) where T : new()
        {
            return Rest.ExecutePost4Json<T>(server, body, "sync/token/{kind}", P("kind", kind));
        }

        public HWFileSyncTokenApplyResult ApplySFVLRGetToken(string fileId, string pubKey) { return Token<HWFileSyncTokenApplyResult>("sfvlr-get", new { fileId, pubKey }); }

        public HWFileSyncTokenApplyResult ApplySFVLRUpdateToken(string fileId, string pubKey) { return Token<HWFileSyncTokenApplyResult>("sfvlr-update", new { fileId, pubKey }); }

        public HWFileSyncTokenApplyResult ApplySFVDownToken(string fileId, long version, string pubKey) { return Token<HWFileSyncTokenApplyResult>("sfv-down", new { fileId, version, pubKey }); }

        public HWFileSyncTokenApplyResult ApplySFVUploadToken(string fileId, long version, string pubKey) { return Token<HWFileSyncTokenApplyResult>("sfv-upload", new { fileId, version, pubKey }); }

        public HWFileSyncTokenApplyResult ApplyFileChunkDownToken(string fileId, List<KeyValuePair<long, long>> chunks, string pubKey) { return Token<HWFileSyncTokenApplyResult>("chunk-down", new { fileId, chunks, pubKey }); }

        /// <summary>
        /// The chunk list is sent under the field name chunks, the same JSON name that the
        /// chunk-down request uses.
        /// </summary>
        public HWFileSyncTokenApplyResult ApplyFileChunkUploadToken(string fileId, List<KeyValuePair<long, long>> chunkVersions, string pubKey) { return Token<HWFileSyncTokenApplyResult>("chunk-upload", new { fileId, chunks = chunkVersions, pubKey }); }

        public HWAttachUploadTokenApplyResult ApplyAttachmentUploadToken(string fileId, string filename, string pubKey) { return Token<HWAttachUploadTokenApplyResult>("attach-upload", new { fileId, filename, pubKey }); }

        public void ReportDownProgress(HWSyncFileSumInfo info) { Report("down", info); }

        public void ReportUploadProgress(HWSyncFileSumInfo info) { Report("up", info); }

        /// <summary>
        /// Prints only the report whose transferred bytes equal the total, which is the final one.
        /// Reports in between are dropped, so a transfer that stops short prints nothing here.
        /// </summary>
        private static void Report(string kind, HWSyncFileSumInfo info)
        {
            if (info.transferredBytes == info.totalBytes) Console.WriteLine("progress: " + kind + " " + info.transferredBytes + "/" + info.totalBytes + " " + info.Speed2Show);
        }

        /// <summary>
        /// Outcome callbacks only queue a line, and Wait matches on its first word.
        /// </summary>
        public void DoAfterSuccessDown(string fileId, string uid, long version) { Events.Add("down ok v" + version); }

        public void DoAfterFailedDown(string fileId, string uid, long version, HWFailureLevel failureLevel, string message) { Events.Add("down failed " + failureLevel + " " + message); }

        public void DoAfterSuccessUpload(string fileId, string uid) { Events.Add("up ok"); }

        public void DoAfterFailedUpload(string fileId, string uid, HWFailureLevel failureLevel, string message, HWFileSyncFault fileSyncFault = HWFileSyncFault.Unknown) { Events.Add("up failed " + failureLevel + " " + message); }
    }

    /// <summary>
    /// 自身没有[Serializable]的处理器：StartupNewOneClient拒绝它。
    /// </summary>
    public class UnmarkedHandler : SyncBusinessHandler
    {
        /// <summary>
        /// Adds nothing. Only the missing attribute, which a subclass does not inherit, sets it
        /// apart from its base.
        /// </summary>
        public UnmarkedHandler(string server) : base(server) { }
    }

    /// <summary>
    /// 同步模式：宿主经文件同步客户端打开一个同步文件，按顺序执行给定的步骤。
    /// 用法：JalviRixExample.exe &lt;serverUrl&gt; sync &lt;syncRoot&gt; &lt;configRoot&gt; &lt;uid&gt; &lt;fileId&gt; &lt;filename&gt; &lt;step&gt;...
    /// 步骤：check init open:edit|readonly edit:&lt;offset&gt; up waitup down export:&lt;version&gt;:&lt;dir&gt; cancelup canceldown
    /// saveas:&lt;path&gt; attach:&lt;name&gt; cleanup hold lock badstart sleep:&lt;ms&gt;
    /// share:&lt;attachment&gt; rename:&lt;filename&gt; file:&lt;fileId&gt;:&lt;filename&gt; badroot readonly
    /// </summary>
    public static class SyncExample
    {
        /// <summary>
        /// a holds five fixed values (sync root, config root, uid, fileId, filename) followed by
        /// the steps from index 5 on. The method returns 0 in every case that finishes, so failures
        /// show only in the printed lines.
        /// </summary>
        public static int Run(string server, string[] a)
        {
            string syncRoot = a[0], configRoot = a[1], uid = a[2], fileId = a[3], filename = a[4];
            // Both roots are created before startup, because a missing sync root makes startup
            // fail, as the badroot step shows.
            Directory.CreateDirectory(syncRoot);
            Directory.CreateDirectory(configRoot);
            HWFileSyncClient client;
            // The name "sync-" plus uid is reused by the badstart step to show that a second start
            // under a name in use is refused.
            bool started = HWFileSyncClientSupervisor.StartupNewOneClient(out client, "sync-" + uid, new SyncBusinessHandler(server), syncRoot, configRoot);
            Console.WriteLine("startup: " + started);
            // path stays empty until init, open or rename sets it.
            string path = "", msg;
            // Set by hold or share. Whichever stream it holds at the end is closed after all
            // steps.
            FileStream held = null;
            for (int i = 5; i < a.Length; i++)
            {
                // Splits at the first colon only. For example, export:3:C:\out gives "export" and
                // "3:C:\out", and the export case splits the second part again into version 3 and
                // C:\out. A step that has no colon gives a one-element array.
                string[] s = a[i].Split(new[] { ':' }, 2);
                switch (s[0])
                {
                    case "init":
                        // Uses Aliyun storage with the Aliyun Content-MD5 fingerprint. The second
                        // value printed asks again whether the meta now exists.
                        bool ok = client.InitLocalSyncFileMeta(fileId, uid, new HWSyncFileBasicMeta { filename = filename, storageType = "Aliyun", fingerprintCalculator = new HWFileFingerprintCalculator4AliyunContentMD5() }, out path, out msg);
                        Console.WriteLine("init: " + ok + " " + client.HasInitLocalSyncFileMeta(fileId, uid) + " " + path + " " + msg);
                        break;
                    case "check":
                        // Each line prints the call's own success first, then the out value and
                        // the message.
                        bool b; long v;
                        Console.WriteLine("exist: " + client.CheckLocalFileIsExist(fileId, uid, out b, out msg) + " " + b + " " + msg);
                        Console.WriteLine("changed: " + client.CheckLocalFileIsChanged(fileId, uid, out b, out msg) + " " + b + " " + msg);
                        Console.WriteLine("latest: " + client.CheckLocalFileIsLatestVersion(fileId, uid, out b, out msg) + " " + b + " " + msg);
                        Console.WriteLine("locked: " + client.CheckLocalFileIsLocked(fileId, uid, out b, out msg) + " " + b + " " + msg);
                        Console.WriteLine("waiting: " + client.CheckLocalFileIsWaiting2DownChange(fileId, uid, out b, out msg) + " " + b + " " + msg);
                        Console.WriteLine("server version: " + client.GetServerFileLatestVersion(fileId, uid, out v, out msg) + " " + v + " " + msg);
                        Console.WriteLine("local version: " + client.GetLocalFileVersion(fileId, uid, out v, out msg) + " " + v + " " + msg);
                        break;
                    case "open":
                        // Any argument other than "edit" opens the file read-only.
                        Console.WriteLine("open: " + client.SetLocalFileOpenModel(fileId, uid, s[1] == "edit" ? HWFileOpenModel.EDIT : HWFileOpenModel.READ_ONLY, out path, out msg) + " " + msg);
                        break;
                    case "edit":
                        // 宿主的编辑器改写文件里的几个字节
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write)) { fs.Seek(long.Parse(s[1]), SeekOrigin.Begin); fs.Write(Guid.NewGuid().ToByteArray(), 0, 16); }
                        break;
                    case "up":
                        // The trigger returns nothing to print, and the result comes back only as
                        // a callback, hence the wait.
                        client.TriggerUploadChangeTask(fileId, uid);
                        Wait("up");
                        break;
                    case "waitup":
                        // Only waits, for an upload that no trigger step in this run started.
                        Wait("up");
                        break;
                    case "down":
                        // Unlike upload, triggering a download reports whether it was accepted;
                        // that is printed before the wait.
                        Console.WriteLine("down: " + client.TriggerDownChangeTask(fileId, uid, out msg) + " " + msg);
                        Wait("down");
                        break;
                    case "export":
                        string[] e = s[1].Split(new[] { ':' }, 2);
                        // Exports version e[0] into folder e[1], and the step then waits for a
                        // down event.
                        client.ExportServerFileAsync(fileId, uid, long.Parse(e[0]), e[1]);
                        Wait("down");
                        break;
                    case "cancelup":
                        client.CancelUpload(fileId, uid);
                        break;
                    case "canceldown":
                        client.CancelDown(fileId, uid);
                        break;
                    case "saveas":
                        Console.WriteLine("saveas: " + client.SaveAsLocalFile(fileId, uid, s[1]));
                        break;
                    case "attach":
                        string root;
                        client.GetSyncAttachmentRoot(fileId, uid, out root, out msg);
                        File.WriteAllText(Path.Combine(root, s[1]), s[1]);
                        Console.WriteLine("attach: " + client.SetSyncAttachments(fileId, uid, out msg, s[1]) + " " + root + " " + msg);
                        break;
                    case "cleanup":
                        client.CleanupAfterClosedFile(fileId, uid);
                        // Reads the local file's read-only attribute right after cleanup to show
                        // what cleanup leaves on it.
                        Console.WriteLine("cleanup: readonly=" + File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
                        break;
                    case "hold":
                        // 别的程序占用着文件
                        held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                        break;
                    case "lock":
                        // 宿主自己申请全局上传锁并一直持有，像正在保存文件的用户那样
                        Console.WriteLine("lock: " + new SyncBusinessHandler(server).ApplycGlobalUploadLocker(fileId, uid, TorleTor.CommonUtil.HWHardwareCodeUtil.getHardwareCode(), "").success);
                        break;
                    case "badstart":
                        // 空名、已用的名称（含前后空格）和没有[Serializable]的处理器都启动不了
                        HWFileSyncClient other;
                        // The four results print in the order listed above, separated by spaces.
                        Console.WriteLine("badstart: " + HWFileSyncClientSupervisor.StartupNewOneClient(out other, "", new SyncBusinessHandler(server), syncRoot, configRoot)
                            + " " + HWFileSyncClientSupervisor.StartupNewOneClient(out other, "sync-" + uid, new SyncBusinessHandler(server), syncRoot, configRoot)
                            + " " + HWFileSyncClientSupervisor.StartupNewOneClient(out other, " sync-" + uid + " ", new SyncBusinessHandler(server), syncRoot, configRoot)
                            + " " + HWFileSyncClientSupervisor.StartupNewOneClient(out other, "unmarked", new UnmarkedHandler(server), syncRoot, configRoot));
                        break;
                    case "sleep":
                        Thread.Sleep(int.Parse(s[1]));
                        break;
                    case "share":
                        // 别的程序只读打开着附件
                        client.GetSyncAttachmentRoot(fileId, uid, out root, out msg);
                        // FileShare.Read lets others read the attachment but not open it for
                        // writing.
                        held = new FileStream(Path.Combine(root, s[1]), FileMode.Open, FileAccess.Read, FileShare.Read);
                        break;
                    case "rename":
                        // 服务器上的文件改了名
                        filename = s[1];
                        // Runs init again for the same fileId under the new filename.
                        goto case "init";
                    case "file":
                        // 之后的步骤换成另一个同步文件
                        string[] f = s[1].Split(new[] { ':' }, 2);
                        // Only the ids change; path still points at the old file until init or
                        // open runs for the new one.
                        fileId = f[0];
                        filename = f[1];
                        break;
                    case "badroot":
                        // 同步根目录不存在时启动不了
                        HWFileSyncClient noRoot;
                        // Uses its own name, so a failure here comes from the missing folder and
                        // not from a name already in use.
                        Console.WriteLine("badroot: " + HWFileSyncClientSupervisor.StartupNewOneClient(out noRoot, "badroot-" + uid, new SyncBusinessHandler(server), Path.Combine(syncRoot, "missing"), configRoot));
                        break;
                    case "readonly":
                        Console.WriteLine("readonly: " + File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
                        break;
                }
                // After each transfer step, the MD5 of the local file is printed so that runs can
                // be compared. This is skipped once any stream is held; under hold, opening the
                // file would fail.
                if (held == null && (s[0] == "down" || s[0] == "up" || s[0] == "waitup"))
                {
                    // ReadWrite sharing lets the hash read a file that another opener may still
                    // have open for writing. A missing file gives a null stream, which using
                    // allows, and prints "none".
                    using (var md5 = MD5.Create())
                    using (var fs = File.Exists(path) ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : null)
                        Console.WriteLine("file: " + (fs != null ? BitConverter.ToString(md5.ComputeHash(fs)) : "none"));
                }
            }
            if (held != null) held.Close();
            return 0;
        }

        /// <summary>
        /// Takes events with a 120 s timeout that starts again after each one, printing every
        /// event. It returns on the first event that starts with kind, so "up" matches both "up ok"
        /// and "up failed ..."; events of the other kind are taken off the queue and lost.
        /// </summary>
        private static void Wait(string kind)
        {
            string ev;
            // 上传和下载在同步客户端自己的线程里执行，结果经业务处理器回来
            while (SyncBusinessHandler.Events.TryTake(out ev, 120000))
            {
                Console.WriteLine("callback: " + ev);
                if (ev.StartsWith(kind)) return;
            }
            // Reached only after 120 s with no event at all.
            Console.WriteLine("callback: none");
        }
    }
}
