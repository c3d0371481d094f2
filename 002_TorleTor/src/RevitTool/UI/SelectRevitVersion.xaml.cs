using System.Collections.Generic;
using System.Windows;

namespace TorleTor.RevitTool.UI
{
	/// <summary>
	/// 选择用来打开文件的Revit版本
	/// </summary>
	public partial class SelectRevitVersion : Window
	{
		/// <summary>
		/// The chosen version; set only when the user confirms with OK.
		/// </summary>
		public string _selectVersion;

		public SelectRevitVersion(List<string> availableVersion)
		{
			InitializeComponent();
			listVersion.ItemsSource = availableVersion;
			if (availableVersion.Count > 0)
			{
				listVersion.SelectedIndex = 0;
			}
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			_selectVersion = listVersion.SelectedItem as string;
			DialogResult = true;
		}
	}
}
