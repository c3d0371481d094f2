/*
 * Wraps Windows APIs. It reads INI values through kernel32's GetPrivateProfileString and exposes
 * WritePrivateProfileString directly. It also sets per-monitor DPI awareness only after WMI
 * reports an OS version of 6.3 or newer.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace TorleTor
{
    public class Win32Utils
    {
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// The file path comes first here, unlike the native call. A missing key gives the ""
        /// default, the 255-character buffer cuts longer values, and the result is trimmed.
        /// </summary>
        public static string GetPrivateProfileString(string iniConfig, string sectionName, string key)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(sectionName, key, "", temp, 255, iniConfig);
            return temp.ToString().Trim();
        }

        private enum DpiAwareness
        {
            None = 0,
            SystemAware = 1,
            PerMonitorAware = 2
        }
        [DllImport("Shcore.dll")]
        private static extern int SetProcessDpiAwareness(int PROCESS_DPI_AWARENESS);

        public static void SetProcessDpiAwareness()
        {
            SelectQuery query = new SelectQuery("SELECT Version FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            // Reads the Version property of the first Win32_OperatingSystem instance, or null if
            // the query returns none.
            string strVersion = searcher.Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Version")).FirstOrDefault()?.ToString();
            // Shcore.dll's SetProcessDpiAwareness exists from Windows 8.1 (version 6.3) on.
            Version version;
            // Example: "10.0.19045" parses to 10.0.19045, which is at least 6.3, so the call is
            // made. A null or unparseable string skips it. The native return code is ignored.
            if (Version.TryParse(strVersion, out version) && version >= new Version(6, 3))
            {
                SetProcessDpiAwareness((int)DpiAwareness.PerMonitorAware);
            }
        }
    }
}
