/*
 * Downloads files through the shared HWFileDownloadClient from a server that serves its data
 * folder under files/. Serve writes each file and builds its FileDownInfo with the fingerprint of
 * the chosen calculator, which the client then checks. The tests cover the bytes, progress
 * reports, resuming, a wrong fingerprint, argument checks, and a second call for a URL already
 * downloading. Each test owns its server through a using block, and each test serves a file name
 * of its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalviRix;
using JalviRix.bean;
using JalviRix.common.fingerprint.impl;
using JalviRix.core.download.bean;
using Xunit;

namespace BackEnd.Tests.Server
{
    /// <summary>HWFileDownloadClient fetching files that the vendor's server stand-in serves.</summary>
    public class DownloadTests
    {
        /// <summary>
        /// GetInstance gives one client for the whole class, so any state it keeps per URL is
        /// shared by all tests.
        /// </summary>
        private static readonly HWFileDownloadClient Client = HWFileDownloadClient.GetInstance();

        private static byte[] Bytes(int length)
        {
            var bytes = new byte[length];
            // Seeding with the length makes each size's bytes the same on every run.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        /// <summary>Puts the bytes in the server's data folder and describes them as the client needs.</summary>
        private static FileDownInfo Serve(StandIn s, string name, byte[] bytes, IFileFingerprintCalculator calculator)
        {
            string path = Path.Combine(s.Data.Path, name);
            File.WriteAllBytes(path, bytes);
            // The fingerprint comes from the written file, so it matches what the server sends
            // unless a test replaces it.
            return new FileDownInfo { Filename = name, Size = bytes.Length, URL = s.Server.BaseUrl + "files/" + name, Fingerprint = calculator.Calculate(path), FingerprintCalculator = calculator };
        }

        /// <summary>
        /// Maps each report to the bytes received so far, or to -1 when the report carries an
        /// error.
        /// </summary>
        private static Reports<FileDownResult, long> SizeReports() => new Reports<FileDownResult, long>(r => r.fileDownError == null ? r.fileSize4HasDownloaded : -1);

        [Fact]
        public void FileArrivesWholeAndProgressReachesTheTotal()
        {
            using (var s = new StandIn())
            {
                byte[] bytes = Bytes(300000);
                var info = Serve(s, "a.bin", bytes, new HWFileFingerprintCalculator4QiNiuQETag());
                // The down and sub folders do not exist beforehand, so the download has to create
                // them.
                string target = Path.Combine(s.Data.Path, "down", "sub", "a.bin");
                var reports = SizeReports();
                Assert.True(Client.DownPlus(info, target, reports, CancellationToken.None));
                Assert.Equal(bytes, File.ReadAllBytes(target));
                Assert.Equal(bytes.Length, reports.Values.Last());
                // More than two reports for 300000 bytes show that progress arrived in steps,
                // ending at the full size.
                Assert.True(reports.Values.Count > 2);
            }
        }

        [Fact]
        public async Task AsyncFormsDownload()
        {
            using (var s = new StandIn())
            {
                byte[] bytes = Bytes(50000);
                var info = Serve(s, "b.bin", bytes, new HWFileFingerprintCalculator4StandardMD5());
                // One target for each form, so neither download finds the other's file already in
                // place.
                string plus = Path.Combine(s.Data.Path, "plus.bin"), old = Path.Combine(s.Data.Path, "old.bin");
                Assert.True(await Client.DownAsyncPlus(info, plus, null, CancellationToken.None));
#pragma warning disable CS0612
                // The same values under other names: URL becomes FileUrl, Fingerprint becomes
                // FileHash and Size becomes FileSize.
                var basic = new FileBasicInfo { FileUrl = info.URL, FileHash = info.Fingerprint, FileSize = info.Size, Filename = info.Filename, FingerprintCalculator = info.FingerprintCalculator };
                Assert.True(await Client.DownAsync(basic, old, null, CancellationToken.None));
#pragma warning restore CS0612
                Assert.Equal(bytes, File.ReadAllBytes(plus));
                Assert.Equal(bytes, File.ReadAllBytes(old));
            }
        }

        [Fact]
        public void PartlyDownloadedFileResumes()
        {
            using (var s = new StandIn())
            {
                byte[] bytes = Bytes(200000);
                var info = Serve(s, "c.bin", bytes, new HWFileFingerprintCalculator4QiNiuQETag());
                string target = Path.Combine(s.Data.Path, "c.part");
                // The first 120000 of the 200000 bytes are already at the target, as an
                // interrupted download would leave them.
                File.WriteAllBytes(target, bytes.Take(120000).ToArray());
                var reports = SizeReports();
                Assert.True(Client.DownPlus(info, target, reports, CancellationToken.None));
                Assert.Equal(bytes, File.ReadAllBytes(target));
                // Only the missing part was asked for: no report starts again from zero.
                Assert.True(reports.Values.All(v => v >= 120000), string.Join(",", reports.Values));
            }
        }

        [Fact]
        public void WrongFingerprintFails()
        {
            using (var s = new StandIn())
            {
                var info = Serve(s, "d.bin", Bytes(20000), new HWFileFingerprintCalculator4StandardMD5());
                // 32 hex characters, the length of an MD5, so only the value is wrong, not its
                // form.
                info.Fingerprint = "0123456789abcdef0123456789abcdef";
                string target = Path.Combine(s.Data.Path, "d.copy");
                var errors = new Reports<FileDownResult, string>(r => r.fileDownError?.message);
                Client.DownPlus(info, target, errors, CancellationToken.None);
                // The last report carries the client's fingerprint error message, and the
                // mismatched file is not left at the target.
                Assert.Equal("文件指纹错误", errors.Values.Last());
                Assert.False(File.Exists(target));
            }
        }

        [Fact]
        public void InvalidFileDownInfoThrows()
        {
            var valid = new FileDownInfo { Filename = "e.bin", Size = 1, URL = "http://127.0.0.1:1/files/e.bin", Fingerprint = "x", FingerprintCalculator = new HWFileFingerprintCalculator4StandardMD5() };
            // Each case throws exactly Exception: a null info, then a size of zero, then an empty
            // target path.
            Assert.Throws<Exception>(() => Client.DownPlus(null, "e.bin", null, CancellationToken.None));
            valid.Size = 0;
            Assert.Throws<Exception>(() => Client.DownPlus(valid, "e.bin", null, CancellationToken.None));
            valid.Size = 1;
            Assert.Throws<Exception>(() => Client.DownPlus(valid, "", null, CancellationToken.None));
        }

        /// <summary>Holds the download on its first progress report until released.</summary>
        private sealed class Holding : IProgress<FileDownResult>
        {
            public readonly ManualResetEventSlim Reached = new ManualResetEventSlim(), Release = new ManualResetEventSlim();

            /// <summary>
            /// Blocks the download's thread inside its first report, which keeps the URL busy until
            /// the test sets Release. Later reports pass straight through.
            /// </summary>
            public void Report(FileDownResult value)
            {
                Reached.Set();
                Release.Wait();
            }
        }

        [Fact]
        public async Task SecondCallForARunningUrlReturnsAtOnce()
        {
            using (var s = new StandIn())
            {
                var info = Serve(s, "f.bin", Bytes(100000), new HWFileFingerprintCalculator4StandardMD5());
                var holding = new Holding();
                Task<bool> first = Client.DownAsyncPlus(info, Path.Combine(s.Data.Path, "f1.bin"), holding, CancellationToken.None);
                // Waits at most ten seconds, so a download that never reports fails the test
                // instead of hanging it.
                Assert.True(holding.Reached.Wait(10000));
                string second = Path.Combine(s.Data.Path, "f2.bin");
                // Nothing is written to the second path, so neither form reports success.
                Assert.False(Client.DownPlus(info, second, null, CancellationToken.None));
#pragma warning disable CS0612
                // The older form is also refused for the busy URL, even though it has no
                // fingerprint calculator.
                Assert.False(await Client.DownAsync(new FileBasicInfo { FileUrl = info.URL, FileHash = info.Fingerprint, FileSize = info.Size, Filename = info.Filename }, second, null, CancellationToken.None));
#pragma warning restore CS0612
                Assert.False(File.Exists(second));
                holding.Release.Set();
                // Once released, the first download runs to the end and succeeds.
                Assert.True(await first);
            }
        }
    }
}
