/*
 * Appends timestamped exception messages, each followed by a blank line, to ExceptionLog.log in
 * the application root; debug logging does nothing.
 */
using System;
using System.IO;

namespace TorleTor.LogTool
{
	public class HwLogTool
	{
		private static string _rootPath;

		public static void WriteDebugLog(string str, int lev = 0)
		{
		}

		public static void WriteExceptionLog(string str, int lev = 0)
		{
			try
			{
				// A null root is looked up again on the next call, but an empty one is kept and
				// logging stays off. Any write error is swallowed.
				if (_rootPath == null)
				{
					_rootPath = PathTool.HWPathUtility.GetRootPath();
				}
				if (_rootPath != null && _rootPath != "")
				{
					string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff");
					StreamWriter streamWriter = new StreamWriter(Path.Combine(_rootPath, "ExceptionLog.log"), true);
					streamWriter.WriteLine($"[{text}] {str}");
					streamWriter.WriteLine();
					streamWriter.Flush();
					streamWriter.Close();
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
