/*
 * Returns false after showing a blocking notice dialog when the sub-version is exactly "2019.2"
 * and a CefSharp folder sits beside the running executable; otherwise returns true.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace TorleTor.CommonUtil
{
	public class CheckCefSharp
	{
		public static bool Check(string subVersion, string product)
		{
			if (!string.IsNullOrEmpty(subVersion) && subVersion == "2019.2" && Directory.Exists(Path.Combine(new FileInfo(Process.GetCurrentProcess().MainModule.FileName).DirectoryName, "CefSharp")))
			{
				new CheckCefSharpUI(product).ShowDialog();
				return false;
			}
			return true;
		}
	}
}
