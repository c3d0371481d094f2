using System;
using System.Windows;
using TorleTor;
using System.Windows.Controls;
using HWInstallProcess;
using System.Windows.Interop;
using System.Linq;

namespace HWClientInstall
{
    /// <summary>
    /// UpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateWindow : Window
    {
        #region 构造函数
        public UpdateWindow()
        {
            InitializeComponent();
            // The charset header comes before the notes so the browser control reads them as
            // UTF-8; only the first install info's notes are shown.
            var head = "<head><meta http-equiv=\"Content-Type\" content=\"text/html;charset=utf-8\"></head>";
            head+= InstallProgram._allInstallInfos.ElementAt(0)._newVersion._applyContent;
            byte[] bytes = System.Text.Encoding.Default.GetBytes(head);
            string charMessage = System.Text.Encoding.Default.GetString(bytes);
            this.updateContent.NavigateToString(charMessage);
        }
        #endregion

        /// <summary>
        /// Empty means no limit; an update whose version is higher than this is refused.
        /// </summary>
        public string _maxVersionCanUse = "";

        private void updateBtn_Click(object sender, RoutedEventArgs e)
        {
            var newVersionName= InstallProgram._allInstallInfos.ElementAt(0)._newVersion._versionName;
            if (_maxVersionCanUse != "" && newVersionName != "")
            {
                var maxVersion = GetVersionNum(_maxVersionCanUse);
                var newVersion = GetVersionNum(newVersionName);
                // An equal version is allowed to update.
                if (maxVersion < newVersion)
                {
                    HWClientInstall.Update.CannotUpdate winC = new Update.CannotUpdate();
                    winC.ShowDialog();
                    return;
                }
            }
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Versions with fewer than three parts give 0.0.0, parts that fail to parse count as 0, and
        /// parts after the third are ignored; the parts compare in order, so "2.3.10" is above "2.3.9".
        /// </summary>
        private Version GetVersionNum(string strVersion)
        {
            var versinItems = strVersion.Split(new char[] { '.' });
            if (versinItems.Count() < 3)
            {
                return new Version(0, 0, 0);
            }
            var iNum1 = 0; int iNum2 = 0; int iNum3 = 0;
            int.TryParse(versinItems[0], out iNum1);
            int.TryParse(versinItems[1], out iNum2);
            int.TryParse(versinItems[2], out iNum3);

            return new Version(iNum1, iNum2, iNum3);
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
