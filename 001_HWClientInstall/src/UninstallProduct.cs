using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using HWInstallProcess;

namespace HWClientInstall
{
    /// <summary>
    /// One product in UninstallWindow's checkbox list, with the local versions that uninstalling
    /// it removes.
    /// </summary>
    public class UninstallProduct : INotifyPropertyChanged
    {
        public int _iProductId;
        public List<ClientVersionInfo> _oldVersions;
        private bool _bIsCheck = false;

        public UninstallProduct(int productId, string productName, List<ClientVersionInfo> oldVersions)
        {
            _iProductId = productId;
            ProductName = productName;
            _oldVersions = oldVersions;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 勾选框显示的产品名
        /// </summary>
        public string ProductName { get; private set; }

        public bool BIsCheck
        {
            get { return _bIsCheck; }
            set
            {
                _bIsCheck = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BIsCheck"));
            }
        }

        /// <summary>
        /// True when every product is checked, and so for an empty list.
        /// </summary>
        public static bool IsAllSelect(List<UninstallProduct> products)
        {
            return products.All(p => p.BIsCheck);
        }

        /// <summary>
        /// True when no product is checked.
        /// </summary>
        public static bool IsNontSelect(List<UninstallProduct> products)
        {
            return !products.Any(p => p.BIsCheck);
        }
    }
}
