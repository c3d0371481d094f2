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
					foreach (string text in directories)
					{
						// The last segment after the platform's separator is the subfolder name, so
						// "C:\\a\\b" (or "/a/b") becomes "b".
						string[] array2 = text.Split(Path.DirectorySeparatorChar);
						string fileName = array2[array2.Length - 1];
						string text2 = Path.Combine(destFolderName, fileName);
						if (!Directory.Exists(text2))
						{
							Directory.CreateDirectory(text2);
						}
						// Recursion reaches subfolders before this folder's own files are copied; its
						// error ends the whole copy.
						string error = CopyFun(text, text2, overwrite, arrExtenion);
						if (error != "")
						{
							return error;
						}
					}
				}
				string[] files = Directory.GetFiles(sourceFolderName);
				if (files != null && files.Length != 0)
				{
					foreach (string text3 in files)
					{
						// Extensions are lower-cased with the dot, so arrExtenion entries must
						// look like ".txt" to match.
						string text4 = Path.GetExtension(text3).ToLower();
						if (arrExtenion == null || arrExtenion.Contains(text4))
						{
							string fileName2 = Path.GetFileName(text3);
							// With overwrite false, an existing target file throws and ends the
							// whole copy.
							File.Copy(text3, Path.Combine(destFolderName, fileName2), overwrite);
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
