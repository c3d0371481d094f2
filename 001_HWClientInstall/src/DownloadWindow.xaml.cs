using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace HWClientInstall
{
    /// <summary>
    /// DownloadWindow.xaml 的交互逻辑：安装时的下载和安装
    /// </summary>
    public partial class DownloadWindow : Window
    {
        /// <summary>
        /// Full bar width in pixels, as in UpdateDownloadWindow.
        /// </summary>
        private const int ProgressWidth = 400;

        //窗口关闭时取消下载
        private readonly CancellationTokenSource _downloadCancel = new CancellationTokenSource();

        public DownloadWindow()
        {
            InitializeComponent();
            this.rectProcessBorder.Width = ProgressWidth;
        }

        /// <summary>
        /// The download addresses are asked for first; without them the window closes and the
        /// install stops.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //请求下载地址
            if (!HWInstallProcess.HWInstallNetService.ApplyDownloadUrl(InstallProgram._allInstallInfos))
            {
                MessageBox.Show("向服务器请求下载地址出错");
                this.Close();
                return;
            }
            //下载文件
            HWInstallProcess.HWInstallNetService.DownloadFiles(InstallProgram._allInstallInfos,
                this.DownloadProgress, _downloadCancel.Token);
        }

        /// <summary>
        /// Shows each progress report; when everything is downloaded, installs into the chosen
        /// folder, and DialogResult becomes true only if that succeeds.
        /// </summary>
        public async void DownloadProgress(List<HWInstallProcess.InstallVersionInfo> allInstallInfos,
            long downloadSize, long downloadTotalSize, string speed, string remainTime)
        {
            //窗口已关闭（取消下载）后送来的进度不再处理
            if (_downloadCancel.IsCancellationRequested)
            {
                return;
            }
            double downLoadPrecentagePrecise = (double)downloadSize / downloadTotalSize;
            this.rectProcess.Width = ProgressWidth * downLoadPrecentagePrecise;
            var downLoadPercent = (int)(downLoadPrecentagePrecise * 100);
            this.downStatus.Text = string.Concat("已下载：", downLoadPercent.ToString(), "% （", speed, "）");

            //下载进度结束，安装到所选目录
            if (downloadSize != downloadTotalSize)
            {
                return;
            }
            this.downStatus.Text = "下载完成，正在安装";
            var isSuccess = await HWInstallProcess.HWInstallTool.InstallVersionsAsync(InstallProgram._destPathDic, allInstallInfos, false, false);
            if (_downloadCancel.IsCancellationRequested)
            {
                return;
            }
            if (isSuccess)
            {
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show("安装失败");
            }
            this.Close();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Cancelling asks for confirmation, as in UpdateDownloadWindow.
        /// </summary>
        private void windowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.DialogResult == false)
            {
                var result = MessageBox.Show("确定要取消下载？", "提示", MessageBoxButton.OKCancel);
                if (result != MessageBoxResult.OK)
                {
                    e.Cancel = true;
                }
            }
            if (!e.Cancel)
            {
                _downloadCancel.Cancel();
            }
        }
    }
}
