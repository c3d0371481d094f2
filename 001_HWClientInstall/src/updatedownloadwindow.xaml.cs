/*
 * Downloads the packages in InstallProgram._allInstallInfos when the window loads, shows progress,
 * then installs them. DownloadFiles reports back through DownloadProgress, which sizes the bar and
 * status text. Once the downloaded size equals the total, it awaits InstallVersionsAsync and
 * closes with DialogResult true on success. Closing asks for confirmation when DialogResult is
 * false. Once the close goes ahead, it cancels the token that was given to DownloadFiles, and
 * progress callbacks arriving after that return at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace HWClientInstall
{
    /// <summary>
    /// UpdateDownload.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateDownloadWindow : Window
    {
        #region

        /// <summary>
        /// Full bar width; the border is fixed to it and the filled rectangle is scaled against it.
        /// </summary>
        private const int ProgressWidth = 400;

        //窗口关闭时取消下载
        private readonly CancellationTokenSource _downloadCancel = new CancellationTokenSource();

        #endregion

        #region 构造函数

        public UpdateDownloadWindow()
        {
            InitializeComponent();
            this.rectProcessBorder.Width = ProgressWidth;
        }

        #endregion

        #region 字段方法

        #region DownloadProgress下载进度(参数：安装信息集, 已经下载大小, 下载总大小, 下载速度, 预计剩余时间)

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //下载文件
            HWInstallProcess.HWInstallNetService.DownloadFiles(InstallProgram._allInstallInfos,
                this.DownloadProgress, _downloadCancel.Token);
        }

        /// <summary>
        /// Example: 50 of 200 bytes gives a ratio of 0.25, a bar 100 wide and the text 25%.
        /// </summary>
        public async void DownloadProgress(List<HWInstallProcess.InstallVersionInfo> allInstallInfos,
            long downloadSize, long downloadTotalSize, string speed, string remainTime)
        {
            //窗口已关闭（取消下载）后送来的进度不再处理
            if (_downloadCancel.IsCancellationRequested)
            {
                return;
            }
            double downLoadPrecentagePrecise = 0;
            double processWidth = 0;

            //下载进度对比（下载大小/整个文件大小）
            downLoadPrecentagePrecise = (double)downloadSize / downloadTotalSize;
            //进度条长度运算
            processWidth = ProgressWidth * downLoadPrecentagePrecise;

            this.rectProcess.Width = processWidth;
            var downLoadPercent = (int)(downLoadPrecentagePrecise * 100);
            this.downStatus.Text = string.Concat("已下载：", downLoadPercent.ToString(), "% （", speed, "）");

            //下载进度结束
            if (downloadSize == downloadTotalSize)
            {
                this.downStatus.Text = "下载完成，正在安装";
                var isSuccess = await HWInstallProcess.HWInstallTool.InstallVersionsAsync(
                    InstallProgram._destPathDic, allInstallInfos, false, false);
                // The window may be closed while installation is awaited; after that, nothing more
                // is shown or set.
                if (_downloadCancel.IsCancellationRequested)
                {
                    return;
                }
                // Failure closes without setting DialogResult, which stays unset rather than
                // false, so windowClosing shows no confirmation.
                if (!isSuccess)
                {
                    System.Windows.MessageBox.Show("安装失败");
                    this.Close();
                    return;
                }

                this.DialogResult = true;
                this.Close();
            }
        }

        #endregion

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void windowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // False comes from cancelBtn_Click. A successful install sets true, and an unset
            // result closes without asking.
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
        #endregion

    }
}
