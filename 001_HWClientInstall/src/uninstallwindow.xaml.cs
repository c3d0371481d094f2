/*
 * Lists locally installed products and removes the ones the user picks. At construction,
 * GetUninstallProductInfos walks ValidProductInfo and keeps each product with at least one local
 * version found through its addin file. The window is its own DataContext, so the XAML binds to
 * AllUninstallProducts. When no product id is given, the BuildMasterProductId entry is held apart
 * from the list. Checkbox clicks turn OK on only while something is selected. OK then calls
 * uninstallLocalVersions for each chosen product, which deletes install folders, the addin, the
 * program menu entry and the desktop shortcut, ignoring errors from each step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace HWClientInstall
{
    /// <summary>
    /// uninstallwindow.xaml 的交互逻辑
    /// </summary>
    public partial class UninstallWindow : Window
    {
        /// <summary>
        /// Product id given special handling: in list mode it stays out of the visible list, and
        /// any list entry with this id is uninstalled whether or not it is checked.
        /// </summary>
        private const int BuildMasterProductId = 6;

        public List<UninstallProduct> AllUninstallProducts
        {
            get { return _allUninstallProducts; }
            set { _allUninstallProducts = value; }
        }

        /// <summary>
        /// -1 means list every product that has local versions; any other value restricts the
        /// window to that single product id.
        /// </summary>
        private int _uninstallProductId = -1;
        private List<UninstallProduct> _allUninstallProducts = new List<UninstallProduct>();
        /// <summary>
        /// Stays null unless the window is in list mode and a local version of the
        /// BuildMasterProductId product was found.
        /// </summary>
        private UninstallProduct _buildMasterProduct;

        public UninstallWindow()
        {
            InitializeComponent();
            // Lets the XAML bindings reach AllUninstallProducts on this window.
            this.DataContext = this;
            this.GetUninstallProductInfos();
        }

        public UninstallWindow(int uninstallProductId)
        {
            // Must be set before GetUninstallProductInfos runs, because that method filters on
            // this id.
            this._uninstallProductId = uninstallProductId;
            InitializeComponent();
            this.DataContext = this;
            this.GetUninstallProductInfos();
        }

        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            // OK starts disabled whenever there is something to choose; CheckBox_Click re-enables
            // it once a selection exists.
            if (this.AllUninstallProducts.Count > 0)
            {
                this.Btn_OK.IsEnabled = false;
            }
        }

        private void x_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();

        }

        private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            if (e.ButtonState == MouseButtonState.Pressed) this.DragMove();

            base.OnMouseLeftButtonDown(e);
        }

        private void min_click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Only a left press within the top 300 units of the window starts a native window move;
        /// presses lower down are left to the controls.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.GetPosition(this).Y > 300)
            {
                return;
            }

            if (e.ButtonState == MouseButtonState.Pressed && e.ChangedButton == MouseButton.Left)
            {
                WindowsAPI.ReleaseCapture();
                WindowsAPI.SendMessage(new WindowInteropHelper(this).Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }
        /// <summary>
        /// Example: ValidProductInfo holds ids 3 and BuildMasterProductId, both with local
        /// versions, and no id was given; 3 goes into the list and the other is stored in
        /// _buildMasterProduct.
        /// </summary>
        private void GetUninstallProductInfos()
        {
            foreach (var info in HWInstallProcess.HWInstallTool.ValidProductInfo)
            {
                var uninstallVersions = new List<HWInstallProcess.ClientVersionInfo>();
                // Fills uninstallVersions with the local versions found for this product id; a
                // product with none is skipped.
                HWInstallProcess.HWInstallTool.CheckLocalOldVersion_ByAddinFile(info.Key, uninstallVersions);
                if (uninstallVersions != null && uninstallVersions.Count >= 1)
                {
                    if (_uninstallProductId == -1)
                    {
                        if (info.Key == BuildMasterProductId)
                        {
                            _buildMasterProduct = new UninstallProduct(info.Key, info.Value.Item1, uninstallVersions);
                        }
                        else
                        {
                            _allUninstallProducts.Add(new UninstallProduct(info.Key, info.Value.Item1, uninstallVersions));
                        }
                    }
                    else if (info.Key == _uninstallProductId)
                    {
                        _allUninstallProducts.Add(new UninstallProduct(info.Key, info.Value.Item1, uninstallVersions));
                    }


                }
            }
        }

        /// <summary>
        /// The BuildMaster process is stopped before the Revit check, so it is stopped even when
        /// that check aborts. A running Revit aborts the whole uninstall before anything is
        /// deleted.
        /// </summary>
        private void uninstallLocalVersions(UninstallProduct product)
        {
            var uninstallVersions = product._oldVersions;
            var productId = product._iProductId;
            if (productId == BuildMasterProductId)
            {
                HWInstallProcess.HWInstallTool.TryStopBuildMasterProcess();
            }

            if (HWInstallProcess.HWInstallTool.IsRevitRunning())
            {
                MessageBox.Show("Revit正在运行，请关闭后重试!");
                return;
            }
            foreach (var installInfo in uninstallVersions)
            {
                var rootPath = installInfo._rootPath;
                if (!string.IsNullOrEmpty(rootPath))
                {
                    //对路径再次进行检查
                    if (!rootPath.Contains("建模大师")
                    && !rootPath.Contains("翻模大师")
                    && !rootPath.Contains("族库大师"))
                    {
                        // Root paths that contain none of the three product-name strings are left
                        // untouched and skipped.
                        continue;
                    }

                    try
                    {
                        if (System.IO.Directory.Exists(rootPath))
                        {
                            // Deletes the folder recursively; any failure is swallowed, so the
                            // folder may remain and the loop moves on to the next version.
                            System.IO.Directory.Delete(rootPath, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            {
                // productId always comes from a ValidProductInfo key, so this lookup finds the
                // entry; Item2 is used as the addin name.
                var addinName = HWInstallProcess.HWInstallTool.ValidProductInfo[productId].Item2;
                if (!string.IsNullOrEmpty(addinName))
                {
                    try
                    {
                        HWInstallProcess.HWInstallTool.DeleteOldAddin(addinName);
                    }
                    catch (Exception)
                    {
                    }

                }
                // Each cleanup step has its own try, so a failure in one still lets the later
                // steps run.
                try
                {
                    HWInstallProcess.HWInstallTool.DeleteProgramMenu(productId);
                }
                catch (Exception)
                {
                }
                try
                {
                    HWInstallProcess.HWInstallTool.DeleteDesktopShortCut(productId);
                }
                catch (Exception)
                {
                }
            }
        }

        private void Btn_Cannel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Btn_OK_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = true;

            // In list mode, the held-back BuildMaster product is added only when IsAllSelect
            // returns true for the list. Example: three listed products all checked adds it as a
            // fourth entry; one unchecked leaves it installed.
            if (this._uninstallProductId == -1
                && UninstallProduct.IsAllSelect(this.AllUninstallProducts)
                && this._buildMasterProduct != null)
            {
                // Appended to the bound list itself, so it stays in AllUninstallProducts
                // afterwards and the loop below reaches it through the id test.
                this._allUninstallProducts.Add(this._buildMasterProduct);
            }

            for (int i = 0; i < this.AllUninstallProducts.Count; i++)
            {
                if (this.AllUninstallProducts[i].BIsCheck || this.AllUninstallProducts[i]._iProductId == BuildMasterProductId)
                {
                    this.uninstallLocalVersions(this.AllUninstallProducts[i]);
                }
            }

            Close();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // IsNontSelect returning true on a non-empty list disables OK; an empty list always
            // leaves OK enabled.
            if (this.AllUninstallProducts.Count > 0
                && UninstallProduct.IsNontSelect(this.AllUninstallProducts))
            {
                this.Btn_OK.IsEnabled = false;
            }
            else
            {
                this.Btn_OK.IsEnabled = true;
            }
        }
    }
}
