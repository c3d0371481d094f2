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
				Process.Start("iexplore.exe", url);
			}
		}

		/// <summary>
		/// Every UTF-8 byte is escaped, even letters. Bytes below 0x10 get one hex digit, so 0x0A
		/// becomes "%a", not "%0a".
		/// </summary>
		public static string UrlEncode(string str)
		{
			StringBuilder stringBuilder = new StringBuilder();
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			for (int i = 0; i < bytes.Length; i++)
			{
				stringBuilder.Append("%" + Convert.ToString(bytes[i], 16));
			}
			return stringBuilder.ToString();
		}
	}
}
