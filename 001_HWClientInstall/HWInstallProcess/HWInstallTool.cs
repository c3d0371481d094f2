/*
 * Manages products on this machine through Revit's per-year addin folders. Discovery reads each
 * product's .addin file to find its entry DLL and groups the results by install root. Installation
 * unpacks a downloaded zip, replaces old roots, writes fresh .addin files for the supported Revit
 * years and adds shortcuts. ValidProductInfo maps a product id to its folder name and addin name,
 * and any method that indexes it with an unknown id throws KeyNotFoundException. Install runs on a
 * worker thread and needs _downloadZipLocalPath set first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using TorleTor.RevitTool;

namespace HWInstallProcess
{
    /// <summary>
    /// 本机安装相关：通过Revit的addin文件查找已安装版本，安装、卸载
    /// </summary>
    public static class HWInstallTool
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 产品id → (产品名称, addin名称)。产品名称也是安装目录名，卸载只删除含“建模大师”等名称的目录
        /// </summary>
        public static readonly Dictionary<int, Tuple<string, string>> ValidProductInfo = new Dictionary<int, Tuple<string, string>>
        {
            { 2, Tuple.Create("建模大师(建筑)", "BuildMasterAEC") },
            { 3, Tuple.Create("建模大师(机电)", "BuildMasterMEP") },
            { 5, Tuple.Create("建模大师(施工)", "BuildMasterCST") },
            { 8, Tuple.Create("建模大师(PC)", "BuildMasterPC") },
            { 6, Tuple.Create("建模大师(项目管理)", "BuildMasterBS") },
        };

        //项目管理（id为6）带有的独立进程
        private const string BuildMasterProcessName = "BuildMaster";

        /// <summary>
        /// 从各Revit版本的addin目录中的产品addin文件，找出本机安装的各个版本（每个根目录一个）
        /// </summary>
        public static void CheckLocalOldVersion_ByAddinFile(int iProductId, List<ClientVersionInfo> oldVersions)
        {
            // An unknown id leaves oldVersions unchanged.
            if (!ValidProductInfo.ContainsKey(iProductId))
            {
                return;
            }
            foreach (var addinFile in GetAddinFiles(ValidProductInfo[iProductId].Item2))
            {
                // GetAddinFiles returns a path for every Revit year, whether or not the product
                // was installed for that year.
                if (!File.Exists(addinFile))
                {
                    continue;
                }
                try
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(addinFile);
                    var assemblyNode = xmlDoc.SelectSingleNode("/RevitAddIns/AddIn/Assembly");
                    if (assemblyNode == null || string.IsNullOrEmpty(assemblyNode.InnerText))
                    {
                        continue;
                    }
                    //相对路径相对于addin文件所在目录
                    string entryDllPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(addinFile), assemblyNode.InnerText.Trim()));
                    string rootPath = GetRootPath(entryDllPath);
                    // Several Revit years usually point into one root, so only the first addin
                    // file found for each root is kept, compared case-insensitively.
                    if (oldVersions.Exists(p => string.Equals(p._rootPath, rootPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    oldVersions.Add(new ClientVersionInfo { _version = GetDllVersion(entryDllPath), _rootPath = rootPath, _entryDllPath = entryDllPath });
                }
                catch (Exception ex)
                {
                    // A malformed addin file is logged and skipped so the remaining files are
                    // still scanned.
                    log.Error("读取addin文件出错：" + addinFile, ex);
                }
            }
        }

        //插件的根目录：与HWPathUtility.GetRootPath相同，版本号目录或Bin目录的上一级
        private static string GetRootPath(string entryDllPath)
        {
            string curDir = Path.GetDirectoryName(entryDllPath);
            string dirName = new DirectoryInfo(curDir).Name;
            // For example, C:\P\Prod\2019\A.dll gives curDir C:\P\Prod\2019, whose name falls
            // between 2014 and 2030 by string order, so the root is C:\P\Prod. The "Bin" match is
            // case-sensitive, and a DLL in any other folder makes that folder the root.
            if ((string.Compare(dirName, "2014") >= 0 && string.Compare(dirName, "2030") <= 0) || dirName.Equals("Bin"))
            {
                return Directory.GetParent(curDir).FullName;
            }
            return curDir;
        }

        //程序集版本的前三位，如3.0.1，与服务器的版本名称一致；读不到为空
        private static string GetDllVersion(string dllPath)
        {
            try
            {
                return AssemblyName.GetAssemblyName(dllPath).Version.ToString(3);
            }
            catch (Exception)
            {
                return "";
            }
        }

        //各Revit版本的addin目录中名为addinName的addin文件
        private static List<string> GetAddinFiles(string addinName, int minRevitVersion = 0, int maxRevitVersion = int.MaxValue)
        {
            var addinFiles = new List<string>();
            foreach (var product in RevitTool.GetAllRevitProducts())
            {
                int iVersion;
                // Products without an addin folder or with a non-numeric version are skipped, and
                // the range check includes both ends.
                if (string.IsNullOrEmpty(product.AllUsersAddInFolder) || !int.TryParse(product.Version, out iVersion)
                    || iVersion < minRevitVersion || iVersion > maxRevitVersion)
                {
                    continue;
                }
                // The path is added even when the file does not exist, and callers check for it.
                addinFiles.Add(Path.Combine(product.AllUsersAddInFolder, addinName + ".addin"));
            }
            return addinFiles;
        }

        public static bool IsInstallRevit()
        {
            // This is true when RevitTool reports any product at all, whether or not it has an
            // addin folder.
            return RevitTool.GetAllRevitProducts().Count > 0;
        }

        //是否有Revit的addin目录
        public static bool IsHaveAddinDirectory()
        {
            // Unlike IsInstallRevit, this also requires the folder to exist on disk.
            return RevitTool.GetAllRevitProducts().Exists(p => !string.IsNullOrEmpty(p.AllUsersAddInFolder) && Directory.Exists(p.AllUsersAddInFolder));
        }

        public static bool IsRevitRunning()
        {
            return RevitTool.GetAllRunningRevit().Count > 0;
        }

        //安装前结束旧版本的进程：此时运行的都是旧版本
        public static void TryStopOldBuildMasterProcess()
        {
            TryStopBuildMasterProcess();
        }

        public static void TryStopBuildMasterProcess()
        {
            try
            {
                // Every process with this name is killed, with a wait of up to 5 seconds for each;
                // an exception ends the loop and is only logged.
                foreach (var process in Process.GetProcessesByName(BuildMasterProcessName))
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                log.Error("结束进程出错：", ex);
            }
        }

        //删除各Revit版本中的addin文件
        public static void DeleteOldAddin(string addinName)
        {
            // No exception is caught here, so during install a failure aborts that product and
            // reaches the catch in InstallVersionsAsync.
            foreach (var addinFile in GetAddinFiles(addinName))
            {
                if (File.Exists(addinFile))
                {
                    File.Delete(addinFile);
                }
            }
        }

        //开始菜单中的产品目录（放卸载的快捷方式）
        private static string GetProgramMenuDir(int iProductId)
        {
            string programsDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            // An unavailable special folder yields an empty string, which Directory.Exists and
            // File.Exists treat as absent, so the delete methods then do nothing.
            return string.IsNullOrEmpty(programsDir) ? "" : Path.Combine(programsDir, ValidProductInfo[iProductId].Item1);
        }

        private static string GetDesktopShortCutPath(int iProductId)
        {
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            return string.IsNullOrEmpty(desktopDir) ? "" : Path.Combine(desktopDir, ValidProductInfo[iProductId].Item1 + ".lnk");
        }

        public static void DeleteProgramMenu(int iProductId)
        {
            string menuDir = GetProgramMenuDir(iProductId);
            if (Directory.Exists(menuDir))
            {
                Directory.Delete(menuDir, true);
            }
        }

        public static void DeleteDesktopShortCut(int iProductId)
        {
            string shortCutPath = GetDesktopShortCutPath(iProductId);
            if (File.Exists(shortCutPath))
            {
                File.Delete(shortCutPath);
            }
        }

        /// <summary>
        /// 安装：每个产品的安装包解压到destPath下以产品名称命名的目录，替换本机旧版本，
        /// 为_minRevitVersion~_maxRevitVersion中已安装的Revit写addin文件，创建开始菜单和桌面快捷方式。
        /// bKeepOldVersions：保留其它目录中的旧版本；bKeepZipFile：保留安装包。失败返回false
        /// </summary>
        public static Task<bool> InstallVersionsAsync(string destPath, List<InstallVersionInfo> allInstallInfos, bool bKeepOldVersions, bool bKeepZipFile)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Products are installed one after another; the first exception stops the
                    // rest, while products already done stay installed.
                    foreach (var info in allInstallInfos)
                    {
                        InstallVersion(destPath, info, bKeepOldVersions, bKeepZipFile);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error("安装出错：", ex);
                    return false;
                }
            });
        }

        private static void InstallVersion(string destPath, InstallVersionInfo info, bool bKeepOldVersions, bool bKeepZipFile)
        {
            var newVersion = info._newVersion;
            string productName = ValidProductInfo[info._iProductId].Item1;
            string addinName = ValidProductInfo[info._iProductId].Item2;
            // For example, destPath D:\Apps and folder name X give D:\Apps\X.
            string rootPath = Path.Combine(destPath, productName);

            //先解压到临时目录，成功后再替换旧版本
            string unzipDir = rootPath + "_" + Guid.NewGuid().ToString("N");
            // The sibling folder with a random suffix is on the same volume as rootPath, so the
            // later Directory.Move is a rename, and the old install is still untouched if
            // extraction throws.
            ZipFile.ExtractToDirectory(newVersion._downloadZipLocalPath, unzipDir);
            //只删除本安装程序装的旧版本（目录名为产品名称）
            foreach (var oldVersion in info._localVersions)
            {
                // Old roots under any other folder name are kept even when bKeepOldVersions is
                // false.
                if (!bKeepOldVersions && Directory.Exists(oldVersion._rootPath) && new DirectoryInfo(oldVersion._rootPath).Name == productName)
                {
                    Directory.Delete(oldVersion._rootPath, true);
                }
            }
            // The target folder is cleared even when bKeepOldVersions is true, because
            // Directory.Move fails if the destination exists.
            if (Directory.Exists(rootPath))
            {
                Directory.Delete(rootPath, true);
            }
            Directory.Move(unzipDir, rootPath);
            if (!bKeepZipFile)
            {
                // The package is deleted only after the move succeeds, so a failed install still
                // has it for another try.
                File.Delete(newVersion._downloadZipLocalPath);
            }
            newVersion._installDestPath = rootPath;

            //入口程序集在版本号目录或Bin目录中
            string binDllPath = Path.Combine(rootPath, "Bin", addinName + ".dll");
            string entryDllPath = binDllPath;
            //旧版本的addin文件（含不再支持的Revit版本）随旧版本一起删除
            if (!bKeepOldVersions)
            {
                DeleteOldAddin(addinName);
            }
            // Only Revit years inside the new version's inclusive range get an addin file, and the
            // folder is created because an installed Revit may not have one yet.
            foreach (var addinFile in GetAddinFiles(addinName, newVersion._minRevitVersion, newVersion._maxRevitVersion))
            {
                string addinDir = Path.GetDirectoryName(addinFile);
                string yearDllPath = Path.Combine(rootPath, new DirectoryInfo(addinDir).Name, addinName + ".dll");
                // A year-specific build such as rootPath\2019\<addin>.dll is used in place of the
                // shared Bin copy.
                string dllPath = File.Exists(yearDllPath) ? yearDllPath : binDllPath;
                Directory.CreateDirectory(addinDir);
                WriteAddinFile(addinFile, addinName, dllPath);
                // After the loop this holds the DLL of the last year written, or the Bin path when
                // no Revit year is in range.
                entryDllPath = dllPath;
            }

            // The list is reduced to just the new install, since old roots may have been deleted
            // above.
            info._localVersions.Clear();
            info._localVersions.Add(new ClientVersionInfo { _version = newVersion._versionName, _rootPath = rootPath, _entryDllPath = entryDllPath });

            CreateShortCuts(info._iProductId, rootPath);
        }

        //Revit的addin文件，AddInId由addin名称得出，重装时保持不变
        private static void WriteAddinFile(string addinFile, string addinName, string dllPath)
        {
            // MD5 yields exactly the 16 bytes the Guid constructor needs, so the same addin name
            // gives the same AddInId on every install.
            var addInId = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(addinName)));
            // Files are written as UTF-8 without a byte order mark, and XmlWriter.Create
            // overwrites any existing file.
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(addinFile, settings))
            {
                writer.WriteStartElement("RevitAddIns");
                writer.WriteStartElement("AddIn");
                writer.WriteAttributeString("Type", "Application");
                writer.WriteElementString("Name", addinName);
                writer.WriteElementString("Assembly", dllPath);
                writer.WriteElementString("AddInId", addInId.ToString().ToUpper());
                // This names <addinName>.App as the application class, so the installed DLL is
                // expected to define it.
                writer.WriteElementString("FullClassName", addinName + ".App");
                writer.WriteElementString("VendorId", "GaltaRia");
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// 开始菜单中的卸载快捷方式和桌面上打开安装目录的快捷方式，通过Windows外壳（WScript.Shell）创建；没有外壳时跳过
        /// </summary>
        private static void CreateShortCuts(int iProductId, string rootPath)
        {
            try
            {
                string menuDir = GetProgramMenuDir(iProductId);
                string desktopShortCutPath = GetDesktopShortCutPath(iProductId);
                // The ProgID lookup returns null when the shell object is not registered, and an
                // empty menu or desktop path skips both shortcuts.
                var shellType = menuDir == "" || desktopShortCutPath == "" ? null : Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    return;
                }
                // Using dynamic lets the COM shortcut objects be driven without an interop
                // assembly.
                dynamic shell = Activator.CreateInstance(shellType);
                Directory.CreateDirectory(menuDir);
                dynamic uninstallShortCut = shell.CreateShortcut(Path.Combine(menuDir, "卸载" + ValidProductInfo[iProductId].Item1 + ".lnk"));
                uninstallShortCut.TargetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GaltaRiaProgram", "install", "uninstall.exe");
                // The uninstaller receives the product id, for example "uninstall 3".
                uninstallShortCut.Arguments = "uninstall " + iProductId;
                uninstallShortCut.Save();
                dynamic desktopShortCut = shell.CreateShortcut(desktopShortCutPath);
                // The desktop shortcut opens the install folder itself rather than a program.
                desktopShortCut.TargetPath = rootPath;
                desktopShortCut.Save();
            }
            catch (Exception ex)
            {
                // Shortcut failures are logged but not rethrown, so the install still reports
                // success.
                log.Error("创建快捷方式出错：", ex);
            }
        }
    }
}
