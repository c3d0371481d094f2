/*
 * Empties a folder by deleting its files and subfolders, then optionally the folder itself. The
 * first error stops the work silently, and anything already deleted stays deleted.
 */
using System;
using System.IO;

namespace TorleTor.FileTool
{
	public class FileUtil
	{
		public static void DelAllFile(string path, bool bDelCurDirectory)
		{
			try
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(path);
				FileSystemInfo[] fileSystemInfos = directoryInfo.GetFileSystemInfos();
				foreach (FileSystemInfo fileSystemInfo in fileSystemInfos)
				{
					if (fileSystemInfo is DirectoryInfo)
					{
						new DirectoryInfo(fileSystemInfo.FullName).Delete(true);
					}
					else
					{
						File.Delete(fileSystemInfo.FullName);
					}
				}
				if (bDelCurDirectory)
				{
					Directory.Delete(path, true);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
