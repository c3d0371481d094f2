/*
 * Tests the file and folder helpers: deleting a tree's contents or the tree itself, and copying
 * folders with or without overwrite and extension filters. It also covers finding the root path
 * from the DLL location, the exception log, and JSON file round trips. HWPathUtility keeps the
 * root and the DLL location in private statics. The root-path test swaps them by reflection and
 * restores them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TorleTor.FileTool;
using TorleTor.JsonTool;
using TorleTor.LogTool;
using TorleTor.PathTool;
using Xunit;

namespace BackEnd.Tests.TorleTorTests
{
    // HWPathUtility and HwLogTool keep the root path in statics, so these run alone.
    [Collection("Registry")]
    public class PathAndFileTests
    {
        [Fact]
        public void DelAllFileEmptiesThenRemovesTheFolder()
        {
            using (var dir = new TempDir())
            {
                dir.File("a.txt");
                dir.File(Path.Combine("sub", "b.txt"));
                // With false only the contents go, files and subfolders alike; with true the
                // folder itself is deleted too. TempDir.Dispose then has nothing left to remove.
                FileUtil.DelAllFile(dir.Path, false);
                Assert.Empty(Directory.GetFileSystemEntries(dir.Path));
                FileUtil.DelAllFile(dir.Path, true);
                Assert.False(Directory.Exists(dir.Path));
            }
        }

        [Fact]
        public void CopyFunCopiesSubfoldersAndFiltersExtensions()
        {
            using (var dir = new TempDir())
            {
                string src = Path.Combine(dir.Path, "src"), dst = Path.Combine(dir.Path, "dst");
                dir.File(Path.Combine("src", "sub", "a.txt"));
                dir.File(Path.Combine("src", "b.log"));
                Directory.CreateDirectory(dst);
                // The .txt filter still walks into sub, and a copy without problems returns an
                // empty message.
                Assert.Equal("", FolderHelper.CopyFun(src, dst, false, new[] { ".txt" }));
                Assert.True(File.Exists(Path.Combine(dst, "sub", "a.txt")));
                // An existing file in a subfolder also ends the copy with its message.
                Assert.NotEqual("", FolderHelper.CopyFun(src, dst, false, new[] { ".txt" }));
                Assert.False(File.Exists(Path.Combine(dst, "b.log")));
                // With overwrite and no filter every file is copied, b.log included, and no
                // message is returned.
                Assert.Equal("", FolderHelper.CopyFun(src, dst, true));
                Assert.True(File.Exists(Path.Combine(dst, "b.log")));
                // Without overwrite an existing file ends the copy with its message.
                Assert.NotEqual("", FolderHelper.CopyFun(src, dst));
            }
        }

        [Fact]
        public void CopyDirCopiesTheTreeAndKeepsExistingFiles()
        {
            using (var dir = new TempDir())
            {
                string src = Path.Combine(dir.Path, "src"), dst = Path.Combine(dir.Path, "dst");
                dir.File(Path.Combine("src", "sub", "a.txt"), "new");
                dir.File(Path.Combine("src", "b.txt"), "new");
                dir.File(Path.Combine("dst", "b.txt"), "old");
                // CopyDir creates missing files in subfolders whatever the flag. With false an
                // existing b.txt keeps old; with true it is replaced by new.
                HWPathUtility.CopyDir(src, dst, false);
                Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "sub", "a.txt")));
                Assert.Equal("old", File.ReadAllText(Path.Combine(dst, "b.txt")));
                HWPathUtility.CopyDir(src, dst, true);
                Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "b.txt")));
            }
        }

        [Theory]
        [InlineData("2019", true)]
        [InlineData("Bin", true)]
        [InlineData("Tools", false)]
        public void RootPathIsAboveAVersionOrBinFolder(string folder, bool parentIsRoot)
        {
            // The private statics are read first so the finally block can restore them, because
            // the other tests in this class use the real root path.
            FieldInfo dll = typeof(HWPathUtility).GetField("_dllLocation", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo root = typeof(HWPathUtility).GetField("_strRootPath", BindingFlags.NonPublic | BindingFlags.Static);
            object oldDll = dll.GetValue(null), oldRoot = root.GetValue(null);
            string top = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                // The root is derived from the folder holding the DLL. A folder named 2019 or Bin
                // makes its parent the root, while Tools is itself the root.
                HWPathUtility.SetDllLocation(Path.Combine(top, folder, "TorleTor.dll"));
                // Clearing the cached root forces GetRootPath to derive it again from the new DLL
                // location.
                root.SetValue(null, null);
                string expected = parentIsRoot ? top : Path.Combine(top, folder);
                Assert.Equal(expected, HWPathUtility.GetRootPath());
                // The config directory is the config folder under the root in every case, and
                // GetCurDir is always the DLL's own folder.
                Assert.Equal(Path.Combine(expected, "config"), HWPathUtility.GetConfigDirectory());
                Assert.Equal(folder, new DirectoryInfo(HWPathUtility.GetCurDir()).Name);
            }
            finally
            {
                dll.SetValue(null, oldDll);
                root.SetValue(null, oldRoot);
            }
        }

        [Fact]
        public void ExceptionLogGoesToTheRootPath()
        {
            string text = "log " + Guid.NewGuid();
            // The text goes to ExceptionLog.log directly under the root path. The Guid keeps this
            // run's line apart from anything already in the file.
            HwLogTool.WriteExceptionLog(text);
            Assert.Contains(text, File.ReadAllText(Path.Combine(HWPathUtility.GetRootPath(), "ExceptionLog.log")));
        }

        [Fact]
        public void JsonFilesRoundTripAndBadJsonGivesANewObject()
        {
            using (var dir = new TempDir())
            {
                string file = Path.Combine(dir.Path, "a.json");
                // Writing twice to one file replaces the content, so only b is read back.
                JsonSerializeUtil.SerializeObjectToFile(file, new Dictionary<string, int> { ["a"] = 1 });
                JsonSerializeUtil.SerializeObjectToFile(file, new Dictionary<string, int> { ["b"] = 2 });
                Assert.Equal(new Dictionary<string, int> { ["b"] = 2 }, JsonSerializeUtil.DeserializeObjectFromFile<Dictionary<string, int>>(file));
                // Unparsable JSON yields a new, empty object, while a missing file throws
                // FileNotFoundException.
                Assert.Empty(JsonSerializeUtil.DeserializeObjectFromFile<Dictionary<string, int>>(dir.File("bad.json", "{oops")));
                Assert.Throws<FileNotFoundException>(() => JsonSerializeUtil.DeserializeObjectFromFile<Dictionary<string, int>>(Path.Combine(dir.Path, "none.json")));
                // For a config file that does not exist, InitConfigFile returns null when passed
                // false, and an object with the default argument.
                Assert.Null(JsonSerializeUtil.InitConfigFile<Dictionary<string, int>>(Guid.NewGuid() + ".json", false));
                Assert.NotNull(JsonSerializeUtil.InitConfigFile<Dictionary<string, int>>(Guid.NewGuid() + ".json"));
            }
        }
    }
}
