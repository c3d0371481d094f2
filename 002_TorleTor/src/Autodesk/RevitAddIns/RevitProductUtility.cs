/*
 * Builds a list of installed Revit releases by walking HKLM\SOFTWARE\Autodesk\Revit, producing one
 * RevitProduct per year key from the first REVIT- subkey that has an install location. The add-in
 * folder is not read from the registry; it is derived from the common application data folder and
 * the year key's name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace TorleTor.Autodesk.RevitAddIns
{
	/// <summary>
	/// 本机安装的一个Revit产品
	/// </summary>
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public class RevitProduct
	{
		public string Name { get; set; }

		/// <summary>
		/// Ends with a path separator, so callers can append "revit.exe".
		/// </summary>
		public string InstallLocation { get; set; }

		public string AllUsersAddInFolder { get; set; }

		public Guid ProductCode { get; set; }
	}

	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public static class RevitProductUtility
	{
		/// <summary>
		/// 获取本机注册表里记录的所有Revit产品。SOFTWARE\Autodesk\Revit\[year]\REVIT-05:[language]
		/// 下的InstallationLocation为安装路径，每个年份取第一个有安装路径的语言
		/// </summary>
		public static List<RevitProduct> GetAllInstalledRevitProducts()
		{
			List<RevitProduct> products = new List<RevitProduct>();
			RegistryKey revitKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Autodesk\\Revit");
			// Without a Revit key the result is an empty list, never null.
			if (revitKey == null)
			{
				return products;
			}
			foreach (string strYear in revitKey.GetSubKeyNames())
			{
				RegistryKey yearKey = revitKey.OpenSubKey(strYear);
				foreach (string strSubKey in yearKey.GetSubKeyNames())
				{
					if (!strSubKey.StartsWith("REVIT-", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					RegistryKey product = yearKey.OpenSubKey(strSubKey);
					string strLocation = product.GetValue("InstallationLocation") as string;
					string strProductCode = product.GetValue("ProductCode") as string;
					product.Close();
					if (string.IsNullOrEmpty(strLocation))
					{
						continue;
					}
					// This adds the trailing separator that InstallLocation promises, so
					// C:\Program Files\Autodesk\Revit 2019 gains a final backslash.
					if (!strLocation.EndsWith(Path.DirectorySeparatorChar.ToString()) && !strLocation.EndsWith("\\"))
					{
						strLocation += Path.DirectorySeparatorChar;
					}
					Guid productCode;
					// A missing or malformed ProductCode leaves Guid.Empty.
					Guid.TryParse(strProductCode, out productCode);
					products.Add(new RevitProduct
					{
						Name = "Autodesk Revit " + strYear,
						InstallLocation = strLocation,
						AllUsersAddInFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", strYear),
						ProductCode = productCode
					});
					// Only the first language with a location is used, so each year appears at
					// most once.
					break;
				}
				yearKey.Close();
			}
			revitKey.Close();
			return products;
		}
	}
}
