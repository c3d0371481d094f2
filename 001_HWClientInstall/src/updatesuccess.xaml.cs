/*
 * Shows a fixed upgrade-success message telling the user to restart Revit; the button closes the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using TorleTor;

namespace HWClientInstall
{
    /// <summary>
    /// UpdateSuccess.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateSuccess : Window
    {
        #region 构造函数
        public UpdateSuccess(int updateProductId)
        {
            InitializeComponent();
            this.TipBox.Text = $"恭喜，升级成功，重启Revit生效！";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

    }
}
