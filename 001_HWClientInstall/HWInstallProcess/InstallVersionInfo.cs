/*
 * Plain data holders passed between the network and install steps. Each InstallVersionInfo covers
 * one product: its NewVersionInfo is filled by the server calls, and its ClientVersionInfo list is
 * filled by discovery and replaced by install.
 */
using System.Collections.Generic;

namespace HWInstallProcess
{
    /// <summary>
    /// 一个产品的安装信息：要安装的新版本和本机已有的版本
    /// </summary>
    public class InstallVersionInfo
    {
        public int _iProductId;
        public NewVersionInfo _newVersion = new NewVersionInfo();
        public List<ClientVersionInfo> _localVersions = new List<ClientVersionInfo>();

        public InstallVersionInfo(int productId)
        {
            _iProductId = productId;
        }
    }

    /// <summary>
    /// 服务器（或离线包）给出的新版本
    /// </summary>
    public class NewVersionInfo
    {
        /// <summary>
        /// An empty name means no new version has been applied for.
        /// </summary>
        public string _versionName = "";
        public string _productName = "";
        //更新标题和更新内容（html）
        public string _applyTitle = "";
        public string _applyContent = "";
        //安装包在服务器上的key、指纹（标准MD5）和下载地址
        public string _applyFileKey = "";
        public string _applyFileHash = "";
        public string _applyVersionUrl = "";
        //安装包字节数
        public long _fileSize = 0;
        //安装包下载到本地的路径
        public string _downloadZipLocalPath = "";
        //安装后的产品根目录
        public string _installDestPath = "";
        //支持的Revit版本范围，如2015~2020
        public int _minRevitVersion = 0;
        /// <summary>
        /// If both bounds are left at 0, GetAddinFiles accepts only a Revit version of 0, so no
        /// addin file is written.
        /// </summary>
        public int _maxRevitVersion = 0;
    }

    /// <summary>
    /// 本机已安装的一个版本
    /// </summary>
    public class ClientVersionInfo
    {
        /// <summary>
        /// This is empty when the entry DLL's version could not be read.
        /// </summary>
        public string _version = "";
        public string _rootPath = "";
        public string _entryDllPath = "";
    }
}
