/*
 * Gives each test its own folder under the temp path: it is created in the constructor, File
 * writes named text files into it, and Dispose deletes the whole tree.
 */
using System;
using System.IO;

namespace BackEnd.Tests.TorleTorTests
{
    /// <summary>A unique folder under the temp path, removed on Dispose.</summary>
    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// The Guid in the name keeps tests that run in parallel from sharing a folder.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torletor-" + Guid.NewGuid().ToString("N"));

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name, string text = "x")
        {
            string file = System.IO.Path.Combine(Path, name);
            // Parent folders in the name, such as sub in sub/b.txt, are created first.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, text);
            return file;
        }

        public void Dispose()
        {
            // DirectoryNotFoundException is an IOException, so a folder the test already deleted
            // does not fail the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
