using TorleTor.LogTool;
using System.Net;
using System.Net.Sockets;

namespace TorleTor.Internet
{
	public class NetUtil
	{
		/// <summary>
		/// Prefers the first IPv4 address, then falls back to the first address of any family.
		/// Returns "" when there are none or on error.
		/// </summary>
		public static string getLocalIP()
		{
			string text = "";
			try
			{
				IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
				if (addressList != null && addressList.Length != 0)
				{
					foreach (IPAddress iPAddress in addressList)
					{
						if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
						{
							text = iPAddress.ToString();
							break;
						}
					}
					if (text.Equals(""))
					{
						text = addressList[0].ToString();
					}
				}
				else
				{
					text = "";
				}
				return text;
			}
			catch (System.Exception)
			{
				text = "";
				return text;
			}
		}
	}
}
