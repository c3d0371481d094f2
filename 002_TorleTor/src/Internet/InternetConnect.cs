/*
 * Checks connectivity in two ways: the WinINet connected-state flag, or pinging hosts until one
 * answers.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace TorleTor.Internet
{
	public class InternetConnect
	{
		[DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
		public static extern bool InternetGetConnectedState(out int conState, int reder);

		public static bool IsInternetConnected()
		{
			int conState = 0;
			if (InternetGetConnectedState(out conState, 0))
			{
				return true;
			}
			return false;
		}

		public static bool IsInternetConnect_ByPingURLs(List<string> urls)
		{
			using (Ping ping = new Ping())
			{
				foreach (string item in urls)
				{
					try
					{
						// Each host gets one ping with the default timeout. Any exception, such as
						// an unresolvable name, is swallowed and the next host is tried. An empty
						// list returns false.
						if (ping.Send(item).Status == IPStatus.Success)
						{
							return true;
						}
					}
					catch
					{
					}
				}
			}
			return false;
		}
	}
}
