// Stand-in for the vendor's software publishing service: the resources the installer's
// HWInstallProcess (api/rest/SoftPublishVersionRestProxy.cs) calls, part of the HWServer stand-in.
// Packages are published as <dataFolder>/soft/<productId>/<version>.zip, with optional release notes
// <version>.json ({title, content, minRevitVersion, maxRevitVersion}); reports go to <dataFolder>/soft/reports.txt.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HWServer
{
    public partial class HWRestServer
    {
        private static readonly object reportLocker = new object();

        [HWResource("POST", "soft/publish/version/apply")]
        object ApplySoftPublishVersion(HWServerRequest req)
        {
            var request = req.Body<JObject>();
            var package = FindSoftPackage(request);
            string notesFile = Path.ChangeExtension(package.FullName, ".json");
            var version = File.Exists(notesFile) ? JObject.Parse(File.ReadAllText(notesFile)) : new JObject();
            // Without release notes the package supports every Revit release RevitTool knows.
            version["minRevitVersion"] = version["minRevitVersion"] ?? 2014;
            version["maxRevitVersion"] = version["maxRevitVersion"] ?? 2029;
            version["versionName"] = Path.GetFileNameWithoutExtension(package.Name);
            version["fileKey"] = "soft/" + request["productId"] + "/" + package.Name;
            version["fileSize"] = package.Length;
            using (var md5 = MD5.Create())
            using (var stream = package.OpenRead())
            {
                version["fileHash"] = string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
            return version;
        }

        [HWResource("POST", "soft/publish/download/apply")]
        object ApplySoftDownloadUrl(HWServerRequest req)
        {
            var request = req.Body<JObject>();
            var package = FindSoftPackage(request);
            return new { url = BaseUrl + "files/soft/" + request["productId"] + "/" + Uri.EscapeDataString(package.Name) };
        }

        [HWResource("POST", "soft/publish/report/install")]
        object ReportInstallClient(HWServerRequest req)
        {
            return RecordSoftReport("install", req.Body<JObject>());
        }

        [HWResource("POST", "soft/publish/report/update")]
        object ReportUpdateClient(HWServerRequest req)
        {
            return RecordSoftReport("update", req.Body<JObject>());
        }

        // The requested version of the product, or its newest one when none is asked for.
        private FileInfo FindSoftPackage(JObject request)
        {
            string productId = (string)request["productId"];
            string versionName = (string)request["versionName"];
            var dir = new DirectoryInfo(Path.Combine(Options.DataFolder, "soft", productId ?? ""));
            Version v;
            var packages = dir.Exists ? dir.GetFiles("*.zip").Where(f => Version.TryParse(Path.GetFileNameWithoutExtension(f.Name), out v)).ToList() : new System.Collections.Generic.List<FileInfo>();
            var package = string.IsNullOrEmpty(versionName)
                ? packages.OrderByDescending(f => Version.Parse(Path.GetFileNameWithoutExtension(f.Name))).FirstOrDefault()
                : packages.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name) == versionName);
            if (package == null)
            {
                throw new HWServerFault("WarnNotice", "产品" + productId + "没有发布版本" + versionName, "404");
            }
            return package;
        }

        private object RecordSoftReport(string kind, JObject request)
        {
            request["kind"] = kind;
            request["time"] = DateTime.Now;
            lock (reportLocker)
            {
                Directory.CreateDirectory(Path.Combine(Options.DataFolder, "soft"));
                File.AppendAllText(Path.Combine(Options.DataFolder, "soft", "reports.txt"), request.ToString(Formatting.None) + Environment.NewLine);
            }
            return new { success = true, msg = "" };
        }
    }
}
