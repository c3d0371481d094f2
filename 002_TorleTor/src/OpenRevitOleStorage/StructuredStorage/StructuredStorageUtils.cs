/*
 * Reads the Revit release year that saved a project file from its OLE compound-file metadata,
 * using OpenMcdf rather than Revit.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace TorleTor.OpenRevitOleStorage.StructuredStorage
{
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public static class StructuredStorageUtils
	{
		/// <summary>
		/// 读取Revit文件(OLE复合文档)的BasicFileInfo流，得到保存它的Revit版本年份，如"2019"。
		/// 读不出时返回""
		/// </summary>
		public static string GetRevitBuidVersion(string filePath)
		{
			try
			{
				using (RootStorage root = RootStorage.OpenRead(filePath))
				using (CfbStream stream = root.OpenStream("BasicFileInfo"))
				using (MemoryStream data = new MemoryStream())
				{
					stream.CopyTo(data);
					// The stream is decoded as UTF-16, and the first match of "Format: 20xx" or
					// "Autodesk Revit 20xx" gives the year; for example, "Format: 2019" yields
					// 2019.
					Match match = Regex.Match(Encoding.Unicode.GetString(data.ToArray()), "(?:Format: |Autodesk Revit )(20\\d\\d)");
					return match.Success ? match.Groups[1].Value : "";
				}
			}
			catch (Exception)
			{
				// Any failure, such as a file that is not a compound document or that lacks the
				// stream, returns an empty string.
				return "";
			}
		}
	}
}
