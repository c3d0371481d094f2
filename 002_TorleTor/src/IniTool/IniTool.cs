/*
 * Reads and writes INI-file values through the Windows profile-string API.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TorleTor.IniTool
{
	public class IniTool
	{
		[DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
		public static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);

		[DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString")]
		public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

		public static string GetPrivateProfileString(string section, string key, string filePath)
		{
			if (!File.Exists(filePath))
			{
				return "";
			}
			// Capacity matches the 255 size passed below; the API writes at most 254 characters
			// plus a terminator, so longer values come back cut. A missing section or key returns
			// the "" default.
			StringBuilder stringBuilder = new StringBuilder(255);
			GetPrivateProfileString(section, key, "", stringBuilder, 255, filePath);
			return stringBuilder.ToString();
		}
	}
}
