/*
 * Calls the installer's entry points directly. GetExeMode turns a command line into a mode and
 * nine out values, and PreparAllInfos asks a local HWRestServer for published packages. ApplyPatch
 * is reached by reflection, and the uninstall list is checked for all and none selected. The
 * constructor points LogTool's private static root at a fresh temporary folder, and Dispose clears
 * that root and deletes the folder. Each static value changed here is put back in a finally block
 * or in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HWClientInstall;
using HWInstallProcess;
using HWInstallProcess.api.rest;
using HWServer;
using Xunit;

namespace BackEnd.Tests.Installer
{
    /// <summary>
    /// The installer's start (command line) and preparation, against the HWServer stand-in. In the
    /// "Registry" collection: the server setting is static and local installs are read through
    /// RevitTool's cache.
    /// </summary>
    [Collection("Registry")]
    public class InstallProcessTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, which
        /// Dispose removes with everything in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hwclientinstall_" + Guid.NewGuid().ToString("N"));

        public InstallProcessTests()
        {
            // The installer logs beside its exe; under the test host that is Mono's own folder.
            Directory.CreateDirectory(_dir);
            // The field is static, so this setting lasts for the whole process until Dispose
            // clears it. The ApplyPatch test reads ExceptionLog.log back from this folder.
            typeof(LogTool).GetField("_rootPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, _dir);
        }

        public void Dispose()
        {
            // The static field is cleared before the folder is deleted, so it never outlives this
            // instance pointing at a removed path.
            typeof(LogTool).GetField("_rootPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Directory.Delete(_dir, true);
        }

        [Theory]
        [InlineData("", "eInstall", "")]
        [InlineData("other", "eInstall", "")]
        [InlineData("update 3 2.0.0 2.1.0 1 127.0.0.1:81 u1", "eUpdate", "3 2.0.0 2.1.0 1 0 127.0.0.1:81 u1  0")]
        [InlineData("update 3 2.0.0 2.1.0 0 \"\" \"\"", "eUpdate", "3 2.0.0 2.1.0 0 0 common.vendor.example youke  0")]
        [InlineData("update 3 2.0.0 2.1.0 1 s", "eOther", "")]
        [InlineData("update x 2.0.0 2.1.0 1 s u1", "eOther", "")]
        [InlineData("update 4 2.0.0 2.1.0 1 s u1", "eOther", "")]
        [InlineData("update 3 \"\" 2.1.0 1 s u1", "eOther", "")]
        [InlineData("update 3 2.0.0 \"\" 1 s u1", "eOther", "")]
        [InlineData("patchupdate 2 3.0.0 5 1234 u1", "ePatchUpdate", "2 3.0.0  0 0  u1 5 1234")]
        [InlineData("patchupdate 2 3.0.0 5 0 \"\"", "ePatchUpdate", "2 3.0.0  0 0  youke 5 0")]
        [InlineData("patchupdate 2 3.0.0 5 1234", "eOther", "")]
        [InlineData("patchupdate 7 3.0.0 5 1234 u1", "eOther", "")]
        [InlineData("patchupdate 2 3.0.0 \"\" 1234 u1", "eOther", "")]
        [InlineData("uninstall 6", "eUninstall", "0   0 6    0")]
        [InlineData("uninstall", "eOther", "")]
        [InlineData("uninstall abc", "eOther", "")]
        public void GetExeMode_ReadsEachModeAndRefusesBadCommandLines(string commandLine, string mode, string values)
        {
            // An empty command line gives no arguments at all, not one empty argument. A token of
            // two quote marks stands for an empty argument, so "update 3 "" 2.1.0 1 s u1" passes
            // an empty current version and is refused as eOther.
            string[] args = commandLine == "" ? new string[0] : commandLine.Split(' ').Select(a => a == "\"\"" ? "" : a).ToArray();
            // Traced from the data: update with product 3, versions 2.0.0 and 2.1.0, silent flag
            // 1, a server and user u1 gives eUpdate. Its out values are uninstall product 0, an
            // empty small version and process id 0. One argument fewer, a non-numeric or
            // unaccepted product, or an empty version gives eOther.
            var exeType = InstallProcess.GetExeMode(args, out int updateProductId, out string curVersion, out string maxVersionCanUse, out int bSilent, out int uninstallProductId
                                            , out string hwServer, out string userid, out string smallVer, out int processId);
            Assert.Equal(mode, exeType.ToString());
            if (values != "")
            {
                // Joining with single spaces shows each empty string as a doubled space, as in the
                // patchupdate rows. There maxVersionCanUse and hwServer come back empty.
                Assert.Equal(values, string.Join(" ", updateProductId, curVersion, maxVersionCanUse, bSilent, uninstallProductId, hwServer, userid, smallVer, processId));
            }
        }

        [Fact]
        public void GetExeMode_RunsFromALoneCopyOfTheExe()
        {
            // The uninstall copy: the exe alone in a folder, run in a domain of that folder. Mono shares
            // a loaded assembly's references among domains, so the code run there comes from a copy of
            // this test assembly.
            string copy = Path.Combine(_dir, "install", "uninstall.exe");
            // The test assembly is copied into _dir so the new domain can load LoneExe from it.
            // The installer sits alone as uninstall.exe in the domain's base folder.
            string host = Path.Combine(_dir, "BackEnd.Tests.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(typeof(InstallProcess).Assembly.Location, copy);
            File.Copy(typeof(LoneExe).Assembly.Location, host);
            var domain = AppDomain.CreateDomain("uninstall", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(copy) });
            try
            {
                // LoneExe derives from MarshalByRefObject, so this returns a proxy, and its
                // GetExeMode runs inside the new domain.
                var lone = (LoneExe)domain.CreateInstanceFromAndUnwrap(host, typeof(LoneExe).FullName);
                Assert.Equal("eUninstall 2", lone.GetExeMode(copy, "uninstall", "2"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private sealed class LoneExe : MarshalByRefObject
        {
            public string GetExeMode(string exePath, params string[] commandLine)
            {
                var asm = Assembly.LoadFrom(exePath);
                // The program runs its module initializer (the embedded libraries' loader) first
                // thing; a loaded copy runs it here.
                RuntimeHelpers.RunModuleConstructor(asm.ManifestModule.ModuleHandle);
                // There is one slot per GetExeMode parameter: the argument array, then the nine
                // out values. Invoke writes the out values back into the array. Slot 5 is
                // uninstallProductId, so "uninstall 2" yields "eUninstall 2".
                var args = new object[] { commandLine, 0, "", "", 0, 0, "", "", "", 0 };
                var exeType = asm.GetType("HWClientInstall.InstallProcess").GetMethod("GetExeMode").Invoke(null, args);
                return exeType + " " + args[5];
            }
        }

        [Fact]
        public void PreparAllInfos_GetsEachPublishedProductAndSkipsTheOthers()
        {
            foreach (var package in new[] { @"2\3.0.9.zip", @"2\3.0.10.zip", @"3\2.0.0.zip" })
            {
                string path = Path.Combine(_dir, "soft", package.Replace('\\', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, new byte[100]);
            }
            // Notes and the Revit range for 3.0.9 come from this JSON next to its zip. No other
            // package has one.
            File.WriteAllText(Path.Combine(_dir, "soft", "2", "3.0.9.json"), "{\"content\":\"<p>notes</p>\",\"minRevitVersion\":2016,\"maxRevitVersion\":2020}");
            var server = new HWRestServer(new HWServerOptions { Port = 0, DataFolder = _dir, Encrypt = true });
            server.Start();
            try
            {
                // The proxy's domain is static, so it is pointed at this server's port for the
                // test and restored in finally.
                SoftPublishVersionRestProxy._serverDomainName = "127.0.0.1:" + new Uri(server.BaseUrl).Port;

                var mainOnly = new List<InstallVersionInfo>();
                Assert.True(InstallProcess.PreparAllInfos(2, "3.0.9", false, mainOnly));
                Assert.Equal("2 3.0.9", mainOnly.Single()._iProductId + " " + mainOnly[0]._newVersion._versionName);
                Assert.Equal("<p>notes</p> 2016 2020", mainOnly[0]._newVersion._applyContent + " " + mainOnly[0]._newVersion._minRevitVersion + " " + mainOnly[0]._newVersion._maxRevitVersion);

                // 5, 8 and 6 have nothing published: skipped, and still true.
                var all = new List<InstallVersionInfo>();
                // With an empty version and true, every product is asked for. Product 2 is
                // answered with 3.0.10, not 3.0.9, even though "3.0.10" sorts first as plain text.
                Assert.True(InstallProcess.PreparAllInfos(2, "", true, all));
                Assert.Equal(new[] { "2 3.0.10", "3 2.0.0" }, all.Select(p => p._iProductId + " " + p._newVersion._versionName));
            }
            finally
            {
                server.Stop();
                SoftPublishVersionRestProxy._serverDomainName = "common.vendor.example";
            }
        }

        [Fact]
        public void ApplyPatch_PassesOnALockedFileForTheRetries()
        {
            // Patches go beside the running exe; under the test host that is Mono's own folder.
            string root = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string name = "hwpatch_" + Guid.NewGuid().ToString("N") + ".txt";
            Directory.CreateDirectory(Path.Combine(root, "patchUpdate"));
            try
            {
                Directory.CreateDirectory(Path.Combine(_dir, "patch"));
                File.WriteAllText(Path.Combine(_dir, "patch", name), "6");
                // The zip holds one file with the unique name. The same name is then held open in
                // root with FileShare.None, so ApplyPatch cannot write it there.
                ZipFile.CreateFromDirectory(Path.Combine(_dir, "patch"), Path.Combine(root, "patchUpdate", "1.0.0.6.zip"));
                using (new FileStream(Path.Combine(root, name), FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var applyPatch = typeof(InstallProgram).GetMethod("ApplyPatch", BindingFlags.NonPublic | BindingFlags.Static);
                    // Invoke wraps the exception that ApplyPatch lets out. Its inner message must
                    // already be in ExceptionLog.log, so the failure is logged before it
                    // propagates.
                    var e = Assert.Throws<TargetInvocationException>(() => applyPatch.Invoke(null, new object[] { "5" }));
                    Assert.Contains(e.InnerException.Message, File.ReadAllText(Path.Combine(_dir, "ExceptionLog.log")));
                }
            }
            finally
            {
                Directory.Delete(Path.Combine(root, "patchUpdate"), true);
                File.Delete(Path.Combine(root, name));
                // Also removes every temporary-folder directory that holds the uniquely named
                // file, which leaves no extracted copies behind.
                foreach (var extracted in Directory.GetDirectories(Path.GetTempPath()).Where(d => File.Exists(Path.Combine(d, name))))
                {
                    Directory.Delete(extracted, true);
                }
            }
        }

        [Fact]
        public void ApplyForNewVersionFromLocal_RefusesAnUnknownProduct()
        {
            Assert.False(InstallProcess.ApplyForNewVersionFromLocal(7, new NewVersionInfo()));
        }

        [Theory]
        [InlineData("", true, true)]
        [InlineData("11", true, false)]
        [InlineData("10", false, false)]
        [InlineData("00", false, true)]
        public void UninstallProduct_AllAndNoneSelected(string checks, bool all, bool none)
        {
            // Each character makes one product, checked when it is '1'. An empty list counts as
            // both all selected and none selected; "10" counts as neither.
            var products = checks.Select(c => new UninstallProduct(3, HWInstallTool.ValidProductInfo[3].Item1, new List<ClientVersionInfo>()) { BIsCheck = c == '1' }).ToList();
            Assert.Equal(all, UninstallProduct.IsAllSelect(products));
            Assert.Equal(none, UninstallProduct.IsNontSelect(products));
        }
    }
}
