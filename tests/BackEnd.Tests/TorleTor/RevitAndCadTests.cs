/*
 * Checks the CAD and Revit helpers that read file headers, registry keys and backup file names,
 * plus the formatter that turns seconds into text. The registry tests write their own keys under
 * HKLM, under unique or unused names, and point them at a TempDir. They delete the whole key tree
 * in finally. The Revit test also clears the private product cache before and after, so lookups
 * see only the current registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using TorleTor.RevitTool;
using Xunit;

namespace BackEnd.Tests.TorleTorTests
{
    [Collection("Registry")]
    public class RevitAndCadTests
    {
        [Theory]
        [InlineData("AC1032xx", "AutoCAD 2018")]
        [InlineData("AC1099", null)]
        public void CadVersionFromDwgHeader(string header, string expected)
        {
            // The leading characters of the file decide the version. The AC1032 prefix maps to the
            // expected name despite the trailing text, and an unknown code gives null.
            using (var dir = new TempDir())
                Assert.Equal(expected, CADTool.GetCADVersion(dir.File("a.dwg", header)));
        }

        [Fact]
        public void InstalledCadsComeFromChineseReleaseKeysWithAcadExe()
        {
            // A random release key name keeps this test's entries apart from real installs, and
            // the result is filtered to this folder for the same reason.
            string release = @"SOFTWARE\Autodesk\AutoCAD\R" + Guid.NewGuid().ToString("N");
            using (var dir = new TempDir())
            {
                dir.File("acad.exe");
                try
                {
                    // Three subkeys are written: an 804 key whose folder has acad.exe, a 409 key,
                    // and an 804 key whose folder has no executable. Only the first is expected
                    // back, so both the key suffix and the presence of acad.exe matter.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(release + @"\ACAD-3001:804"))
                    {
                        key.SetValue("AcadLocation", dir.Path);
                        key.SetValue("Release", "23.0");
                    }
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(release + @"\ACAD-3001:409"))
                        key.SetValue("AcadLocation", dir.Path);
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(release + @"\ACAD-3002:804"))
                        key.SetValue("AcadLocation", Path.Combine(dir.Path, "removed"));

                    var found = CADTool.GetAllInstalledCADs().Where(c => c.Item1.StartsWith(dir.Path)).ToList();
                    // The reported version is R followed by the Release value.
                    // GetCadVersionByRVersion maps R23.0 to 2019 and an unknown value to an empty
                    // string.
                    Assert.Equal(Tuple.Create(dir.Path, "R23.0"), Assert.Single(found));
                    Assert.Equal("2019", CADTool.GetCadVersionByRVersion(found[0].Item2));
                    Assert.Equal("", CADTool.GetCadVersionByRVersion("R99.0"));
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(release, false);
                }
            }
        }

        [Fact]
        public void RevitProductsComeFromTheRegistry()
        {
            // _allRevitProducts caches the registry scan, so it is cleared after the key is
            // written to force a fresh read.
            FieldInfo cache = typeof(RevitTool).GetField("_allRevitProducts", BindingFlags.NonPublic | BindingFlags.Static);
            const string year = @"SOFTWARE\Autodesk\Revit\2029";
            using (var dir = new TempDir())
            {
                try
                {
                    // A year key with one product subkey whose InstallationLocation is the temp
                    // folder.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(year + @"\REVIT-05:0804"))
                        key.SetValue("InstallationLocation", dir.Path);
                    cache.SetValue(null, null);
                    RevitProductInfo info = RevitTool.GetRevitProductInfo("2029");
                    Assert.Equal("2029", info.Version);
                    // The install location comes back with a trailing directory separator added.
                    Assert.Equal(dir.Path + Path.DirectorySeparatorChar, info.InstallLocation);
                    Assert.Contains(info, RevitTool.GetAllRevitProducts());
                    // A year with no registry key gives null.
                    Assert.Null(RevitTool.GetRevitProductInfo("2031"));
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(year, false);
                    cache.SetValue(null, null);
                }
            }
        }

        [Theory]
        [InlineData(3725, "1小时2分钟5秒")]
        [InlineData(125, "2分钟5秒")]
        [InlineData(5, "5秒")]
        public void TimeString(int seconds, string expected)
        {
            // Leading zero units are left out: 3725 s is 1 h 2 min 5 s, and 125 s is 2 min 5 s.
            Assert.Equal(expected, RevitTool.GetTimeString(seconds));
        }

        [Fact]
        public void NewestBackupIsFoundAndDeleted()
        {
            using (var dir = new TempDir())
            {
                string model = dir.File("A.rvt");
                // Backups are named model.NNNN.rvt, so A.backup.rvt and the B file do not count,
                // and the highest number, 0003, is the newest.
                foreach (string name in new[] { "A.0001.rvt", "A.0003.rvt", "A.0002.rvt", "A.backup.rvt", "B.0009.rvt" })
                    dir.File(name);
                Assert.Equal(Path.Combine(dir.Path, "A.0003.rvt"), RevitTool.SearchNewestRevitBackFile(model));
                // Deleting removes the newest backup, so the next search finds 0002, and a model
                // with no backups gives an empty string.
                RevitTool.DeleteLastRevitBackFile(model);
                Assert.Equal(Path.Combine(dir.Path, "A.0002.rvt"), RevitTool.SearchNewestRevitBackFile(model));
                Assert.Equal("", RevitTool.SearchNewestRevitBackFile(Path.Combine(dir.Path, "none.rvt")));
                // IsFileHasBeenOpend gives false for an existing file that nothing holds open and
                // true for a missing path.
                Assert.False(RevitTool.IsFileHasBeenOpend(model));
                Assert.True(RevitTool.IsFileHasBeenOpend(Path.Combine(dir.Path, "none.rvt")));
            }
        }
    }
}
