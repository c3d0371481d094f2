/*
 * Checks network reachability through the Windows wininet InternetGetConnectedState call, and adds
 * a retrying variant that throws when no connection appears.
 */
using JalviRix.bean;
using RestSharp;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace JalviRix.common
{
    public class HWNetUtil
    {
        /// <summary>
        /// 网络连接是否正常
        /// </summary>
        /// <returns></returns>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int connectionDescription, int reservedValue);
        public static bool isConnected()
        {
            int iConnectionDescription = 0;
            // The connection-description flags are discarded; only the boolean result is used.
            return InternetGetConnectedState(out iConnectionDescription, 0);
        }

        public static bool isConnected(int maxCheckTimes, int interval4Seconds)
        {
            bool connected = false;
            // Example: maxCheckTimes 3 and interval4Seconds 2 give at most three probes and up to
            // 6 s of sleep. A count of zero or less probes nothing and throws, so this overload
            // only ever returns true.
            for (int m = 0; m < maxCheckTimes; m++)
            {
                connected = isConnected();
                if (connected)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(interval4Seconds * 1000);
                }
            }

            if (!connected)
            {
                throw new Exception("网络错误，请稍后重试！");
            }

            return connected;
        }
    }
}
