/*
 * An informational window shown after a successful uninstall, whose only button closes it.
 */
using System.Windows;

namespace HWClientInstall
{
    /// <summary>
    /// UninstallSuccessWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UninstallSuccessWindow : Window
    {
        public UninstallSuccessWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
