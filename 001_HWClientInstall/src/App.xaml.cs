using System.Windows;

namespace HWClientInstall
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The command line picks the job: no arguments installs, "update", "patchupdate" and
        /// "uninstall" run the others, and anything refused (eOther) only ends the program. The
        /// dialogs are shown one after another, so the program is shut down here, not by closing
        /// a window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            int updateProductId, bSilent, uninstallProductId, processId;
            string curVersion, maxVersionCanUse, hwServer, userid, smallVer;
            var exeType = InstallProcess.GetExeMode(e.Args, out updateProductId, out curVersion, out maxVersionCanUse, out bSilent, out uninstallProductId
                                            , out hwServer, out userid, out smallVer, out processId);
            switch (exeType)
            {
                case InstallProcess.ExeType.eInstall:
                    //安装时把自己拷贝为卸载程序
                    InstallProcess.CopySelfToAppDirectory();
                    InstallProgram.RunInstall();
                    break;
                case InstallProcess.ExeType.eUpdate:
                    InstallProgram.RunUpdate(hwServer, updateProductId, curVersion, maxVersionCanUse, bSilent, userid);
                    break;
                case InstallProcess.ExeType.ePatchUpdate:
                    InstallProgram.RunPatchUpdate(hwServer, updateProductId, curVersion, smallVer, processId, userid);
                    break;
                case InstallProcess.ExeType.eUninstall:
                    InstallProgram.RunUnInstall(uninstallProductId);
                    break;
            }
            this.Shutdown();
        }
    }
}
