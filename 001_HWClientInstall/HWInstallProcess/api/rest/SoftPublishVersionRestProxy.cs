/*
 * Wraps four POST endpoints of the publishing service behind HWRestClient. Each method fills a
 * SoftPublishRequest with only the fields its endpoint uses and maps the JSON reply onto
 * SoftPublishVersion, SoftPublishDownloadUrl or SoftPublishResult. All calls go to the static
 * _serverDomainName, so changing it redirects every proxy instance at once.
 */
using JalviRix;

namespace HWInstallProcess.api.rest
{
    /// <summary>
    /// 软件发布服务的rest代理：新版本、下载地址、安装和升级上报，都通过HWRestClient
    /// </summary>
    public class SoftPublishVersionRestProxy
    {
        /// <summary>
        /// 服务器域名，升级命令行可以指定（如127.0.0.1:8080）
        /// </summary>
        public static string _serverDomainName = "common.vendor.example";

        public SoftPublishVersionRestProxy()
        {
        }

        //请求产品的新版本，requestVersion为空时为最新版本
        public SoftPublishVersion applyForNewVersion(int productId, string requestVersion, string userId)
        {
            var request = new SoftPublishRequest { productId = productId, versionName = requestVersion, userId = userId };
            // Errors and a null reply are left to the caller, and HWInstallNetService treats a
            // null or nameless version as none available.
            return HWRestClient.GetInstance().ExecutePost4Json<SoftPublishVersion>(_serverDomainName, request, "/soft/publish/version/apply");
        }

        //请求安装包的下载地址
        public string applyDownloadUrl(int productId, string versionName, string fileKey)
        {
            var request = new SoftPublishRequest { productId = productId, versionName = versionName, fileKey = fileKey };
            // Reading .url throws NullReferenceException if the call returns null, and
            // ApplyDownloadUrl catches that and reports failure.
            return HWRestClient.GetInstance().ExecutePost4Json<SoftPublishDownloadUrl>(_serverDomainName, request, "/soft/publish/download/apply").url;
        }

        //上报安装成功
        public bool reportInstallClient(int productId, string versionName, string hardwareCode)
        {
            var request = new SoftPublishRequest { productId = productId, versionName = versionName, hardwareCode = hardwareCode };
            // Only success from the reply is returned; msg is not read here.
            return HWRestClient.GetInstance().ExecutePost4Json<SoftPublishResult>(_serverDomainName, request, "/soft/publish/report/install").success;
        }

        //上报升级成功
        public bool reportUpdateClient(int productId, string userId, string versionName, string hardwareCode)
        {
            var request = new SoftPublishRequest { productId = productId, userId = userId, versionName = versionName, hardwareCode = hardwareCode };
            return HWRestClient.GetInstance().ExecutePost4Json<SoftPublishResult>(_serverDomainName, request, "/soft/publish/report/update").success;
        }
    }

    /// <summary>
    /// One request shape serves all endpoints, and each caller leaves the fields it does not need
    /// at null or 0.
    /// </summary>
    public class SoftPublishRequest
    {
        public int productId { get; set; }
        public string versionName { get; set; }
        public string userId { get; set; }
        public string fileKey { get; set; }
        public string hardwareCode { get; set; }
    }

    /// <summary>
    /// Field names follow the JSON reply; fileSize is in bytes and the two Revit versions bound an
    /// inclusive range.
    /// </summary>
    public class SoftPublishVersion
    {
        public string versionName { get; set; }
        public string title { get; set; }
        public string content { get; set; }
        public string fileKey { get; set; }
        public string fileHash { get; set; }
        public long fileSize { get; set; }
        public int minRevitVersion { get; set; }
        public int maxRevitVersion { get; set; }
    }

    public class SoftPublishDownloadUrl
    {
        public string url { get; set; }
    }

    public class SoftPublishResult
    {
        public bool success { get; set; }
        public string msg { get; set; }
    }
}
