using System;
using System.IO;
using TorleTor.CommonUtil;
using TorleTor.FileTool;
using TorleTor.Internet;
using TorleTor.PathTool;
using TorleTor.RevitTool;
using Ini = TorleTor.IniTool.IniTool;

namespace TorleTorExample
{
    /// <summary>
    /// Uses TorleTor as a Revit add-in would: its server settings in an INI file, the network state,
    /// the machine's hardware code and the Revit installs, in an add-in folder it creates and removes.
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            string root = Path.Combine(Path.GetTempPath(), "TorleTorExample-" + Guid.NewGuid().ToString("N"));
            string ini = Path.Combine(root, "config", "ServerInfo.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            try
            {
                Console.WriteLine("Server before configuring: " + HWPathUtility.GetServerDomainAddress(root, 6));
                Ini.WritePrivateProfileString("ServerInfo", "ServerDomain", "http://127.0.0.1:8080", ini);
                Console.WriteLine("Server after writing " + ini + ": " + HWPathUtility.GetServerDomainAddress(root, 6));
                Console.WriteLine("Network connected: " + InternetConnect.IsInternetConnected());
                Console.WriteLine("Computer: " + HWHardwareCodeUtil.getComputerName() + ", hardware code: " + HWHardwareCodeUtil.getHardwareCode());
                Console.WriteLine("Revit installs found: " + RevitTool.GetAllRevitProducts().Count);
            }
            finally
            {
                FileUtil.DelAllFile(root, true);
            }
            Console.WriteLine("Add-in folder removed: " + !Directory.Exists(root));
        }
    }
}
