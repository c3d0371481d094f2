/*
 * Returns the host's first IPv4 address from its DNS entry, otherwise the first address of any
 * family, or "" when the list is empty or the lookup throws. The selection matches
 * HWHardwareCodeUtil.getIP, without logging.
 */
using TorleTor.LogTool;
using System.Net;
using System.Net.Sockets;

namespace TorleTor.Internet
{
	public class NetUtil
	{
		public static string getLocalIP()
		{
			string localIP = "";
			try
			{
				IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
				if (addressList != null && addressList.Length != 0)
				{
					foreach (IPAddress address in addressList)
					{
						if (address.AddressFamily == AddressFamily.InterNetwork)
						{
							localIP = address.ToString();
							break;
						}
					}
					if (localIP.Equals(""))
					{
						localIP = addressList[0].ToString();
					}
				}
				else
				{
					localIP = "";
				}
				return localIP;
			}
			catch (System.Exception)
			{
				localIP = "";
				return localIP;
			}
		}
	}
}
