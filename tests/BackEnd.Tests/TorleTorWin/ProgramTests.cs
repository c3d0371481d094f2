/*
 * Checks TorleTor jobs that start outside programs. Helper programs are put first on PATH, and a
 * release 2019 install is registered in HKLM pointing into a temp folder. The helpers write what
 * they were asked to open into log files, and WaitFor polls those files because the programs run
 * separately from the test. WithRevit2019 and WithStandInsOnPath undo their changes to the
 * registry tree, the private product cache and PATH in finally blocks, so a failing assertion
 * leaves nothing behind for the next test in the Registry collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BackEnd.Tests.TorleTorTests;
using Microsoft.Win32;
using OpenMcdf;
using TorleTor.CommonUtil;
using TorleTor.RevitTool;
using Xunit;

namespace BackEnd.Tests.TorleTorWin
{
    /// <summary>
    /// Jobs that start Windows programs, run here through the stand-ins cmd.exe and iexplore.exe
    /// (put on PATH for the test) and revit.exe (copied into a Revit install the registry names).
    /// </summary>
    [Collection("Registry")]
    public class ProgramTests
    {
        /// <summary>
        /// The helper programs sit in a folder beside the test binaries.
        /// </summary>
        private static readonly string StandIns = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standins");

        [Fact]
        public void AdminIsAMemberOfTheAdministratorsGroup()
        {
            Assert.True(WithStandInsOnPath(AdminUtil.isAdmin));
        }

        [Fact]
        public void UrlOpensInTheBrowserWithAScheme()
        {
            string opened = Path.Combine(StandIns, "opened-urls.txt");
            // Starting from no file means the line counts in WaitFor begin at zero.
            File.Delete(opened);
            WithStandInsOnPath(() =>
            {
                // An empty URL must open nothing: the final check expects only two lines.
                CommonTool.OpenUrl("");
                CommonTool.OpenUrl("127.0.0.1:1/page?a=1");
                return WaitFor(opened);
            });
            WithStandInsOnPath(() =>
            {
                CommonTool.OpenUrl("https://127.0.0.1:1/x");
                // Waits for a second line, since the first is already there from the earlier call.
                return WaitFor(opened, 2);
            });
            Assert.Equal(new[] { "http://127.0.0.1:1/page?a=1", "https://127.0.0.1:1/x" }, File.ReadAllLines(opened));
            File.Delete(opened);
        }

        [Theory]
        [InlineData("a b\n", "%61%20%62%0a")]
        public void UrlEncodeEscapesEveryByte(string text, string expected)
        {
            // Every byte is escaped, including letters, as lowercase two-digit hex. For example,
            // "a b\n" becomes %61, %20, %62 and %0a.
            Assert.Equal(expected, CommonTool.UrlEncode(text));
        }

        [Fact]
        public void CefSharpCheckPassesWithoutACefSharpFolderBesideTheHost()
        {
            Assert.True(CheckCefSharp.Check(null, "p"));
            Assert.True(CheckCefSharp.Check("2019.1", "p"));
            Assert.True(CheckCefSharp.Check("2019.2", "p"));
        }

        [Fact]
        public void RevitOfTheFilesReleaseOpensIt()
        {
            WithRevit2019((revitLog, dir) =>
            {
                // The space in the name checks that the path reaches the program as one argument.
                // The log must hold the path exactly.
                string model = Path.Combine(dir.Path, "my model.rvt");
                // Builds a compound file whose BasicFileInfo stream holds UTF-16 text naming
                // release 2019, which is where the release is read from.
                using (RootStorage root = RootStorage.Create(model))
                using (CfbStream stream = root.CreateStream("BasicFileInfo"))
                {
                    byte[] data = Encoding.Unicode.GetBytes("Format: 2019\r\n");
                    stream.Write(data, 0, data.Length);
                }
                // A Revit of another release (one with no file version) is running: 2019's opens the file.
                File.Copy("/bin/sleep", Path.Combine(dir.Path, "revit"));
                // Runs for 30 seconds, long enough to be running while the file is opened.
                Process other = Process.Start(Path.Combine(dir.Path, "revit"), "30");
                try
                {
                    Assert.True(OpenRevitFile.OpenProjFileDirectly(model));
                }
                finally
                {
                    // Killed in finally so that a failed assert doesn't leave it running.
                    other.Kill();
                }
                Assert.True(WaitFor(revitLog));
                // Opening the release with no file logs "(no file)" as the second line.
                Assert.True(OpenRevitFile.OpenRevit("2019"));
                Assert.True(WaitFor(revitLog, 2));
                Process revit;
                Assert.True(OpenRevitFile.OpenProjFileGetProcess(model, "2019", out revit));
                // The returned process must be the one that exits, within 30 seconds.
                Assert.True(revit.WaitForExit(30000));
                Assert.Equal(new[] { model, "(no file)", model }, File.ReadAllLines(revitLog));

                // Refusals: no file, no Revit of that release or newer, no release given.
                Assert.False(OpenRevitFile.OpenProjFile(Path.Combine(dir.Path, "none.rvt"), "2019"));
                // No 2020 or newer install is registered, so each of these must refuse.
                Assert.False(OpenRevitFile.OpenProjFile(model, "2020"));
                Assert.False(OpenRevitFile.OpenProjFileGetProcess(model, "2020", out revit));
                Assert.False(OpenRevitFile.OpenRevit("2020"));
                Assert.False(OpenRevitFile.OpenRevit(""));
                // Gives any program that was started by mistake time to write, so the count of
                // three lines proves that nothing else was opened.
                Thread.Sleep(500);
                Assert.Equal(3, File.ReadAllLines(revitLog).Length);
            });
        }

        /// <summary>Runs the job with a Revit 2019 (the revit.exe stand-in) installed in a temp folder.</summary>
        private static void WithRevit2019(Action<string, TempDir> job)
        {
            const string year = @"SOFTWARE\Autodesk\Revit\2019";
            // The private static product cache is reached through reflection so it can be emptied.
            FieldInfo cache = typeof(RevitTool).GetField("_allRevitProducts", BindingFlags.NonPublic | BindingFlags.Static);
            using (var dir = new TempDir())
            {
                string install = Path.Combine(dir.Path, "Revit 2019");
                Directory.CreateDirectory(install);
                // The program under test finds revit.exe inside the folder the registry names.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "revit.exe"), Path.Combine(install, "revit.exe"));
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(year + @"\REVIT-05:0804"))
                    {
                        key.SetValue("InstallationLocation", install);
                    }
                    // Clearing the cache makes the next lookup read the new registry key instead
                    // of an earlier answer.
                    cache.SetValue(null, null);
                    // The job gets the log that the copied revit.exe writes in its install folder.
                    job(Path.Combine(install, "revit.log"), dir);
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(year, false);
                    // Cleared again so later tests don't see the deleted install.
                    cache.SetValue(null, null);
                }
            }
        }

        private static T WithStandInsOnPath<T>(Func<T> job)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the helpers first means they are found before any real program of the same
            // name.
            Environment.SetEnvironmentVariable("PATH", StandIns + Path.PathSeparator + path);
            try
            {
                return job();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        /// <summary>Waits up to 30 s for a started program to have written the file's nth line.</summary>
        private static bool WaitFor(string file, int lines = 1)
        {
            // 300 checks 100 ms apart. On timeout it returns false instead of throwing, so the
            // caller decides whether that fails the test.
            for (int i = 0; i < 300; i++)
            {
                if (File.Exists(file) && File.ReadAllLines(file).Length >= lines)
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
