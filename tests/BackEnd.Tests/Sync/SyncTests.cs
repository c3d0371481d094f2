using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BackEnd.Tests.Server;
using BackEnd.Tests.TorleTorTests;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>
    /// File sync runs the client in an AppDomain of its own, which under Mono gets the base folder of the process's default
    /// domain, and the test host's is not the library's: each host here is the JalviRix example started as a separate mono process, in
    /// sync mode, against the HWServer stand-in; the Aliyun OSS stand-in keeps its bucket under this test's folder.
    /// In the "Registry" collection so that no test changes the environment (WMI_STANDIN_ROOT) that the hosts inherit.
    /// </summary>
    [Collection("Registry")]
    public class SyncTests : IDisposable
    {
        private const long Size = 3500000; // 4 chunks of the 1 MB .rvt strategy
        private const string Model = "MODEL.RVT"; // Windows file names ignore case
        private readonly TempDir temp = new TempDir();
        private readonly StandIn server = new StandIn(encrypt: true);
        private readonly byte[] original = new byte[Size];
        private string dir { get { return temp.Path; } }

        public SyncTests()
        {
            new Random().NextBytes(original);
            Directory.CreateDirectory(Path.Combine(dir, "A", "f1"));
            File.WriteAllBytes(Path.Combine(dir, "A", "f1", Model), original);
        }

        public void Dispose()
        {
            server.Dispose();
            temp.Dispose();
        }

        /// <summary>Runs one host (A or B) with its own sync root on file f1 and returns what it printed.</summary>
        private string Host(string host, params string[] steps)
        {
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "examples", "JalviRixExample", "bin",
                new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "JalviRixExample.exe"));
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe, server.Server.BaseUrl, "sync", Path.Combine(dir, host), Path.Combine(dir, host + "cfg"), "u" + host, "f1", Model }.Concat(steps).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["ALIYUN_OSS_STUB_ROOT"] = Path.Combine(dir, "oss");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                var output = new System.Text.StringBuilder();
                p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                bool exited = p.WaitForExit(120000);
                if (!exited)
                {
                    p.Kill();
                }
                p.WaitForExit();
                Assert.True(exited, output.ToString());
                Assert.Contains("startup: True", output.ToString());
                return output.ToString();
            }
        }

        private string Bucket(string tail) { return Directory.GetFiles(Path.Combine(dir, "oss", "hwsync"), "*", SearchOption.AllDirectories).FirstOrDefault(f => f.Replace('\\', '/').EndsWith(tail)); }

        private string Md5(byte[] bytes) { using (var md5 = System.Security.Cryptography.MD5.Create()) return BitConverter.ToString(md5.ComputeHash(bytes)); }

        [Fact]
        public void UploadThenEditSendsOnlyTheChangedChunk()
        {
            string saved = Path.Combine(dir, "saved", "copy.rvt");
            string a = Host("A", "check", "init", "check", "up", "attach:a.txt", "open:edit", "edit:1500000", "waitup", "check", "saveas:" + saved, "cleanup");
            // Before InitLocalSyncFileMeta every call is refused with its message; then the server has no version yet.
            Assert.Contains("exist: False False", a.Substring(0, a.IndexOf("init:")));
            Assert.Contains("InitLocalSyncFileMeta", a.Substring(0, a.IndexOf("init:")));
            Assert.Contains("init: True True", a);
            Assert.Contains("server version: True -1", a);
            // The first version sends all four chunks; the edit (seen by the EDIT watcher) sends chunk 1 only.
            Assert.Equal(2, a.Split('\n').Count(l => l.StartsWith("callback: up ok")));
            foreach (int i in new[] { 0, 1, 2, 3 }) Assert.NotNull(Bucket("/fc/idx" + i + "/v1.rws"));
            Assert.NotNull(Bucket("/fc/idx1/v2.rws"));
            Assert.Null(Bucket("/fc/idx0/v2.rws"));
            Assert.NotNull(Bucket("/sfv/v2.rws"));
            Assert.NotNull(Bucket("/attach/a.txt"));
            Assert.Contains("latest: True True", a);
            Assert.Contains("local version: True 2", a);
            Assert.Contains("changed: True False", a);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "A", "f1", Model)), File.ReadAllBytes(saved));
            Assert.Contains("cleanup: readonly=True", a);
            // A chunk changed in the bucket fails the download with the fingerprint message.
            byte[] chunk = File.ReadAllBytes(Bucket("/fc/idx0/v1.rws"));
            chunk[0] ^= 1;
            File.WriteAllBytes(Bucket("/fc/idx0/v1.rws"), chunk);
            Assert.Contains("callback: down failed FAULT 索引为【0】的块的指纹比较失败！", Host("B", "init", "down"));
        }

        [Fact]
        public void SecondHostDownloadsExportsAndSendsItsEditBack()
        {
            Host("A", "init", "up");
            string export = Path.Combine(dir, "export");
            string b = Host("B", "init", "check", "down", "check", "open:edit", "edit:2500000", "waitup", "export:1:" + export);
            Assert.Contains("exist: True False", b);
            Assert.Contains("callback: down ok v1", b);
            Assert.Contains("file: " + Md5(original), b);
            Assert.Contains("callback: up ok", b);
            Assert.Equal(original, File.ReadAllBytes(Directory.GetFiles(export).Single()));
            string a = Host("A", "init", "down", "check");
            Assert.Contains("callback: down ok v2", a);
            Assert.Contains("local version: True 2", a);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "B", "f1", Model)), File.ReadAllBytes(Path.Combine(dir, "A", "f1", Model)));
        }

        [Fact]
        public void LockCancelAndRefusals()
        {
            string a = Host("A", "badstart", "init", "cancelup", "up", "sleep:8000", "up", "lock");
            // An empty name, a name in use (even padded) and a handler without [Serializable] of its own start nothing.
            Assert.Contains("badstart: False False False False", a);
            Assert.Contains("callback: up failed FAULT The operation was canceled.", a);
            Assert.Contains("callback: up ok", a);
            Assert.Contains("lock: True", a);
            string b = Host("B", "init", "canceldown", "down", "sleep:8000", "down", "up", "hold", "check", "down");
            Assert.Contains("callback: down failed FAULT The operation was canceled.", b);
            Assert.Contains("callback: down ok v1", b);
            // A holds the global upload lock: B's upload is refused with the holder's name.
            Assert.Contains("callback: up failed FAULT", b);
            Assert.Contains("uA", b.Substring(b.IndexOf("callback: up failed")));
            Assert.Contains("locked: True True", b);
            Assert.Contains("callback: down failed FAULT", b.Substring(b.IndexOf("locked:")));
        }

        [Fact]
        public void SharedAttachmentBadManifestAndRename()
        {
            // An attachment another program has open for reading is still uploaded.
            Host("A", "init", "attach:a.txt", "share:a.txt", "up");
            Assert.NotNull(Bucket("/attach/a.txt"));
            Host("B", "init", "down");
            Host("A", "init", "open:edit", "edit:1500000", "waitup");
            // A version whose chunk 0 is missing fails the download instead of keeping version 1 as version 2.
            string sfv = Bucket("/sfv/v2.rws");
            File.WriteAllText(sfv, File.ReadAllText(sfv).Replace("\"idx\":0,", "\"idx\":9,"));
            string b = Host("B", "init", "down", "check");
            Assert.Contains("callback: down failed FAULT", b);
            Assert.Contains("local version: True 1", b);
            // The server renamed the file: the local copy replaces a file already at the new name.
            File.WriteAllText(Path.Combine(dir, "B", "f1", "NEW.RVT"), "old");
            Host("B", "rename:NEW.RVT");
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(dir, "B", "f1", "NEW.RVT")));
        }

        [Fact]
        public void TextChunksMissingRootAndAStopDuringAChange()
        {
            Directory.CreateDirectory(Path.Combine(dir, "C", "f2"));
            File.WriteAllText(Path.Combine(dir, "C", "f2", "NOTE.TXT"), "a short note");
            string c = Host("C", "badroot", "file:f2:NOTE.TXT", "init", "up");
            // A sync root that does not exist starts no client.
            Assert.Contains("badroot: False", c);
            // A text file goes in 1 MB chunks like a model: a short note is one chunk.
            Assert.Contains("callback: up ok", c);
            Assert.NotNull(Bucket("/fc/idx0/v1.rws"));
            Assert.Null(Bucket("/fc/idx1/v1.rws"));
            // Closing the file while its change is being copied stops the watcher for good and leaves the file read-only: the later edit is not sent.
            string a = Host("A", "init", "up", "open:edit", "edit:1500000", "sleep:200", "cleanup", "sleep:6000", "readonly", "edit:2500000", "sleep:10000", "check");
            Assert.Contains("readonly: True", a);
            Assert.Contains("local version: True 2", a);
        }
    }
}
