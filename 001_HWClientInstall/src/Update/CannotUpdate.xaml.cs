/*
 * A window telling the user an update cannot proceed, whose only button closes it.
 */
using System.Windows;

namespace HWClientInstall.Update
{
    /// <summary>
    /// CannotUpdate.xaml 的交互逻辑
    /// </summary>
    public partial class CannotUpdate : Window
    {
        public CannotUpdate()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
