using System.Collections.Generic;
using System.Linq;
using HWInstallProcess;

namespace HWClientInstall
{
    /// <summary>
    /// One product in UninstallWindow's checkbox list, with the local versions that uninstalling
    /// it removes.
    /// </summary>
    public class UninstallProduct
    {
        public int _iProductId;
        public List<ClientVersionInfo> _oldVersions;

        public UninstallProduct(int productId, string productName, List<ClientVersionInfo> oldVersions)
        {
            _iProductId = productId;
            ProductName = productName;
            _oldVersions = oldVersions;
        }

        /// <summary>
        /// 勾选框显示的产品名
        /// </summary>
        public string ProductName { get; private set; }

        /// <summary>
        /// 勾选框的状态，由勾选框的双向绑定写入
        /// </summary>
        public bool BIsCheck { get; set; }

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
