/*
 * A confirmation dialog in which OK and Cancel both close it, leaving DialogResult true or false
 * for the code that opened it.
 */
using System.Windows;

namespace HWClientInstall
{
    /// <summary>
    /// DetermineDlg.xaml 的交互逻辑
    /// </summary>
    public partial class DetermineDlg : Window
    {
        public DetermineDlg()
        {
            InitializeComponent();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
