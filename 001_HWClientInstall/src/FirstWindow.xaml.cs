/*
 * Runs the first installer screen: on load it shows the title and background images and the stored
 * destination path, then fetches product version data on a background task and, if that succeeds,
 * shows the main product's version and enables the install button. Each checkbox in StackPanelList
 * carries a product id in its Tag. The main product's box is hidden. Both install handlers check
 * the network and the addin directory, set the shared InstallProgram._bUserDefineInstall flag and
 * close with DialogResult true. The fast path also records the deselected product ids in
 * _checkFalseProductIds. State is shared with the rest of the installer through static
 * InstallProgram fields, which this window both reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorleTor;
using HWInstallProcess;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Timer = System.Threading.Timer;

namespace HWClientInstall
{
    /// <summary>
    /// FirstWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FirstWindow : Window
    {
        /// <summary>
        /// Filled only by FastBtn_OnClick, with the ids of boxes that are collapsed or left
        /// unchecked; it is appended to and never cleared in this class.
        /// </summary>
        public List<int> _checkFalseProductIds;
        public FirstWindow()
        {

            InitializeComponent();
            _checkFalseProductIds = new List<int>();
            // GetWindowFont returns null when the name doesn't match, so the ?? chain tries each
            // family in turn and keeps the current font if none match.
            this.FontFamily = this.GetWindowFont("苹方") ?? this.GetWindowFont("微软雅黑") ?? this.GetWindowFont("黑体") ?? this.GetWindowFont("宋体") ?? this.FontFamily;
            fastBtn.Style = FindResource("ButtonInstallStyle") as Style;
            Proto.Style = FindResource("CheckBoxStyle") as Style;
            // The same orange is used for the Recommend text and the frame border.
            Recommend.Foreground = new SolidColorBrush(Color.FromArgb(255, 250, 115, 0));
            FrameBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 250, 115, 0));
        }
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // 获取鼠标相对于当前窗体的Point坐标
            Point point = e.GetPosition(this);
            // 进行判定
            if (point.Y > 300)
            {
                return;
            }
            if (e.ButtonState == MouseButtonState.Pressed && e.ChangedButton == MouseButton.Left)
            {
                // 拖动窗体
                WindowsAPI.ReleaseCapture();
                // The sequence of releasing capture and then sending this message to the window
                // handle is what lets the borderless window be dragged.
                WindowsAPI.SendMessage(new WindowInteropHelper(this).Handle, 161, (IntPtr)2, IntPtr.Zero);
            }
        }
        /// <summary>
        /// A family is accepted only if one of its FamilyNames values equals the requested name
        /// exactly; otherwise null is returned so the caller moves on to the next name.
        /// </summary>
        private FontFamily GetWindowFont(string name)
        {
            var ret = new FontFamily(name);
            foreach (var KeyValue in ret.FamilyNames)
            {
                if (KeyValue.Value == name)
                {
                    return ret;
                }
            }
            return null;
        }
        /// <summary>
        /// ShowAllProducts is async void and returns at its first await, so InitView runs before
        /// the version data has arrived.
        /// </summary>
        private void windowLoaded(object sender, RoutedEventArgs e)
        {
            var imgBitmap = new BitmapImage(new Uri(ResourceInfo.Ins.imgTitlePath, UriKind.Relative));
            productPic.Source = imgBitmap;
            TextBoxPath.Text = InstallProgram._destPathDic;

            var background = new BitmapImage(new Uri(ResourceInfo.Ins.imgBackgroundPath, UriKind.Relative));
            ImgBackground.Source = background;
            ShowAllProducts();
            InitView();
        }


        /// <summary>
        /// Styles every child checkbox, then hides the one whose Tag matches the main product id so
        /// it can't be deselected; FastBtn_OnClick later adds that collapsed box's id to
        /// _checkFalseProductIds as well.
        /// </summary>
        private void InitView()
        {
            foreach (UIElement uiElement in StackPanelList.Children)
            {
                var box = uiElement as CheckBox;
                box.Style = FindResource("CheckBoxStyle") as Style;
            }
            foreach (UIElement uiElement in StackPanelList.Children)
            {
                var box = uiElement as CheckBox;
                // Tag and id are compared as text, e.g. a Tag of "2" matches main product id 2.
                if (box != null && box.Tag.ToString() == InstallProgram._mainInstallProductId.ToString())
                {
                    box.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// The code after the await resumes on the UI thread, so fastBtn and the version label are
        /// updated safely; the button is enabled only when the fetch succeeded.
        /// </summary>
        public async void ShowAllProducts()
        {
            bool bRet = await ApplyNewVersions();
            if (bRet)
            {
                this.InitProducts();
                this.fastBtn.IsEnabled = true;
            }
        }
        /// <summary>
        /// Runs PreparAllInfos on a thread-pool thread. The result is false when that call fails,
        /// the shared list is empty, or the list has no entry for the main product id; the error
        /// box is shown from that background thread.
        /// </summary>
        private Task<bool> ApplyNewVersions()
        {
            return Task.Run(() =>
            {
                bool bRet = InstallProcess.PreparAllInfos(InstallProgram._mainInstallProductId, InstallProgram._requestVersion, InstallProgram._bContainOtherProduct, InstallProgram._allInstallInfos);
                if (!bRet || InstallProgram._allInstallInfos.Count < 1 || InstallProgram._allInstallInfos.Find(p => p._iProductId == InstallProgram._mainInstallProductId) == null)
                {
                    MessageBox.Show("向服务器请求版本出错");
                    return false;
                }
                return true;
            });
        }
        private void InitProducts()
        {
            // ApplyNewVersions already confirmed this entry exists. The label gets a "V" prefix,
            // e.g. version name "3.0.0" shows as "V3.0.0".
            HWInstallProcess.InstallVersionInfo productInfo = InstallProgram._allInstallInfos.Find(p => p._iProductId == InstallProgram._mainInstallProductId);
            LabelVersion.Content = "V" + productInfo._newVersion._versionName;
        }

        /// <summary>
        /// Custom install path: same network and addin checks as the fast install, but no
        /// running-process check and no deselected ids are recorded.
        /// </summary>
        private void UserDefineInstall(Object sender, MouseButtonEventArgs e)
        {
            if (!InstallProcess.IsInternetConnected())
            {
                MessageBox.Show("无法连接到网络，请检查！");
                return;
            }
            // Its return value isn't used; it is only called before the addin directory check.
            HWInstallTool.IsInstallRevit();
            if (!HWInstallTool.IsHaveAddinDirectory())
            {
                MessageBox.Show("未找到Addin目录，请先确认Revit已经安装完整!");
                return;
            }
            InstallProgram._bUserDefineInstall = true;
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Opens the agreement page through the shell; any failure is swallowed so the window stays
        /// as it is.
        /// </summary>
        private void ClickUserProtocal(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.vendor.example/relevant/user_agreement");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The button follows only the box that was just clicked, so with several boxes the last
        /// click decides whether install is possible.
        /// </summary>
        private void checkClick(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            if (box.IsChecked == true)
            {
                fastBtn.IsEnabled = true;
            }
            else
            {
                fastBtn.IsEnabled = false;
            }
        }

        private void x_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// DragMove requires the left button to be down, hence the state check before calling it.
        /// </summary>
        private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
            base.OnMouseLeftButtonDown(e);
        }
        private void min_click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Checks run in order: stop the old process, network, addin directory, running host
        /// application. Any failure shows a message and returns, leaving the dialog open.
        /// </summary>
        private void FastBtn_OnClick(object sender, RoutedEventArgs e)
        {
            HWInstallTool.TryStopOldBuildMasterProcess();
            if (!InstallProcess.IsInternetConnected())
            {
                MessageBox.Show("无法连接到网络，请检查！");
                return;
            }
            HWInstallTool.IsInstallRevit();
            if (!HWInstallTool.IsHaveAddinDirectory())
            {
                MessageBox.Show("未找到Addin目录，请先确认Revit已经安装完整!");
                return;
            }

            if (HWInstallTool.IsRevitRunning())
            {
                MessageBox.Show("Revit正在运行，请关闭Revit后重试!");
                return;
            }
            InstallProgram._bUserDefineInstall = true;
            // Collapsed boxes and visible unchecked boxes both contribute their Tag parsed as int;
            // a Tag that isn't an integer is skipped.
            foreach (UIElement uiElement in StackPanelList.Children)
            {
                var box = uiElement as CheckBox;
                if (box.Visibility == Visibility.Collapsed && int.TryParse(box.Tag.ToString(), out int iProductId))
                {
                    _checkFalseProductIds.Add(iProductId);
                }

                if (box.Visibility == Visibility.Visible)
                {
                    if (box.IsChecked == false && int.TryParse(box.Tag.ToString(), out int iProductId2))
                    {
                        _checkFalseProductIds.Add(iProductId2);
                    }
                }
            }

            this.DialogResult = true;
            this.Close();
        }

        private void OpenPath_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A new dialog starts with an empty SelectedPath, so cancelling leaves the stored path
            // and text box unchanged.
            System.Windows.Forms.FolderBrowserDialog m_Dialog = new System.Windows.Forms.FolderBrowserDialog();
            m_Dialog.Description = "请选择路径";
            m_Dialog.ShowDialog();
            if (!string.IsNullOrEmpty(m_Dialog.SelectedPath))
            {
                InstallProgram._destPathDic = m_Dialog.SelectedPath;
                TextBoxPath.Text = m_Dialog.SelectedPath;
            }
        }
        
    }

}
