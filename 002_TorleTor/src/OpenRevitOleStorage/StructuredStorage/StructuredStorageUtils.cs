using System;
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
				CompoundFile cf = new CompoundFile(filePath);
				try
				{
					byte[] data = cf.RootStorage.GetStream("BasicFileInfo").GetData();
					Match match = Regex.Match(Encoding.Unicode.GetString(data), "(?:Format: |Autodesk Revit )(20\\d\\d)");
					return match.Success ? match.Groups[1].Value : "";
				}
				finally
				{
					cf.Close();
				}
			}
			catch (Exception)
			{
				return "";
			}
		}
	}
}
