// Stand-in for the vendor's software publishing service: the resources the installer's
// HWInstallProcess (api/rest/SoftPublishVersionRestProxy.cs) calls, part of the HWServer stand-in.
// Packages are published as <dataFolder>/soft/<productId>/<version>.zip, with optional release notes
// <version>.json ({title, content, minRevitVersion, maxRevitVersion}); reports go to <dataFolder>/soft/reports.txt.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace HWServer
{
    public partial class HWRestServer
    {
        private static readonly object reportLocker = new object();

        [HWResource("POST", "soft/publish/version/apply")]
        object ApplySoftPublishVersion(HWServerRequest req)
        {
            var request = req.Body<SoftPublishRequest>();
            var package = FindSoftPackage(request);
            string notesFile = Path.ChangeExtension(package.FullName, ".json");
            var version = File.Exists(notesFile) ? JsonConvert.DeserializeObject<SoftPublishVersion>(File.ReadAllText(notesFile)) : new SoftPublishVersion();
            version.versionName = Path.GetFileNameWithoutExtension(package.Name);
            version.fileKey = "soft/" + request.productId + "/" + package.Name;
            version.fileSize = package.Length;
            using (var md5 = MD5.Create())
            using (var stream = package.OpenRead())
            {
                version.fileHash = string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
            return version;
        }

        [HWResource("POST", "soft/publish/download/apply")]
        object ApplySoftDownloadUrl(HWServerRequest req)
        {
            var request = req.Body<SoftPublishRequest>();
            var package = FindSoftPackage(request);
            return new { url = BaseUrl + "files/soft/" + request.productId + "/" + Uri.EscapeDataString(package.Name) };
        }

        [HWResource("POST", "soft/publish/report/install")]
        object ReportInstallClient(HWServerRequest req)
        {
            return RecordSoftReport("install", req.Body<SoftPublishRequest>());
        }

        [HWResource("POST", "soft/publish/report/update")]
        object ReportUpdateClient(HWServerRequest req)
        {
            return RecordSoftReport("update", req.Body<SoftPublishRequest>());
        }

        // The requested version of the product, or its newest one when none is asked for.
        private FileInfo FindSoftPackage(SoftPublishRequest request)
        {
            var dir = new DirectoryInfo(Path.Combine(Options.DataFolder, "soft", request.productId.ToString()));
            Version v;
            var packages = dir.Exists ? dir.GetFiles("*.zip").Where(f => Version.TryParse(Path.GetFileNameWithoutExtension(f.Name), out v)).ToList() : new System.Collections.Generic.List<FileInfo>();
            var package = string.IsNullOrEmpty(request.versionName)
                ? packages.OrderByDescending(f => Version.Parse(Path.GetFileNameWithoutExtension(f.Name))).FirstOrDefault()
                : packages.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name) == request.versionName);
            if (package == null)
            {
                throw new HWServerFault("WarnNotice", "产品" + request.productId + "没有发布版本" + request.versionName, "404");
            }
            return package;
        }

        private object RecordSoftReport(string kind, SoftPublishRequest request)
        {
            if (string.IsNullOrEmpty(request.versionName) || string.IsNullOrEmpty(request.hardwareCode))
            {
                throw new HWServerFault("WarnNotice", "缺少请求参数", "400");
            }
            string line = JsonConvert.SerializeObject(new { kind, request.productId, request.userId, request.versionName, request.hardwareCode, time = DateTime.Now });
            lock (reportLocker)
            {
                Directory.CreateDirectory(Path.Combine(Options.DataFolder, "soft"));
                File.AppendAllText(Path.Combine(Options.DataFolder, "soft", "reports.txt"), line + Environment.NewLine);
            }
            return new { success = true, msg = "" };
        }

        private class SoftPublishRequest
        {
            public int productId { get; set; }
            public string versionName { get; set; }
            public string userId { get; set; }
            public string hardwareCode { get; set; }
        }

        private class SoftPublishVersion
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
    }
}
