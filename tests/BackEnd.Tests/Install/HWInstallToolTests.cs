/*
 * Checks how HWInstallTool finds installed versions through Revit add-in manifests, and how it
 * installs a new package over an old one. RevitYears registers the years 2028 and 2029. The tests
 * then write .addin manifests that point at generated assemblies, whose versions the tool reads
 * back. Each test gets its own temp folder, and Dispose removes the registry keys, the add-in
 * folders and that folder. The class shares the "Registry" collection with the network tests, so
 * xunit never runs it in parallel with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using HWInstallProcess;
using Xunit;

namespace BackEnd.Tests.Install
{
    [Collection("Registry")]
    public class HWInstallToolTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hwinstall_" + Guid.NewGuid().ToString("N"));
        private readonly RevitYears _revit;

        public HWInstallToolTests()
        {
            _revit = new RevitYears(_dir);
        }

        public void Dispose()
        {
            _revit.Dispose();
            Directory.Delete(_dir, true);
        }

        private static List<ClientVersionInfo> LocalVersions(int productId)
        {
            var versions = new List<ClientVersionInfo>();
            HWInstallTool.CheckLocalOldVersion_ByAddinFile(productId, versions);
            return versions;
        }

        [Fact]
        public void CheckLocalOldVersion_FindsOneEntryPerRoot()
        {
            // Before any manifest is written, product 3 has no local version.
            Assert.Empty(LocalVersions(3));

            // Both years load the same root, from its year folders.
            string root1 = Path.Combine(_dir, "A");
            RevitYears.WriteAddin("2028", "BuildMasterMEP", RevitYears.MakeDll(Path.Combine(root1, "2028"), "BuildMasterMEP", "2.0.1.0"));
            RevitYears.WriteAddin("2029", "BuildMasterMEP", RevitYears.MakeDll(Path.Combine(root1, "2029"), "BuildMasterMEP", "2.0.1.0"));
            var one = LocalVersions(3);
            // The root is the folder above the year folders, and both manifests collapse into one
            // entry.
            Assert.Equal(root1, one.Single()._rootPath);
            Assert.Equal("2.0.1", one[0]._version);

            // 2029 moves to a second root with a Bin folder.
            string dll2 = RevitYears.MakeDll(Path.Combine(_dir, "B", "Bin"), "BuildMasterMEP", "1.9.0.0");
            RevitYears.WriteAddin("2029", "BuildMasterMEP", dll2);
            var two = LocalVersions(3).OrderBy(v => v._rootPath).ToList();
            // Root B is the parent of its Bin folder. Sorting by path puts A first, since the
            // tool's order is not relied on.
            Assert.Equal(new[] { root1, Path.Combine(_dir, "B") }, two.Select(v => v._rootPath));
            Assert.Equal(new[] { "2.0.1", "1.9.0" }, two.Select(v => v._version));
            // The entry DLL is the exact path that the 2029 manifest names.
            Assert.Equal(dll2, two[1]._entryDllPath);
        }

        [Fact]
        public async Task InstallVersionsAsync_ReplacesOldVersionAndWritesAddins()
        {
            // The old install copies the layout the installer creates: the product's folder name
            // from ValidProductInfo, under some install root.
            string oldRoot = Path.Combine(_dir, "old", HWInstallTool.ValidProductInfo[2].Item1);
            string oldDll = RevitYears.MakeDll(Path.Combine(oldRoot, "Bin"), "BuildMasterAEC", "3.0.0.0");
            RevitYears.WriteAddin("2028", "BuildMasterAEC", oldDll);
            RevitYears.WriteAddin("2029", "BuildMasterAEC", oldDll);
            var info = new InstallVersionInfo(2);
            HWInstallTool.CheckLocalOldVersion_ByAddinFile(2, info._localVersions);
            info._newVersion._versionName = "3.0.1";
            // The new version supports only 2028, while the old one is loaded by both years.
            info._newVersion._minRevitVersion = 2028;
            info._newVersion._maxRevitVersion = 2028;
            string destPath = Path.Combine(_dir, "dest");
            var infos = new List<InstallVersionInfo> { info };

            string package = Path.Combine(_dir, "pkg");
            RevitYears.MakeDll(Path.Combine(package, "Bin"), "BuildMasterAEC", "3.0.1.0");
            info._newVersion._downloadZipLocalPath = Path.Combine(_dir, "good.zip");
            // The zip holds Bin/BuildMasterAEC.dll at its top level, the same layout the lookup
            // expects under the product folder.
            ZipFile.CreateFromDirectory(package, info._newVersion._downloadZipLocalPath);
            Assert.True(await HWInstallTool.InstallVersionsAsync(destPath, infos, false, false));

            // After the install, the lookup finds exactly one version of product 2, under
            // destPath, and info._localVersions has been refreshed to match it.
            var installed = LocalVersions(2).Single();
            Assert.Equal(Path.Combine(destPath, HWInstallTool.ValidProductInfo[2].Item1), installed._rootPath);
            Assert.Equal("3.0.1", installed._version);
            Assert.Equal(Path.Combine(installed._rootPath, "Bin", "BuildMasterAEC.dll"), installed._entryDllPath);
            Assert.Equal(installed._rootPath, info._localVersions.Single()._rootPath);
            // The old root and the downloaded zip are both removed.
            Assert.False(Directory.Exists(oldRoot));
            Assert.False(File.Exists(info._newVersion._downloadZipLocalPath));
            // The old version's manifest for 2029, outside the new range, goes with it.
            Assert.False(File.Exists(RevitYears.AddinFile("2029", "BuildMasterAEC")));

            // Deletes the remaining 2028 manifest, after which no version of product 2 is found.
            HWInstallTool.DeleteOldAddin("BuildMasterAEC");
            Assert.Empty(LocalVersions(2));
        }
    }
}
