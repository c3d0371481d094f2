/*
 * Inspects AutoCAD on this machine: it reads a drawing's version code from the drawing's first six
 * bytes, lists installed releases of one language from the registry, finds running acad processes
 * and maps an R release string to a year. The installed list is gathered from both the native and
 * the Wow6432Node registry views, merged and sorted. The methods are independent static helpers
 * and share no state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text;

namespace TorleTor.RevitTool
{
    public class CADTool
    {
        //得到CAD的dwg类型字符串
        public static string GetCADVersion(string strDwgFullPath)
        {
            //首先读文件的前六个字符
            FileStream fsRead = new FileStream(strDwgFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The stream above shares read and write access, so a drawing that another program
            // holds open can still be read. A missing file throws out of this method, since
            // nothing here catches it.
            byte[] bytes = new byte[6];
            fsRead.Read(bytes, 0, 6);
            fsRead.Close();

            //把前六个字符转成字符串，然后从字符串中查找相关版本信息
            string strType = System.Text.Encoding.Default.GetString(bytes); //把byte[] 转成string
            // Decoding with the system code page can join bytes into fewer than six characters;
            // such a header gives null.
            if (strType.Length < 6)
            {
                return null;
            }
            //AutoCAD 2000:1015;AutoCAD 2004:1018;AutoCAD 2007:1021;AutoCAD 2010:1024;AutoCAD 2013:1027;AutoCAD 2018:1032
            if (strType.Contains("1015"))
            {
                return "AutoCAD 2000";
            }
            if (strType.Contains("1018"))
            {
                return "AutoCAD 2004";
            }
            if (strType.Contains("1021"))
            {
                return "AutoCAD 2007";
            }
            if (strType.Contains("1024"))
            {
                return "AutoCAD 2010";
            }
            if (strType.Contains("1027"))
            {
                return "AutoCAD 2013";
            }
            if (strType.Contains("1032"))
            {
                return "AutoCAD 2018";
            }
            return null;
        }

        //获得所有安装的CAD列表
        public static List<Tuple<string,string>> GetAllInstalledCADs()
        {
            // Item1 is the install folder and Item2 is the release string prefixed with R.
            List<Tuple<string, string>> cadInfos = new List<Tuple<string, string>>();
            List<Tuple<string, string>> nativeInfos = GetAllInstalledCADs(@"SOFTWARE\Autodesk\AutoCAD");
            if (nativeInfos!=null && nativeInfos.Count>0)
            {
                cadInfos.AddRange(nativeInfos);
            }

            // The 32-bit registry view is read as well, so an install listed under both keys
            // appears twice in the result.
            List<Tuple<string, string>> wow6432NodeInfos = GetAllInstalledCADs(@"SOFTWARE\Wow6432Node\Autodesk\AutoCAD");
            if (wow6432NodeInfos != null && wow6432NodeInfos.Count > 0)
            {
                cadInfos.AddRange(wow6432NodeInfos);
            }

           // Sorting on Item2 orders entries by release string, so R19.1 comes before R23.0
           // whichever view each came from.
           cadInfos = cadInfos.OrderBy(o => o.Item2).ToList();
           return cadInfos;
         }

        //获得指定产品的版本列表
        private static List<Tuple<string, string>> GetAllInstalledCADs(string strAutoCADProductKey)
        {
            List<Tuple<string, string>> cadInfos = new List<Tuple<string, string>>();

            try
            {
                // A missing product key gives an empty list, not null.
                RegistryKey info = Registry.LocalMachine.OpenSubKey(strAutoCADProductKey);
                if (info == null)
                {
                    return cadInfos;
                }

                //获取当前产品所有装过的CAD版本
                foreach (string strItem in info.GetSubKeyNames())
                {
                    //CAD的版本信息
                    if (strItem.Length > 1)
                    {
                        // Only subkeys whose name starts with 'R' (in either case, as registry names
                        // ignore case) are treated as release keys; all other subkeys are skipped.
                        if (char.ToUpper(strItem[0]).Equals('R'))
                        {
                            // Each level is reopened from LocalMachine by its full path rather
                            // than through the parent key's handle.
                            string strCADInfofullKeyPath = strAutoCADProductKey + "\\" + strItem;
                            RegistryKey cadInfoClsid = Registry.LocalMachine.OpenSubKey(strCADInfofullKeyPath);
                            if (cadInfoClsid != null)
                            {
                                //得到add版本对应的所有语言版本
                                foreach (string strLang in cadInfoClsid.GetSubKeyNames())
                                {
                                    //"804"是中文，查找中文安装
                                    if (strLang.Length >= 4 && strLang.Substring(strLang.Length - 4).Equals(":804"))
                                    {
                                        string fullKeyPath = strCADInfofullKeyPath + "\\" + strLang;
                                        RegistryKey cadInfoClsidLang = Registry.LocalMachine.OpenSubKey(fullKeyPath);
                                        if (cadInfoClsidLang != null)
                                        {
                                            // A language key counts only when its AcadLocation
                                            // value is set and acad.exe exists in that folder.
                                            string strProductPath = (string)cadInfoClsidLang.GetValue("AcadLocation");
                                            if (!String.IsNullOrEmpty(strProductPath))
                                            {
                                                string strCadExeFullPath = Path.Combine(strProductPath, "acad.exe");
                                                if (File.Exists(strCadExeFullPath))
                                                {
                                                    // A missing Release value leaves just R.
                                                    string strCADVersion = "R" + (string)cadInfoClsidLang.GetValue("Release");

                                                    cadInfos.Add(new Tuple<string,string>(strProductPath,strCADVersion));
                                                }
                                            }
                                            // Keys are closed only on the normal path. An
                                            // exception jumps to the handler, which logs the
                                            // message and returns whatever was collected so far.
                                            cadInfoClsidLang.Close();
                                        }
                                    }
                                }
                                cadInfoClsid.Close();
                            }
                        }
                    }
                }

                info.Close();

            }
            catch (Exception ex)
            {
                TorleTor.LogTool.HwLogTool.WriteExceptionLog(ex.Message, 0);
            }

            return cadInfos;
        }

        //获取当前运行所在的cad进程
        public static List<Process> GetAllRunningCAD()
        {
            List<Process> processes = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                // Matches the process name case-insensitively, without checking the version or the
                // owner.
                if (process.ProcessName.ToLower() == "acad")
                {
                    processes.Add(process);
                }
            }
            return processes;
        }

        //R476CAD版本和各大平台匹配
        public static string GetCadVersionByRVersion(string rVersion)
        {
            // Uses Contains, so the argument may carry extra text around the release; for example,
            // R22.0 returns 2018. An unlisted release gives an empty string, and a null argument
            // throws.
            if (rVersion.Contains("R18.0"))
                return "2010";
            if (rVersion.Contains("R18.1"))
                return "2011";
            if (rVersion.Contains("R18.2"))
                return "2012";
            if (rVersion.Contains("R19.0"))
                return "2013";
            if (rVersion.Contains("R19.1"))
                return "2014";
            if (rVersion.Contains("R20.0"))
                return "2015";
            if (rVersion.Contains("R20.1"))
                return "2016";
            if (rVersion.Contains("R21.0"))
                return "2017";
            if (rVersion.Contains("R22.0"))
                return "2018";
            if (rVersion.Contains("R23.0"))
                return "2019";
            if (rVersion.Contains("R23.1"))
                return "2020";
            return "";
        }

    }
}
