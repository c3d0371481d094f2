using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace TorleTor.PathTool
{
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public static class FolderHelper
	{
		/// <summary>
		/// Recursively copies the tree under sourceFolderName into destFolderName. Returns "" on
		/// success or the first exception message. Files copied before a failure stay in place.
		/// </summary>
		public static string CopyFun(string sourceFolderName, string destFolderName,bool overwrite = false,string[] arrExtenion = null)
		{
			try
			{
				string[] directories = Directory.GetDirectories(sourceFolderName);
				if (directories != null && directories.Length != 0)
				{
					foreach (string directory in directories)
					{
						// The last segment after the platform's separator is the subfolder name, so
						// "C:\\a\\b" (or "/a/b") becomes "b".
						string[] segments = directory.Split(Path.DirectorySeparatorChar);
						string folderName = segments[segments.Length - 1];
						string destSubFolder = Path.Combine(destFolderName, folderName);
						if (!Directory.Exists(destSubFolder))
						{
							Directory.CreateDirectory(destSubFolder);
						}
						// Recursion reaches subfolders before this folder's own files are copied; its
						// error ends the whole copy.
						string error = CopyFun(directory, destSubFolder, overwrite, arrExtenion);
						if (error != "")
						{
							return error;
						}
					}
				}
				string[] files = Directory.GetFiles(sourceFolderName);
				if (files != null && files.Length != 0)
				{
					foreach (string file in files)
					{
						// Extensions are lower-cased with the dot, so arrExtenion entries must
						// look like ".txt" to match.
						string extension = Path.GetExtension(file).ToLower();
						if (arrExtenion == null || arrExtenion.Contains(extension))
						{
							string fileName = Path.GetFileName(file);
							// With overwrite false, an existing target file throws and ends the
							// whole copy.
							File.Copy(file, Path.Combine(destFolderName, fileName), overwrite);
						}
					}
				}
			}
			catch(Exception exception)
			{
				return exception.Message;
			}
			return "";
		}
	}
}
