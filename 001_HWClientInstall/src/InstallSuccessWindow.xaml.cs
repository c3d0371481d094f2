/*
 * An informational window shown after a successful install, whose only button closes it.
 */
using System.Windows;

namespace HWClientInstall
{
    /// <summary>
    /// InstallSuccessWindow.xaml 的交互逻辑
    /// </summary>
    public partial class InstallSuccessWindow : Window
    {
        public InstallSuccessWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
