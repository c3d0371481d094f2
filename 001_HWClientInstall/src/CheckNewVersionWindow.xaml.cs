using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using HWInstallProcess;

namespace HWClientInstall
{
    /// <summary>
    /// CheckNewVersionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CheckNewVersionWindow : Window
    {
        //是否有新版本
        public bool _bHasNewVersion = false;
        //本地已安装的版本
        public List<ClientVersionInfo> _allOldVersions = new List<ClientVersionInfo>();
        //服务器上的新版本
        public NewVersionInfo _newVersion = new NewVersionInfo();

        private int _productId;
        private string _curVersion;

        public CheckNewVersionWindow(int productId, string curVersion)
        {
            InitializeComponent();
            _productId = productId;
            _curVersion = curVersion;
        }

        /// <summary>
        /// Asks for the product's newest version and its local installs without showing the window.
        /// A version name other than curVersion counts as new. False when the request fails.
        /// </summary>
        public bool CheckNewVersion_Silent()
        {
            if (!InstallProcess.PreparInstallInfo(_productId, "", _allOldVersions, _newVersion, true))
            {
                return false;
            }
            _bHasNewVersion = !string.IsNullOrEmpty(_newVersion._versionName) && _newVersion._versionName != _curVersion;
            return true;
        }

        /// <summary>
        /// The request runs off the UI thread. A new version closes the window at once; otherwise
        /// the result stays shown until the user closes it.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            bool bRet = await Task.Run(() => CheckNewVersion_Silent());
            // Closed by the user while asking: nothing more to show.
            if (!this.IsVisible)
            {
                _bHasNewVersion = false;
                return;
            }
            if (!bRet)
            {
                this.TipBox.Text = "检查新版本出错！";
                return;
            }
            if (_bHasNewVersion)
            {
                this.DialogResult = true;
                this.Close();
                return;
            }
            this.TipBox.Text = "当前已是最新版本！";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
