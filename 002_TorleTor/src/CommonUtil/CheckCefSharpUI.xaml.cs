/*
 * Notice window that shows the product name it is given, closes on its button and opens a fixed
 * web page when its label is clicked.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace TorleTor.CommonUtil
{
	public partial class CheckCefSharpUI : Window
	{
		public CheckCefSharpUI(string product)
		{
			InitializeComponent();
			this.product.Content =product;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Label3_MouseUp(object sender, MouseButtonEventArgs e)
		{
			Process.Start("http://bbs.lanvimex.com/forum.php?mod=viewthread&tid=2413&page=1&extra=#pid7790");
		}
	}
}
