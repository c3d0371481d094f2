/*
 * Locates installed and running Revit releases and opens project files in a suitable one.
 * RevitTool builds a cached list of installed products from RevitProductUtility, filling in gaps
 * from the registry, and finds running Revit processes by their executable's major version.
 * OpenRevitFile uses these to bring a matching running instance to the front, start the installed
 * release, or, when the requested release is missing, let the user pick another one in a dialog
 * and retry with it. Also here are user32 imports for window activation and helpers for time
 * strings and Revit backup files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using TorleTor.Autodesk.RevitAddIns;
using TorleTor.RevitTool;
using TorleTor.RevitTool.UI;
using Microsoft.Win32;
using Process = System.Diagnostics.Process;
using System.Windows.Interop;
using System.Windows.Controls;

namespace TorleTor.RevitTool
{
    /// <summary>
    /// P/Invoke declarations for activating another process's main window. Their return values are
    /// ignored by the callers here.
    /// </summary>
    public class Win32Window
    {
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
    }

    public class OpenRevitFile
    {
        //打开项目文件
        public static bool OpenProjFileDirectly(string filePath)
        {
            // Refuses files that cannot be moved onto themselves, which includes files locked by
            // another process.
            if (RevitTool.IsFileHasBeenOpend(filePath))
            {
                MessageBox.Show("文件被占用，无法打开！");
                return false;
            }
            // The release is read from the file's own structured-storage data; when it cannot be
            // read, 2016 is assumed.
            string strRevitVersion = TorleTor.OpenRevitOleStorage.StructuredStorage.StructuredStorageUtils.GetRevitBuidVersion(filePath);
            if (string.IsNullOrEmpty(strRevitVersion))
            {
                strRevitVersion = "2016";
            }
            return OpenProjFile(filePath, strRevitVersion);
        }

        //参数说明：
        //strProjPath:要打开的Revit文件的路径
        //strProjVersion:要打开的Revit文件的版本
        //revitVersion:本机的Revit的版本,为空则使用同版本Revit打开，为指定版本则使用那个版本打开
        public static bool OpenProjFile(string strProjPath, string strProjVersion, string revitVersion = "")
        {
            // Returns false with a message for a missing or open file. True only means that an
            // activation or a launch was attempted.
            if (!File.Exists(strProjPath))
            {
                MessageBox.Show("文件不存在！", "提示");
                return false;
            }

            if (RevitTool.IsFileHasBeenOpend(strProjPath))
            {
                MessageBox.Show("文件已被打开！", "提示");
                return false;
            }
            string openRevitVersion = "";
            // An explicit revitVersion overrides the file's own version; the retry after the
            // selection dialog uses this to force the chosen release.
            if (string.IsNullOrEmpty(revitVersion))
            {
                openRevitVersion = strProjVersion; 
            }
            else
            {
                openRevitVersion = revitVersion;
            }

            Process proc = RevitTool.GetRunningRevit(openRevitVersion);
            if (proc != null)
            {
                // 3 is SW_SHOWMAXIMIZED in the Win32 ShowWindow commands, so the running instance
                // is maximized and brought to the front.
                Win32Window.ShowWindowAsync(proc.MainWindowHandle, 3);
                Win32Window.SetForegroundWindow(proc.MainWindowHandle);
                // The running process's StartInfo is reused with the quoted project path as its
                // file name, and Start then launches that path.
                proc.StartInfo.FileName = "\"" + strProjPath + "\"";

                var revitProductInfo = RevitTool.GetRevitProductInfo(openRevitVersion);
                // GetRevitProductInfo returns null when the running release is missing from the
                // installed list; the working directory is then left as it is.
                if (revitProductInfo != null)
                {
                    proc.StartInfo.WorkingDirectory = revitProductInfo.InstallLocation;
                }
                proc.Start();
            }
            else
            {
                //得到对应打开版本的安装路径
                RevitProductInfo revitProductInfo = RevitTool.GetRevitProductInfo(openRevitVersion);
                if (revitProductInfo != null)
                {
                    // InstallLocation is joined by plain concatenation, so it has to end with a
                    // path separator.
                    string strRevitExe = revitProductInfo.InstallLocation + "revit.exe";

                    //如果文件路径里面有空格，一定要用括号；
                    string strCmdParam = "\"" + strProjPath + "\"";
                    Process.Start(strRevitExe, strCmdParam);
                }
                else
                {
                    // Only installed releases whose version string sorts after the requested one
                    // are offered. For example, a 2016 file with 2018 and 2020 installed offers
                    // both; with only 2014 installed, the user gets a message and the method
                    // returns false.
                    List<string> availableVersion = new List<string>();
                    foreach (var product in RevitTool.GetAllRevitProducts())
                    {
                        string strItemRevitVersion = product.Version;
                        if (strItemRevitVersion.CompareTo(openRevitVersion) > 0)
                        {
                            availableVersion.Add(strItemRevitVersion);
                        }
                    }

                    if (availableVersion.Count < 1)
                    {
                        MessageBox.Show("本机无合适Revit版本，能打开此" + strProjVersion + "版本文件！", "提示");
                        return false;
                    }

                    // The dialog is owned by this process's main window, and ShowDialog blocks
                    // until it closes.
                    var window = new SelectRevitVersion(availableVersion);
                    var parentHwnd = Process.GetCurrentProcess().MainWindowHandle;
                    new System.Windows.Interop.WindowInteropHelper(window) { Owner = parentHwnd };
                    window.ShowDialog();
                    // Cancelling or choosing nothing gives false. Otherwise the method recurses
                    // with the choice as revitVersion; that release is in the installed list, so
                    // the second pass does not reach this dialog.
                    return window.DialogResult == true && !string.IsNullOrEmpty(window._selectVersion)
                        && OpenProjFile(strProjPath, strProjVersion, window._selectVersion);
                }
            }
            return true;
        }

        //revitVersion传入的版本打开
        public static bool OpenRevit(string revitVersion)
        {
            // Empty input is rejected. Otherwise a running instance of that release is maximized
            // and focused, or the installed one is started without a file; false means neither was
            // found.
            if (string.IsNullOrEmpty(revitVersion))
            {
                return false;
            }
            Process proc = RevitTool.GetRunningRevit(revitVersion);
            if (proc != null)
            {
                Win32Window.ShowWindowAsync(proc.MainWindowHandle, 3);
                Win32Window.SetForegroundWindow(proc.MainWindowHandle);
                return true;
            }

            RevitProductInfo revitProductInfo = RevitTool.GetRevitProductInfo(revitVersion);
            if (revitProductInfo != null)
            {
                Process.Start(revitProductInfo.InstallLocation + "revit.exe");
                return true;
            }
            return false;
        }

        //获取打开Revit文件进程，方便用户通过ExitCode判断，文件是否打开成功
        public static bool OpenProjFileGetProcess(string strProjPath, string openRevitVersion, out Process outProcess)
        {
            // outProcess starts as an unstarted Process so it is assigned on every early return.
            // Unlike OpenProjFile, this method never reuses a running instance, so on success the
            // caller gets the freshly started process to wait on.
            outProcess = new Process();
            if (!File.Exists(strProjPath))
            {
                MessageBox.Show("文件不存在！", "提示");
                return false;
            }

            if (RevitTool.IsFileHasBeenOpend(strProjPath))
            {
                MessageBox.Show("文件已被打开！", "提示");
                return false;
            }

            //得到对应打开版本的安装路径
            RevitProductInfo revitProductInfo = RevitTool.GetRevitProductInfo(openRevitVersion);
            if (revitProductInfo != null)
            {
                string strRevitExe = revitProductInfo.InstallLocation + "revit.exe";

                //如果文件路径里面有空格，一定要用括号；
                string strCmdParam = "\"" + strProjPath + "\"";
                outProcess = Process.Start(strRevitExe, strCmdParam);

            }
            else
            {
                List<string> availableVersion = new List<string>();
                foreach (var product in RevitTool.GetAllRevitProducts())
                {
                    string strRevitVersion = product.Version;
                    if (strRevitVersion.CompareTo(openRevitVersion) > 0)
                    {
                        availableVersion.Add(strRevitVersion);
                    }
                }

                if (availableVersion.Count < 1)
                {
                    MessageBox.Show("本机无合适Revit版本，能打开此" + openRevitVersion + "版本文件！", "提示");
                    return false;
                }

                var window = new SelectRevitVersion(availableVersion);
                var parentHwnd = Process.GetCurrentProcess().MainWindowHandle;
                new System.Windows.Interop.WindowInteropHelper(window) { Owner = parentHwnd };
                window.ShowDialog();
                // The recursive call passes outProcess through, so the caller receives the process
                // started by the second pass.
                return window.DialogResult == true && !string.IsNullOrEmpty(window._selectVersion)
                    && OpenProjFileGetProcess(strProjPath, window._selectVersion, out outProcess);
            }
            return true;
        }
    }

    public class RevitProductInfo
    {
        /// <summary>
        /// The strings start empty here, but AllUsersAddInFolder stays null unless the
        /// four-argument constructor is used.
        /// </summary>
        public RevitProductInfo()
        {
            Name = "";
            Version = "";
            InstallLocation = "";
        }

        public RevitProductInfo(string strName, string strVersion, string strLocation)
        {
            Name = strName;
            Version = strVersion;
            InstallLocation = strLocation;
        }

        public RevitProductInfo(string strName, string strVersion, string strLocation, string allUsersAddInFolder)
            : this(strName, strVersion, strLocation)
        {
            AllUsersAddInFolder = allUsersAddInFolder;
        }

        public string Name { get; set; }
        public string Version { get; set; }
        public string InstallLocation { get; set; }
        public string AllUsersAddInFolder { get; set; }
    }

    public class RevitTool
    {
        /// <summary>
        /// Filled once by GetAllRevitProducts and never refreshed, so releases installed later are
        /// not seen while the process runs.
        /// </summary>
        private static List<RevitProductInfo> _allRevitProducts;

        #region Get
        //获得Revit的安装信息
        public static List<RevitProductInfo> GetAllRevitProducts()
        {
            // The list is assigned before it is filled, so even an empty result is cached and
            // returned on later calls.
            if (_allRevitProducts == null)
            {
                _allRevitProducts = new List<RevitProductInfo>();
            }
            else
            {
                return _allRevitProducts;
            }

            foreach (var product in RevitProductUtility.GetAllInstalledRevitProducts())
            {
                RevitProductInfo revitProductInfo = GetValidRevitProductInfo(product);
                if (revitProductInfo!=null)
                {
                    _allRevitProducts.Add(revitProductInfo);
                }
            }

            return _allRevitProducts;
        }

        private static RevitProductInfo GetValidRevitProductInfo(RevitProduct product)
        {
            // Three sources are tried in order. A product with a non-blank name is decided by its
            // name alone: the first year from 2014 to 2029 found in the name becomes the version,
            // otherwise the product is dropped.
            if (!String.IsNullOrEmpty(product.Name) && !String.IsNullOrWhiteSpace(product.Name))
            {
                for (int i = 2014; i < 2030; i++)
                {
                    string strRevitVersion = i.ToString();
                    if (product.Name.Contains(strRevitVersion))
                    {
                        return new RevitProductInfo(product.Name, strRevitVersion, product.InstallLocation, product.AllUsersAddInFolder);
                    }
                }
                return null;
            }

            // Without a name, a year found in the add-in folder path is used, and the install
            // location must come from the registry. A year whose registry entry is missing is
            // passed over in favour of later years.
            if (!String.IsNullOrEmpty(product.AllUsersAddInFolder) && !product.AllUsersAddInFolder.Contains("Unknown"))
            {
                for (int i = 2014; i < 2030; i++)
                {
                    string strRevitVersion = i.ToString();
                    if (product.AllUsersAddInFolder.Contains(strRevitVersion))
                    {
                        string strName = "Revit " + strRevitVersion;
                        string location = GetRevitInstallLocationByRegisty(strRevitVersion);
                        if (!String.IsNullOrEmpty(location))
                        {
                            return new RevitProductInfo(strName, strRevitVersion, location, product.AllUsersAddInFolder);
                        }
                    }
                }
                return null;
            }

            // Last, the product code is searched for -NN00- with NN from 14 to 29. For example, a
            // code containing -1900- gives version 2019 and the name Revit 2019, again only if the
            // registry has a location.
            string strId = product.ProductCode.ToString();
            if (!String.IsNullOrEmpty(strId))
            {
                for (int i = 14; i < 30; i++)
                {
                    string strRevitItem = "-" + i.ToString() + "00-";
                    if (strId.Contains(strRevitItem))
                    {
                        string strRevitVersion = "20" + i.ToString();
                        string strName = "Revit " + strRevitVersion;
                        string location = GetRevitInstallLocationByRegisty(strRevitVersion);
                        if (!String.IsNullOrEmpty(location))
                        {
                            return new RevitProductInfo(strName, strRevitVersion, location, "");
                        }
                    }
                }
            }
            return null;
        }

        private static string GetRevitInstallLocationByRegisty(string strVersion)
        {
            // Only this fixed subkey under the version's key is read. A missing key gives an empty
            // string and a missing value gives null; callers treat both as not found.
            string strPath = "SOFTWARE\\Autodesk\\Revit\\" + strVersion + "\\REVIT-05:0804";
            RegistryKey product = Registry.LocalMachine.OpenSubKey(strPath);
            if (product != null)
            {
                string strInstallLocation = (string)product.GetValue("InstallationLocation");

                product.Close();

                return strInstallLocation;
            }
            return "";
        }

        #region
        //根据Revit版本号获取Revit产品信息
        public static RevitProductInfo GetRevitProductInfo(string revitVersion)
        {
            // Matches on a substring of Name and returns the first hit in list order, or null. An
            // empty version matches the first product.
            foreach (var item in GetAllRevitProducts())
            {
                if (item.Name.Contains(revitVersion))
                {
                    return item;
                }
            }
            return null;
        }
        #endregion

        #endregion

        //判断文件是否被打开
        public static bool IsFileHasBeenOpend(string strfile)
        {
            try
            {
                // Moving a file onto its own path changes nothing when it succeeds. Any exception,
                // whether from a lock, a missing file or a bad path, is reported as open.
                File.Move(strfile, strfile);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        //获取当前运行所在的Revit进程
        public static List<Process> GetAllRunningRevit()
        {
            List<Process> processes = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName.ToLower() == "revit")
                {
                    processes.Add(process);
                }
            }
            return processes;
        }

        //获取当前进程
        public static Process GetRunningRevit(string revitVersion)
        {
            // Returns the first revit process whose executable's major version matches the
            // requested year, or null if there is none.
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.ProcessName.ToLower() == "revit")
                    {
                        var fileVersionInfo = process.MainModule.FileVersionInfo;
                        string strRevitVersion = fileVersionInfo.ProductMajorPart.ToString();
                        // ProductMajorPart is the release's last two digits, so major 19 is Revit 2019.
                        if (revitVersion == "20" + strRevitVersion)
                        {
                            return process;
                        }
                    }
                }
                catch (Exception)
                {
                    // A process the caller cannot inspect (another user's, a different-bitness one,
                    // or one that has exited meanwhile) throws here and is skipped.
                }
            }
            return null;
        }

        #region 获得时间字符串
        //把int 转成x小时x分钟x秒 这样的字符串
        public static string GetTimeString(int time)
        {
            // Examples: 3725 gives 1小时2分钟5秒, 125 gives 2分钟5秒 and 45 gives 45秒. Once hours are
            // present, minutes and seconds are always shown, so 3600 gives 1小时0分钟0秒.
            int hours = time / 3600;
            string strSeconds = "";
            string strMinutes = "";
            if (hours > 0)
            {
                string strHours = hours.ToString() + "小时";
                int iMinutes = (time % 3600) / 60;
                strMinutes = iMinutes.ToString() + "分钟";
                int iSeconds = (time % 3600) % 60;
                strSeconds = iSeconds.ToString() + "秒";
                return strHours + strMinutes + strSeconds;
            }
            else
            {
                int minutes = time / 60;
                if (minutes > 0)
                {
                    strMinutes = minutes.ToString() + "分钟";
                    strSeconds = (time % 60).ToString() + "秒";
                    return strMinutes + strSeconds;
                }
                else
                {
                    return time.ToString() + "秒";
                }
            }
        }
        #endregion

        #region 搜索新的Revit备份文件，并删除

        //搜索新的Revit备份文件,模型名.0003.rvt 找到0003.rvt这样的文件
        public static string SearchNewestRevitBackFile(string fileFullName)
        {
            // Returns an empty string when the model file is missing or when no backup is found.
            if (!File.Exists(fileFullName))
            {
                return "";
            }
            string strDir = Path.GetDirectoryName(fileFullName);
            string strPureFileName = Path.GetFileNameWithoutExtension(fileFullName);
            string strExt = Path.GetExtension(fileFullName);
            DirectoryInfo rootFolder = new DirectoryInfo(strDir);
            // Only files in the same folder with the model's extension are considered.
            FileInfo[] fileInfos = rootFolder.GetFiles("*" + strExt);

            string strFileNoExtMaxNum = "";
            string strFileFullPath = "";
            foreach (FileInfo fl in fileInfos)
            {
                string strFileName = fl.Name;
                // The model file itself also passes this test, since model.rvt contains model.;
                // after the prefix is removed only rvt is left, which has no dot and is skipped
                // below.
                if (!strFileName.Contains(strPureFileName + "."))
                {
                    continue;
                }
                //去掉文件名剩下 .0003.rvt ； 是文件名称 加一个标识，所以是加1 .0003.rvt
                strFileName = strFileName.Remove(0, strPureFileName.Length + 1);
                //去掉扩展名是0003
                int iend = strFileName.LastIndexOf('.');
                if (iend < 0)
                {
                    continue;
                }
                strFileName = strFileName.Substring(0, iend);
                //如果去掉.rvt后剩下4个字符；那一定是文件备份名称，找到最新备份文件
                if (strFileName.Length == 4 && (strFileNoExtMaxNum.CompareTo(strFileName) < 0))
                {
                    strFileNoExtMaxNum = strFileName;
                    strFileFullPath = fl.FullName;
                }
            }
            return strFileFullPath;
        }

        //删除最新的备份文件
        public static void DeleteLastRevitBackFile(string fileFullName)
        {
            try
            {
                // An empty search result fails File.Exists, so nothing is deleted when no backup
                // exists; delete errors are swallowed.
                string strBak = RevitTool.SearchNewestRevitBackFile(fileFullName);
                if (File.Exists(strBak))
                {
                    File.Delete(strBak);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
