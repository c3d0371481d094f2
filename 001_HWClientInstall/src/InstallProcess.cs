/*
 * Turns command-line arguments into a run mode with its parameters, answers whether the machine is
 * online, and builds the per-product install data used by the first window. PreparAllInfos walks
 * the valid product ids and calls PreparInstallInfo for each. That method collects the locally
 * installed versions and then fills a NewVersionInfo. In offline mode the data comes from a zip
 * embedded in the assembly and extracted to the temp folder; otherwise it comes from the network
 * service. The shared InstallProgram._bOfflineInstall flag decides that branch and also makes
 * IsInternetConnected report true. CopySelfToAppDirectory places a copy of the running executable
 * under the common application data folder as uninstall.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using HWInstallProcess;
using System.IO.Compression;

namespace HWClientInstall
{
    internal class InstallProcess
    {

        /// <summary>
        /// GetExeMode returns eOther for malformed arguments and eInstall for no arguments or an
        /// unknown first option.
        /// </summary>
        public enum ExeType
        {
            eInstall,
            eUpdate,
            eUninstall,
            ePatchUpdate,
            eOther
        };

        /// <summary>
        /// Offline installs skip the check; otherwise only the API's return value counts, and the
        /// state flags written to iConState are not inspected.
        /// </summary>
        public static bool IsInternetConnected()
        {
            if (InstallProgram._bOfflineInstall)
            {
                return true;
            }
            int iConState = 0;
            if (InternetGetConnectedState(out iConState, 0))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Callers in this class pass 0 as the second argument.
        /// </summary>
        [DllImport("wininet.dll")]
        public extern static bool InternetGetConnectedState(out int conState, int reder);

        /// <summary>
        /// Every out value is set to 0 or "" first, so every early return leaves defaults. "update"
        /// takes id, current version, max version, silent flag, server and user id; "patchupdate"
        /// takes id, current version, small version, process id and user id; "uninstall" takes an
        /// id. Example: update 2 1.0 2.0 1 srv u gives eUpdate with updateProductId 2 and bSilent
        /// 1.
        /// </summary>
        public static ExeType GetExeMode(string[] args, out int updateProductId, out string curVersion, out string maxVersionCanUse, out int bSilent, out int uninstallProductId
                                            , out string hwServer, out string userid, out string smallVer, out int processId)
        {
            updateProductId = 0;
            curVersion = "";
            maxVersionCanUse = "";
            uninstallProductId = 0;
            bSilent = 0;
            hwServer = "";
            userid = "";
            smallVer = "";
            processId = 0;
            if (args.Length == 0)
            {
                return ExeType.eInstall;
            }
            string firstOption = args[0];

            if (firstOption == "update")
            {
                // The count includes the "update" keyword itself, so six values must follow it.
                if (args.Length != 7)
                {
                    LogTool.WriteExceptionLog("update error: Length");
                    return ExeType.eOther;
                }

                try
                {
                    updateProductId = int.Parse(args[1]);
                }
                catch (Exception ex)
                {
                    string error = ex.Message;
                    LogTool.WriteExceptionLog("update error: updateProductId" + error);
                    return ExeType.eOther;
                }

                // A parsed id must also be a key of ValidProductInfo, otherwise the mode is
                // eOther.
                if (!HWInstallTool.ValidProductInfo.ContainsKey(updateProductId))
                {
                    LogTool.WriteExceptionLog("update error: updateProductId");
                    return ExeType.eOther;
                }
                curVersion = args[2];
                if (curVersion == "")
                {
                    LogTool.WriteExceptionLog("update error: curVersion");
                    return ExeType.eOther;
                }
                maxVersionCanUse = args[3];
                if (maxVersionCanUse == "")
                {
                    LogTool.WriteExceptionLog("update error: maxVersionCanUse");
                    return ExeType.eOther;
                }
                // Parsed with int.Parse outside a try block, so non-numeric text throws to the
                // caller instead of giving eOther.
                bSilent = int.Parse(args[4]);
                hwServer = args[5];
                // An empty server or user id doesn't reject the mode; it is logged and replaced
                // with a fixed default.
                if (hwServer == "")
                {
                    LogTool.WriteExceptionLog("update error: hwServer");
                    hwServer = "common.vendor.example";
                }
                userid = args[6];
                if (userid == "")
                {
                    LogTool.WriteExceptionLog("update error: userid");
                    userid = "youke";
                }
                return ExeType.eUpdate;
            }
            if (firstOption == "patchupdate")
            {
                // Six arguments: the "patchupdate" keyword plus five values.
                if (args.Length != 6)
                {
                    LogTool.WriteExceptionLog("patchupdate error: Length");
                    return ExeType.eOther;
                }

                try
                {
                    updateProductId = int.Parse(args[1]);
                }
                catch (Exception ex)
                {
                    string error = ex.Message;
                    LogTool.WriteExceptionLog("patchupdate error: updateProductId" + error);
                    return ExeType.eOther;
                }

                if (!HWInstallTool.ValidProductInfo.ContainsKey(updateProductId))
                {
                    LogTool.WriteExceptionLog("patchupdate error: updateProductId");
                    return ExeType.eOther;
                }
                curVersion = args[2];
                if (curVersion == "")
                {
                    LogTool.WriteExceptionLog("patchupdate error: curVersion");
                    return ExeType.eOther;
                }
                smallVer = args[3];
                if (smallVer == "")
                {
                    LogTool.WriteExceptionLog("patchupdate error: smallVer");
                    return ExeType.eOther;
                }
                // A process id of 0 is only logged; the mode is still ePatchUpdate.
                processId = int.Parse(args[4]);
                if (processId == 0)
                {
                    LogTool.WriteExceptionLog("patchupdate error: processId");
                }

                userid = args[5];
                if (userid == "")
                {
                    LogTool.WriteExceptionLog("patchupdate error: userid");
                    userid = "youke";
                }
                return ExeType.ePatchUpdate;
            }
            if (firstOption == "uninstall")
            {
                if (args.Length != 2)
                {
                    LogTool.WriteExceptionLog("uninstall error: Length");
                    return ExeType.eOther;
                }
                string uninstallProductOption = args[1];
                if (string.IsNullOrEmpty(uninstallProductOption))
                {
                    LogTool.WriteExceptionLog("uninstall error");
                    return ExeType.eOther;
                }
                // Unlike the update modes, the uninstall id is not checked against
                // ValidProductInfo.
                try
                {
                    uninstallProductId = int.Parse(uninstallProductOption);
                }
                catch (Exception)
                {
                    LogTool.WriteExceptionLog("uninstall error");
                    return ExeType.eOther;
                }
                return ExeType.eUninstall;
            }
            // Any other first option is treated as a plain install rather than eOther.
            return ExeType.eInstall;
        }

        public static bool PreparAllInfos(int iMainProductId, string requestVersion, bool bContainOtherProduct, List<InstallVersionInfo> allInstallInfos)
        {

            // With bContainOtherProduct false only the main id is prepared. A product whose
            // preparation fails is skipped, and the method still returns true, which is why
            // ApplyNewVersions also inspects the list. Entries are appended to the caller's list
            // without clearing it.
            foreach (int iProductId in HWInstallTool.ValidProductInfo.Keys)
            {
                if (!bContainOtherProduct && iProductId != iMainProductId)
                {
                    continue;
                }

                List<ClientVersionInfo> oldVersions = new List<ClientVersionInfo>();
                NewVersionInfo newVersion = new NewVersionInfo();
                bool bRet = PreparInstallInfo(iProductId, requestVersion, oldVersions, newVersion);
                if (!bRet)
                {
                    continue;
                }
                InstallVersionInfo installInfo = new InstallVersionInfo(iProductId);
                installInfo._newVersion = newVersion;
                installInfo._localVersions = oldVersions;

                allInstallInfos.Add(installInfo);
            }
            return true;
        }
        /// <summary>
        /// 准备安装包和包内容
        /// </summary>
        /// <param name="iProductId">安装产品类型</param>
        /// <param name="bUpdate">是否为更新调用</param>
        /// <returns></returns>
        ///
        public static bool PreparInstallInfo(int iProductId, string requestVersion, List<ClientVersionInfo> oldVersions, NewVersionInfo newVersion, bool bUpdate = false)
        {

            // A null list or an unknown product id returns false before any local scan or version
            // request.
            if (oldVersions == null)
            {
                return false;
            }
            if (!HWInstallTool.ValidProductInfo.ContainsKey(iProductId))
            {
                return false;
            }
            // Local versions are collected into oldVersions before the new version is filled, in
            // both online and offline mode.
            HWInstallTool.CheckLocalOldVersion_ByAddinFile(iProductId, oldVersions);

            bool bRet;
            // The offline branch ignores requestVersion and the logged-in user id.
            if (InstallProgram._bOfflineInstall)
            {
                bRet = ApplyForNewVersionFromLocal(iProductId, newVersion);
                return bRet;
            }
            bRet = HWInstallNetService.ApplyForNewVersionFromServer(iProductId, requestVersion, InstallProgram._loginUserId, newVersion);
            return bRet;

        }
        /// <summary>
        /// Reads the whole stream into a buffer sized by stream.Length, rewinds the stream, and
        /// writes the bytes to the temp folder as fileName_guid.zip so repeated runs never
        /// overwrite each other. A null stream gives "", which makes the caller's File.Exists check
        /// fail.
        /// </summary>
        private static string ExtractZipStreamToTemp(Stream stream, string fileName)
        {
            if (stream == null)
            {
                return "";
            }
            byte[] bfr = new byte[stream.Length];
            stream.Read(bfr, 0, bfr.Length);
            stream.Seek(0, SeekOrigin.Begin);
            string zipName = fileName + "_" + Guid.NewGuid().ToString() + ".zip";
            string destFilePath = Path.Combine(Path.GetTempPath(), zipName);

            FileStream fs = new FileStream(destFilePath, FileMode.Create);
            var bw = new BinaryWriter(fs);
            bw.Write(bfr);
            bw.Close();
            fs.Close();
            return destFilePath;
        }
        /// <summary>
        /// Only ids 2, 3, 5 and 8 have an embedded package, each with a fixed version name; any
        /// other id leaves destZipPath as "" and returns false. On success the product name comes
        /// from ValidProductInfo Item1, the local zip path is set, the download fields are blank
        /// with size 0, and a fixed host version range is set.
        /// </summary>
        public static bool ApplyForNewVersionFromLocal(int iProductId, NewVersionInfo newVersion)
        {
            if (newVersion == null)
            {
                return false;
            }

            string destZipPath = "";
            if (iProductId == 2)
            {
                // The manifest name must match the embedded resource exactly; otherwise the stream
                // is null, the path stays empty and the method returns false.
                var aecBuildZip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("HWClientInstall.resource.BuildMaster(AEC).zip");
                newVersion._versionName = "3.0.0";
                destZipPath = ExtractZipStreamToTemp(aecBuildZip, "BuildMaster(AEC)");
            }
            else if (iProductId == 3)
            {
                var mepBuildZip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("HWClientInstall.resource.BuildMaster(MEP).zip");
                newVersion._versionName = "2.0.0";
                destZipPath = ExtractZipStreamToTemp(mepBuildZip, "BuildMaster(MEP)");
            }
            else if (iProductId == 5)
            {
                var cstBuildZip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("HWClientInstall.resource.BuildMaster(CST).zip");
                newVersion._versionName = "1.0.0";
                destZipPath = ExtractZipStreamToTemp(cstBuildZip, "BuildMaster(CST)");
            }
            else if (iProductId == 8)
            {
                var pcBuildZip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("HWClientInstall.resource.BuildMaster(PC).zip");
                newVersion._versionName = "3.1.0";
                destZipPath = ExtractZipStreamToTemp(pcBuildZip, "BuildMaster(PC)");
            }
            if (!File.Exists(destZipPath))
            {
                return false;
            }
            newVersion._productName = HWInstallTool.ValidProductInfo[iProductId].Item1;

            newVersion._applyTitle = "";
            newVersion._applyContent = "";
            newVersion._applyFileKey = "";
            newVersion._applyFileHash = "";
            newVersion._applyVersionUrl = "";
            newVersion._fileSize = 0;
            newVersion._downloadZipLocalPath = destZipPath;
            newVersion._installDestPath = "";
            newVersion._minRevitVersion = 2015;
            newVersion._maxRevitVersion = 2020;
            return true;
        }
        /// <summary>
        /// Creates the target folder with CreateDirectoryWithFullControl when it is missing and
        /// overwrites any existing uninstall.exe. Any exception is only logged, so a failed copy
        /// never stops the caller.
        /// </summary>
        public static void CopySelfToAppDirectory()
        {
            try
            {

                string appDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\GaltaRiaProgram\install";
                if (!Directory.Exists(appDirectory))
                {
                    TorleTor.PathTool.HWPathUtility.CreateDirectoryWithFullControl(appDirectory);
                }
                string destFilePath = Path.Combine(appDirectory, "uninstall.exe");
                // MainModule gives the path of the running installer itself, so that executable is
                // what gets copied.
                string currentExePath = Process.GetCurrentProcess().MainModule.FileName;
                File.Copy(currentExePath, destFilePath, true);
            }
            catch (Exception ex)
            {
                LogTool.WriteExceptionLog(ex.Message);
            }
        }
    }
}
