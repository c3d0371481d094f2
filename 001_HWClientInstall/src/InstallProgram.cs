/*
 * Drives the installer's flows for fresh install, online update and uninstall as chains of modal
 * windows, where a cancelled dialog ends the flow early. It also runs a separate patch step that
 * waits for a given host process to exit. It then unpacks numbered zip packages from a folder
 * beside the executable over the install folder, retrying on failure. _allInstallInfos and
 * _destPathDic are shared static state: the flows here fill or adjust them, the download-URL
 * request receives the list, and the last loop of install and update reports each entry still in
 * it to the server. Nothing in this class clears the list. Exceptions in the public flows are
 * caught and logged by message only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using HWInstallProcess;
using TorleTor.PathTool;
using System.Diagnostics;
using System.Windows;
using TorleTor.IniTool;
using System.IO.Compression;
using System.Text.RegularExpressions;
using TorleTor.CommonUtil;
using System.Runtime.InteropServices;
using System.Threading;
using HWInstallProcess.api.rest;

namespace HWClientInstall
{
    public class InstallProgram
    {
        //此产品为主安装产品
        public static int _mainInstallProductId = 2;
        //安装用户的id
        public static string _loginUserId = "";
        //标识当前是安装还是更新
        public static string _requestVersion = "";
        //是否安装其它产品，如：增值产品
        public static bool _bContainOtherProduct = true;
        //是否离线安装
        public static bool _bOfflineInstall = false;
        //所有的需要安装的产品信息
        public static List<InstallVersionInfo> _allInstallInfos = new List<InstallVersionInfo>();
        //是否用户安装指定版本
        public static bool _bUserDefineInstall = true;
        //安装地址
        public static string _destPathDic = @"C:\示例公司";

        /// <summary>
        /// Reads a saved install folder, lets the user pick products, downloads and installs, then
        /// saves the folder and reports each product. Returning from a cancelled dialog skips both
        /// the save and the reports, so the saved path changes only after a finished install.
        /// </summary>
        public static void RunInstall()
        {
            try
            {
                string commonConfigDir = HWPathUtility.GetCommonConfigDir();
                string strIniFile = Path.Combine(commonConfigDir, "InstallDir.ini");
                // A missing ini file or an empty Path value keeps the default folder.
                if (File.Exists(strIniFile))
                {
                    string value = IniTool.GetPrivateProfileString("InstallDir", "Path", strIniFile);
                    if (!string.IsNullOrEmpty(value))
                    {
                        _destPathDic = value;
                    }
                }

                //显示首页，选择安装产品
                FirstWindow firstW = new FirstWindow();
                if (!(bool)firstW.ShowDialog())
                {
                    return;
                }
                // Drops each product the user unchecked. The predicate also requires the id to
                // differ from _mainInstallProductId, so product 2 stays in the list even when
                // unchecked.
                foreach (var iCheckFalseId in firstW._checkFalseProductIds)
                {
                    _allInstallInfos.RemoveAll(p=>p._iProductId == iCheckFalseId && !p._iProductId.Equals(_mainInstallProductId));
                }
                //显示下载路径
                DownloadWindow downW = new DownloadWindow();
                if (!(bool)downW.ShowDialog())
                {
                    return;
                }

                //显示安装成功页面
                InstallSuccessWindow instSucW = new InstallSuccessWindow();
                instSucW.ShowDialog();

                // The config folder may not exist yet on a first install, so it is created before
                // the ini is written into it.
                if (!Directory.Exists(commonConfigDir))
                {
                    HWPathUtility.CreateDirectoryWithFullControl(commonConfigDir);
                }
                IniTool.WritePrivateProfileString("InstallDir", "Path", _destPathDic, strIniFile);

                //向服务器请求安装成功。
                HWHardwareCodeUtil.DisableFips();
                SoftPublishVersionRestProxy proxy = new SoftPublishVersionRestProxy();
                string hardwareCode = HWHardwareCodeUtil.getHardwareCode();
                // One report goes out per entry left after the unchecked removal, each with the
                // same hardware code.
                foreach (InstallVersionInfo info in _allInstallInfos)
                {
                    proxy.reportInstallClient(info._iProductId, info._newVersion._versionName,hardwareCode);
                }

            }
            catch(Exception e1)
            {
                LogTool.WriteExceptionLog(e1.Message);
            }
        }

        /// <summary>
        /// Updates one product from curVersion to the newest server version, and may also queue
        /// product 6 when it is out of date. It then asks for confirmation, downloads, shows the
        /// result and reports each queued product with userid. When bSilent is 1 the check runs
        /// without showing its window; any other value shows it.
        /// </summary>
        public static void RunUpdate(string hwServer, int updateProductId, string curVersion, string maxVersionCanUse, int bSilent, string userid)
        {
            try
            {
                _loginUserId = userid;
                // An empty or null hwServer keeps the proxy's current server domain.
                if (!string.IsNullOrEmpty(hwServer))
                {
                    SoftPublishVersionRestProxy._serverDomainName = hwServer;
                }

                CheckNewVersionWindow checkNewVersionWindow = new CheckNewVersionWindow(updateProductId, curVersion);
                if (bSilent == 1)
                    checkNewVersionWindow.CheckNewVersion_Silent();
                else
                    checkNewVersionWindow.ShowDialog();
                if (!checkNewVersionWindow._bHasNewVersion)
                {
                    return;
                }

                List<ClientVersionInfo> allOldVersions = new List<ClientVersionInfo>();                
                // Only the first local copy whose version equals curVersion and whose folder still
                // exists is kept. If there is none, the update is treated as already done.
                foreach(var v in checkNewVersionWindow._allOldVersions)
                {
                    if (v._version == curVersion && Directory.Exists(v._rootPath))
                    {
                        allOldVersions.Add(v);
                        break;
                    }
                }
                checkNewVersionWindow._allOldVersions.Clear();
                if (allOldVersions.Count < 1)
                {
                    MessageBox.Show("升级已经完成，请重启Revit！");
                    return;
                }

                // New files go into the parent of the old version's folder: a root of X\Prod\1.0
                // gives X\Prod.
                DirectoryInfo dirInfo = Directory.GetParent(allOldVersions[0]._rootPath);
                _destPathDic = dirInfo.FullName;
                if (!Directory.Exists(_destPathDic))
                {
                    MessageBox.Show("在线升级出错！安装地址异常！");
                    return;
                }
                InstallVersionInfo installInfo = new InstallVersionInfo(updateProductId);
                installInfo._newVersion = checkNewVersionWindow._newVersion;
                installInfo._localVersions = allOldVersions;

                _allInstallInfos.Add(installInfo);

                //如果升级的是项目管理，则看看需不需要 升级bs
                int bs_id = 6;
                List<ClientVersionInfo> allBsOldVersions = new List<ClientVersionInfo>();
                NewVersionInfo bsNewVersion = new NewVersionInfo();
                
                // Skipped when product 6 is itself the one being updated. PreparInstallInfo fills
                // the list and object passed in, and a false return leaves product 6 out.
                if (updateProductId != bs_id && InstallProcess.PreparInstallInfo(bs_id, "", allBsOldVersions, bsNewVersion,false))
                {
                    bool bRet = false;
                    // Product 6 counts as current only when exactly one local copy exists, its
                    // version equals the new version name and its entry DLL file is present. Zero
                    // or several copies, a version mismatch or a missing DLL all queue it.
                    if(allBsOldVersions.Count == 1)
                    {
                        if(allBsOldVersions[0]._version.Equals(bsNewVersion._versionName) 
                            && File.Exists(allBsOldVersions[0]._entryDllPath))
                        {
                            bRet = true;
                        }
                    }
                    //如果项目管理不是最新 就在这里添加需要自动升级的项目管理的信息
                    if (!bRet)
                    {
                        InstallVersionInfo bsInstallInfo = new InstallVersionInfo(bs_id);

                        bsInstallInfo._newVersion = bsNewVersion;
                        bsInstallInfo._localVersions = allBsOldVersions;

                        _allInstallInfos.Add(bsInstallInfo);
                    }
                }

                //显示确认框
                UpdateWindow updateW = new UpdateWindow();
                updateW._maxVersionCanUse = maxVersionCanUse;
                updateW.ShowDialog();
                // Only an explicit false ends the flow; a null DialogResult carries on, and the
                // same holds for the download window below.
                if (updateW.DialogResult == false)
                {
                    return;
                }

                //请求下载
                if (!HWInstallNetService.ApplyDownloadUrl(_allInstallInfos))
                {
                    MessageBox.Show("向服务器请求下载地址出错");
                    return;
                }
                //显示下载界面
                UpdateDownloadWindow downW = new UpdateDownloadWindow();
                downW.ShowDialog();
                if (downW.DialogResult == false)
                {
                    return;
                }
                //显示升级完成界面
                UpdateSuccess usW = new UpdateSuccess(updateProductId);
                usW.ShowDialog();
                //向服务器请求升级成功。
                HWHardwareCodeUtil.DisableFips();
                SoftPublishVersionRestProxy proxy = new SoftPublishVersionRestProxy();
                string hardwareCode = HWHardwareCodeUtil.getHardwareCode();
                foreach (InstallVersionInfo info in _allInstallInfos)
                {
                    proxy.reportUpdateClient(info._iProductId, userid,info._newVersion._versionName, hardwareCode);
                }
            }
            catch (Exception e1)
            {
                LogTool.WriteExceptionLog(e1.Message);
            }
        }

        /// <summary>
        /// Patches around a host process identified by processId. If that process is already gone,
        /// it patches at once. It then waits and patches again with retries, so a package that
        /// could not be applied on the first pass gets more tries.
        /// </summary>
        public static void RunPatchUpdate(string hwServer, int updateProductId, string curVersion, string smallVersion, int processId,string userid)
        {
            // True only while a process with that name and exactly that id exists, so an unrelated
            // process reusing the id under another name does not count.
            Func<bool> isRevitRun = () =>
                {
                    var proList = Process.GetProcessesByName("Revit").ToList().FindAll(x => x.Id.Equals(processId));
                    if (proList.Count > 0)
                    {
                        return true;
                    }
                    return false;
                };

            if (!isRevitRun())
            {
                try
                {
                    ApplyPatch(smallVersion);
                }
                catch (Exception)
                {
                    // Already logged; the retries below apply the patches again.
                }
            }

            // Sleeps in 5-second steps while the process runs, at most four sleeps or 20 seconds.
            // The first sleep always happens, even when the process has already exited.
            int iTryTime = 0;
            do
            {
                Thread.Sleep(5000);
                if (iTryTime == 3)
                {
                    break;
                }
                iTryTime++;
            }
            while (isRevitRun());


            // Allows up to four attempts with 5 seconds after each failure, then gives up without
            // further notice. After an earlier success the patch folder is gone, or holds nothing
            // newer, so this repeat does no work.
            iTryTime = 0;
            while (true)
            {
                try
                {
                    ApplyPatch(smallVersion);
                }
                catch(Exception)
                {
                    Thread.Sleep(5000);
                    if (iTryTime == 3)
                    {
                        break;
                    }
                    iTryTime++;
                    continue;
                }
                break;
            }

        }
        /// <summary>
        /// Installs, in ascending order, each zip in the patchUpdate folder beside the executable
        /// whose last number is above smallVersion. It copies each package's contents over the
        /// install folder and records the applied number in version.ini.
        /// </summary>
        private static void ApplyPatch(string smallVersion)
        {
            try
            {
                DirectoryInfo dirInfo = Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName);
                var installRoot = dirInfo.FullName;
                var uPath = Path.Combine(installRoot, "patchUpdate");
                if (Directory.Exists(uPath))
                {
                    var zips = Directory.GetFiles(uPath, "*.zip");
                    string reg = @"^\d+\.\d+\.\d+\.\d+$";
                    // smallVersion must parse as an int, or the filter throws FormatException and
                    // the whole call fails.
                    var zipDic = zips.Where(o =>
                        {
                            string zipName = Path.GetFileNameWithoutExtension(o);
                            bool bRet = Regex.IsMatch(zipName, reg);
                            if (!bRet)
                            {
                                LogTool.WriteExceptionLog(string.Format("zip包名称\"{0}\"不符合规范, 被忽略!!!", zipName));
                            }
                            return bRet;
                        }).Select(o =>
                        {
                            var vSplit = Path.GetFileNameWithoutExtension(o).Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            var iv = int.Parse(vSplit.Last());
                            return new
                            {
                                SmallVersion = iv,
                                ZipPath = o
                            };
                        }).Where(o => o.SmallVersion > int.Parse(smallVersion)).OrderBy(o => o.SmallVersion).ToList();

                    foreach (var zip in zipDic)
                    {
                        // Each package is unpacked into its own new temp folder, so packages never
                        // mix, and that folder is deleted once copied.
                        string zipDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                        ZipFile.ExtractToDirectory(zip.ZipPath, zipDir);                        
                        CopyDirectory(zipDir, installRoot);
                        Directory.Delete(zipDir, true);

                        var verFile = Path.Combine(installRoot, "version.ini");
                        // Rewritten after each package, so the ini holds the number of the latest
                        // package copied so far even if a later one fails.
                        IniTool.WritePrivateProfileString("VersionInfo", "SmallVersion", zip.SmallVersion.ToString(), verFile);
                    } 
                    // The folder, including any skipped files, is removed only after at least one
                    // package was applied; with none applied it stays for a later run.
                    if (zipDic.Count > 0)
                    {
                        Directory.Delete(uPath, true);
                    }
                }

            }
            catch (Exception e)
            {
                // Logged, then passed on, so that the caller retries.
                LogTool.WriteExceptionLog(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Recursively copies files and subfolders into the destination, overwriting same-named
        /// files. Files that exist only in the destination are left in place.
        /// </summary>
        private static void CopyDirectory(string sourceDirName, string destDirName)
        {
            DirectoryInfo source = new DirectoryInfo(sourceDirName);
            DirectoryInfo target = new DirectoryInfo(destDirName);

            if (!target.Exists)
            {
                target.Create();
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                string tmpPath = Path.Combine(destDirName, fi.Name);
                fi.CopyTo(tmpPath, true);
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                string nextTargetSubDir = Path.Combine(destDirName, diSourceSubDir.Name);
                if (!Directory.Exists(nextTargetSubDir))
                {
                    Directory.CreateDirectory(nextTargetSubDir);
                }

                CopyDirectory(diSourceSubDir.FullName, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Asks for confirmation, then runs the uninstall window. Product 6 uses the parameterless
        /// constructor, and any other id is passed in. Declining either dialog returns without
        /// showing the success window.
        /// </summary>
        public static void RunUnInstall(int uninstallProductId)
        {
            try
            {
                DetermineDlg delDlg = new DetermineDlg();
                if (!(bool)delDlg.ShowDialog())
                {
                    return;
                }
                if (uninstallProductId == 6)
                {
                    UninstallWindow unW = new UninstallWindow();
                    if (!(bool)unW.ShowDialog())
                    {
                        return;
                    }
                }
                else
                {
                    UninstallWindow unW = new UninstallWindow(uninstallProductId);
                    if (!(bool)unW.ShowDialog())
                    {
                        return;
                    }
                }
                UninstallSuccessWindow unSW = new UninstallSuccessWindow();
                unSW.ShowDialog();
            }

            catch (Exception e1)
            {
                LogTool.WriteExceptionLog(e1.Message);
            }
        }

    }
}
