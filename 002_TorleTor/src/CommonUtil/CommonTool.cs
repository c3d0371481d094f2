/*
 * Opens web addresses through the system shell and percent-encodes strings byte by byte.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace TorleTor.CommonUtil
{
	public class CommonTool
	{
		public static void OpenUrl(string url)
		{
			try
			{
				if (string.IsNullOrEmpty(url))
				{
					return;
				}
				if (!url.StartsWith("http://") && !url.StartsWith("https://"))
				{
					url = "http://" + url;
				}
				Process.Start(url);
			}
			catch (Exception)
			{
				// If the shell launch throws, Internet Explorer is started with the same, already
				// prefixed address; an exception from this call is not caught.
				Process.Start("iexplore.exe", url);
			}
		}

		/// <summary>
		/// Every UTF-8 byte is escaped, even letters, as two hex digits.
		/// </summary>
		public static string UrlEncode(string str)
		{
			StringBuilder stringBuilder = new StringBuilder();
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			for (int i = 0; i < bytes.Length; i++)
			{
				stringBuilder.Append("%" + bytes[i].ToString("x2"));
			}
			return stringBuilder.ToString();
		}
	}
}
