/*
 * Runs the installer's network jobs (version lookup, download URL, download, reports) against a
 * local HWRestServer over a temporary data folder. The constructor publishes fixed-size package
 * zips under soft/<productId>/<version>.zip, starts the server and points the static
 * SoftPublishVersionRestProxy domain at it. Dispose stops the server and puts the domain back. A
 * download needs NewVersion first, then ApplyDownloadUrl, then DownloadFiles, since each step
 * fills fields of InstallVersionInfo that the next one reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HWInstallProcess;
using HWInstallProcess.api.rest;
using HWServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Install
{
    /// <summary>
    /// The installer's server jobs against the HWServer stand-in. In the "Registry" collection because
    /// SoftPublishVersionRestProxy._serverDomainName is a static setting.
    /// </summary>
    [Collection("Registry")]
    public class HWInstallNetServiceTests : IDisposable
    {
        /// <summary>
        /// xunit builds one instance per test, so every test gets its own data folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hwserver_" + Guid.NewGuid().ToString("N"));
        private readonly HWRestServer _server;

        public HWInstallNetServiceTests()
        {
            // The sizes drive the totals checked below. The total of 70000 in
            // DownloadFiles_TwoPackagesReachTheTotalOnce is 50000 + 20000, so product 2 must
            // resolve to 3.0.10, although as strings "3.0.9" sorts after "3.0.10".
            Publish(2, "3.0.9", 30000);
            Publish(2, "3.0.10", 50000);
            Publish(3, "2.0.0", 20000);
            // Port is 0 here, so the real port is read back from BaseUrl once the server has
            // started.
            _server = new HWRestServer(new HWServerOptions { Port = 0, DataFolder = _dir, Encrypt = true });
            _server.Start();
            // Host and port only, with no scheme.
            SoftPublishVersionRestProxy._serverDomainName = "127.0.0.1:" + new Uri(_server.BaseUrl).Port;
        }

        public void Dispose()
        {
            _server.Stop();
            // Resets the static domain so that a later test in the collection does not reach this
            // instance's stopped server.
            SoftPublishVersionRestProxy._serverDomainName = "common.vendor.example";
            Directory.Delete(_dir, true);
            // HWClientInstall lies outside _dir and is shared by every test, so it is removed on
            // its own and only if present.
            if (Directory.Exists(Path.Combine(Path.GetTempPath(), "HWClientInstall")))
            {
                Directory.Delete(Path.Combine(Path.GetTempPath(), "HWClientInstall"), true);
            }
        }

        private void Publish(int productId, string version, int size)
        {
            var bytes = new byte[size];
            // Seeding with the size makes each package's bytes the same from run to run, so the
            // byte comparison below can check the file it downloads.
            new Random(size).NextBytes(bytes);
            Directory.CreateDirectory(Path.Combine(_dir, "soft", productId.ToString()));
            File.WriteAllBytes(Path.Combine(_dir, "soft", productId.ToString(), version + ".zip"), bytes);
        }

        private static InstallVersionInfo NewVersion(int productId, string requestVersion = "")
        {
            var info = new InstallVersionInfo(productId);
            // An empty requestVersion is what both download tests use. The chosen version is
            // written into info._newVersion.
            Assert.True(HWInstallNetService.ApplyForNewVersionFromServer(productId, requestVersion, "u1", info._newVersion));
            return info;
        }

        /// <summary>
        /// The callbacks run on the caller's thread context; xunit's posts them to the thread pool, out
        /// of order, so the downloads here run with none and call back in order on the download thread.
        /// </summary>
        private static bool DownloadWithoutUIThread(List<InstallVersionInfo> infos, Action<List<InstallVersionInfo>, long, long, string, string> callback, CancellationToken cancel = default(CancellationToken))
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                // .Result blocks this thread. With no context, the continuations do not need to
                // come back to it, so the wait cannot deadlock.
                return HWInstallNetService.DownloadFiles(infos, callback, cancel).Result;
            }
            finally
            {
                // Restored in finally so that xunit's context comes back even when the download
                // throws.
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public void DownloadFiles_TwoPackagesReachTheTotalOnce()
        {
            var infos = new List<InstallVersionInfo> { NewVersion(2), NewVersion(3) };
            // Fills the download fields that DownloadFiles reads, such as _applyFileHash.
            Assert.True(HWInstallNetService.ApplyDownloadUrl(infos));
            var calls = new List<long[]>();
            Assert.True(DownloadWithoutUIThread(infos, (list, size, total, speed, remain) => calls.Add(new[] { size, total })));

            // The last report's total is both packages together, 50000 + 20000.
            Assert.Equal(70000, calls.Last()[1]);
            // The size equals the total exactly once, on the last call, so progress neither
            // reaches the total early nor repeats it.
            Assert.Single(calls, c => c[0] == c[1]);
            Assert.Equal(calls.Last()[1], calls.Last()[0]);
            // The second package arrives byte for byte as it was published.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "soft", "3", "2.0.0.zip")), File.ReadAllBytes(infos[1]._newVersion._downloadZipLocalPath));
        }

        [Fact]
        public void DownloadFiles_RefusesAWrongHashAndStopsWhenCancelled()
        {
            var infos = new List<InstallVersionInfo> { NewVersion(3) };
            Assert.True(HWInstallNetService.ApplyDownloadUrl(infos));
            string hash = infos[0]._newVersion._applyFileHash;
            // With a hash that the package does not match, the download has to fail.
            infos[0]._newVersion._applyFileHash = new string('0', 32);
            var calls = new List<string>();
            Assert.False(DownloadWithoutUIThread(infos, (list, size, total, speed, remain) => calls.Add(size + "/" + total + " " + speed)));
            // On failure, the last callback reports 0 of the 20000 total with 下载失败 in the speed
            // argument, and the local path stays empty, so nothing unchecked is handed on.
            Assert.Equal("0/20000 下载失败", calls.Last());
            Assert.Equal("", infos[0]._newVersion._downloadZipLocalPath);

            // The download window's cancel.
            infos[0]._newVersion._applyFileHash = hash;
            // A token that is already cancelled ends the same way as the bad hash: the same last
            // report and no local path.
            Assert.False(DownloadWithoutUIThread(infos, (list, size, total, speed, remain) => calls.Add(size + "/" + total + " " + speed), new CancellationToken(true)));
            Assert.Equal("0/20000 下载失败", calls.Last());
            Assert.Equal("", infos[0]._newVersion._downloadZipLocalPath);
        }

        [Fact]
        public void Reports_ArriveAtTheServer()
        {
            var proxy = new SoftPublishVersionRestProxy();
            Assert.True(proxy.reportInstallClient(2, "3.0.10", "HW01"));
            Assert.True(proxy.reportUpdateClient(3, "u1", "2.0.0", "HW01"));
            // Each line of reports.txt is one JSON object.
            var reports = File.ReadAllLines(Path.Combine(_dir, "soft", "reports.txt")).Select(JObject.Parse).ToList();
            // The install report carries no user, so its empty userId shows up as the double
            // space.
            Assert.Equal(new[] { "install 2  3.0.10 HW01", "update 3 u1 2.0.0 HW01" },
                reports.Select(r => r["kind"] + " " + r["productId"] + " " + r["userId"] + " " + r["versionName"] + " " + r["hardwareCode"]));
        }
    }
}
