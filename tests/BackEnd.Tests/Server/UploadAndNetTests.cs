/*
 * Checks the upload client against a local server that writes each upload into its data folder. It
 * also checks that bad URLs or files are refused and that logging is set up from a config file.
 * The upload test runs the synchronous and the asynchronous call on a 3,000,000-byte file, then
 * compares the stored bytes and the recorded progress percentages. The log and path tests touch
 * the shared root path and config folder, so the class joins the Registry collection and runs
 * apart from the other classes in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalviRix;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.common.fingerprint.impl;
using JalviRix.Log4Net;
using TorleTor.PathTool;
using Xunit;

namespace BackEnd.Tests.Server
{
    /// <summary>The "GaltariaLocal" upload to the vendor's server stand-in, the network check and the log set-up.</summary>
    [Collection("Registry")]
    public class UploadAndNetTests
    {
        /// <summary>
        /// A single static client serves every case in the class.
        /// </summary>
        private static readonly HWFileUploadClient Client = new HWFileUploadClient();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task UploadIsStoredWithItsHash(bool async)
        {
            using (var s = new StandIn())
            {
                // Seed 7 gives the same 3,000,000 bytes on each run, which is large enough for the
                // final check to see more than two distinct percentages.
                var bytes = new byte[3000000];
                new Random(7).NextBytes(bytes);
                string file = Path.Combine(s.Data.Path, "local.rvt");
                File.WriteAllBytes(file, bytes);
                // The server maps the path after files/ onto its data folder, so this upload lands
                // at Data/up/model.rvt, which the check at the end reads back.
                string url = s.Server.BaseUrl + "files/up/model.rvt";
                // Each progress report is reduced to its ProgressPercentage and kept, in order, in
                // Values.
                var reports = new Reports<HWFileUploadProgress, int>(p => p.ProgressPercentage);
                if (async)
                {
                    await Client.uploadAsync("GaltariaLocal", url, "k", file, reports, CancellationToken.None);
                }
                else
                {
                    // Only the synchronous branch inspects the result: success must be set, and
                    // hash must equal the standard MD5 fingerprint of the local file.
                    HWFileUploadResult result = Client.upload("GaltariaLocal", url, "k", file, reports, CancellationToken.None);
                    Assert.True(result.success);
                    Assert.Equal(new HWFileFingerprintCalculator4StandardMD5().Calculate(file), result.hash);
                    // A token cancelled before the call must make upload throw and must leave no
                    // cancelled.rvt in the server's data folder.
                    var cancelled = new CancellationTokenSource();
                    cancelled.Cancel();
                    Assert.ThrowsAny<Exception>(() => Client.upload("GaltariaLocal", s.Server.BaseUrl + "files/up/cancelled.rvt", "k", file, null, cancelled.Token));
                    Assert.False(File.Exists(Path.Combine(s.Data.Path, "up", "cancelled.rvt")));
                }
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(s.Data.Path, "up", "model.rvt")));
                // The last report must be 100 and more than two distinct values must appear, so
                // progress is reported along the way and not only at the end.
                Assert.Equal(100, reports.Values[reports.Values.Count - 1]);
                Assert.True(reports.Values.Distinct().Count() > 2);
            }
        }

        /// <summary>
        /// A non-http URL, a missing file (length -1, never written) and an empty file (length 0)
        /// must each throw a plain Exception. The message names http for the ftp case and the file
        /// path for the other two.
        /// </summary>
        [Theory]
        [InlineData("ftp://127.0.0.1/files/x", 10)]
        [InlineData("http://127.0.0.1:1/files/x", -1)]
        [InlineData("http://127.0.0.1:1/files/x", 0)]
        public void UploadRefusesBadUrlOrFile(string url, int length)
        {
            // File.Delete on a missing path does nothing, so the finally block holds for the -1
            // case too, where the file is never created.
            string file = Path.Combine(Path.GetTempPath(), "hwup-" + Guid.NewGuid().ToString("N"));
            if (length >= 0) File.WriteAllBytes(file, new byte[length]);
            try
            {
                var ex = Assert.Throws<Exception>(() => Client.upload("GaltariaLocal", url, "k", file, null, CancellationToken.None));
                Assert.Contains(length == 10 ? "http" : file, ex.Message);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LogFileAppearsInTheLogFolder()
        {
            // The config goes to log4net.config under the config directory, and the log is
            // expected under the root path's log folder, named after the argument passed to
            // initLog4Net.
            string config = Path.Combine(HWPathUtility.GetConfigDirectory(), "log4net.config");
            string log = Path.Combine(HWPathUtility.GetRootPath(), "log", "server-tests.log");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // The file appender has no file attribute, so the test relies on initLog4Net to give
            // it the path checked below; the root level is WARN, which lets the Warn call through.
            File.WriteAllText(config, "<log4net><appender name=\"f\" type=\"log4net.Appender.FileAppender\">"
                + "<layout type=\"log4net.Layout.SimpleLayout\" /></appender><root><level value=\"WARN\" /><appender-ref ref=\"f\" /></root></log4net>");
            try
            {
                MyLog4Net.initLog4Net("server-tests.log");
                log4net.LogManager.GetLogger(typeof(UploadAndNetTests)).Warn("written");
                // Resetting the configuration closes the appender, so the file is complete and
                // free to read before the assertion.
                log4net.LogManager.GetRepository().ResetConfiguration();
                Assert.Contains("written", File.ReadAllText(log));
            }
            finally
            {
                File.Delete(config);
                File.Delete(log);
            }
        }
    }
}
