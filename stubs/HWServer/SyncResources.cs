// Stand-in for the vendor's server: what a sync host's business handler (IHWFileSyncBusinessHandler)
// asks it for — the global upload lock per file, the CDN status and the seven token kinds — and
// the upload callback the OSS service posts back.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace HWServer
{
    public partial class HWRestServer
    {
        /// <summary>
        /// 上传锁信息（字段名同客户端的 HWSyncFileUploadLockerInfo）
        /// </summary>
        public class LockerInfo
        {
            public string fileId { get; set; }
            public string uid { get; set; }
            public string hardwareCode { get; set; }
            public long applyTime { get; set; }
            public string clientIP { get; set; }
            public string requestIP { get; set; }
        }

        /// <summary>
        /// 令牌申请（IFileSycnToken 各方法的参数）
        /// </summary>
        public class TokenApply
        {
            public string fileId { get; set; }
            public string pubKey { get; set; }
            public long version { get; set; }
            public List<KeyValuePair<long, long>> chunks { get; set; }
            public string filename { get; set; }
        }

        private static readonly string[] TOKEN_KINDS = { "sfvlr-get", "sfvlr-update", "sfv-down", "sfv-upload", "chunk-down", "chunk-upload", "attach-upload" };
        private static readonly string[] UPLOAD_TOKEN_KINDS = { "sfvlr-update", "sfv-upload", "chunk-upload", "attach-upload" };

        private readonly Dictionary<string, LockerInfo> lockers = new Dictionary<string, LockerInfo>();

        [HWResource("GET", "sync/lock/{fileId}")]
        private object GetLocker(HWServerRequest request)
        {
            lock (lockers)
            {
                return LockResult(true, "", CurrentLocker(request.Params["fileId"]));
            }
        }

        /// <summary>
        /// 申请：锁空闲、已过期或本就是自己持有时成功；否则失败并告知持有者
        /// </summary>
        [HWResource("POST", "sync/lock")]
        private object ApplyLocker(HWServerRequest request)
        {
            LockerInfo apply = LockerBody(request);
            lock (lockers)
            {
                LockerInfo holder = CurrentLocker(apply.fileId);
                if (holder != null && !SameHolder(holder, apply))
                {
                    return LockResult(false, "文件正被用户【" + holder.uid + "】（机器码：" + holder.hardwareCode + "）锁定上传中", holder);
                }
                apply.applyTime = Now();
                apply.requestIP = request.Header("X-Forwarded-For") ?? request.Context.Request.RemoteEndPoint.Address.ToString();
                lockers[apply.fileId] = apply;
                return LockResult(true, "", apply);
            }
        }

        /// <summary>
        /// 刷新：只有记录中的持有者能续期
        /// </summary>
        [HWResource("PUT", "sync/lock")]
        private object RefreshLocker(HWServerRequest request)
        {
            LockerInfo refresh = LockerBody(request);
            lock (lockers)
            {
                LockerInfo holder;
                if (!lockers.TryGetValue(refresh.fileId, out holder) || !SameHolder(holder, refresh))
                {
                    return LockResult(false, "没有持有该文件的上传锁，无法刷新", CurrentLocker(refresh.fileId));
                }
                holder.applyTime = Now();
                return LockResult(true, "", holder);
            }
        }

        /// <summary>
        /// 释放：持有者释放或锁已不在时成功
        /// </summary>
        [HWResource("DELETE", "sync/lock/{fileId}/{uid}/{hardwareCode}")]
        private object ReleaseLocker(HWServerRequest request)
        {
            var release = new LockerInfo { fileId = request.Params["fileId"], uid = request.Params["uid"], hardwareCode = request.Params["hardwareCode"] };
            lock (lockers)
            {
                LockerInfo holder = CurrentLocker(release.fileId);
                if (holder != null && !SameHolder(holder, release))
                {
                    return LockResult(false, "上传锁由用户【" + holder.uid + "】持有，不能释放", holder);
                }
                lockers.Remove(release.fileId);
                return LockResult(true, "", null);
            }
        }

        [HWResource("GET", "sync/cdn/{hardwareCode}")]
        private object GetCDNStatus(HWServerRequest request)
        {
            return new { enabled = HWServerOptions.CdnEnabled, hardwareCode = request.Params["hardwareCode"] };
        }

        /// <summary>
        /// 七种令牌：tokenCode 是用客户端公钥封好的 HWSyncOSSToken JSON，指向本文件在OSS桶中的rootKey
        /// </summary>
        [HWResource("POST", "sync/token/{kind}")]
        private object ApplyToken(HWServerRequest request)
        {
            string kind = request.Params["kind"].ToLowerInvariant();
            if (!TOKEN_KINDS.Contains(kind))
            {
                throw new HWServerFault("WarnNotice", "未知的令牌类型【" + kind + "】", "404");
            }
            TokenApply apply = request.Body<TokenApply>();
            if (string.IsNullOrEmpty(apply.fileId) || string.IsNullOrEmpty(apply.pubKey))
            {
                throw new HWServerFault("WarnNotice", "fileId和pubKey不能为空", "400");
            }
            var token = new Dictionary<string, object>
            {
                ["ossep"] = HWServerOptions.OssEndpoint,
                ["ossbd"] = "https://" + HWServerOptions.Bucket + "." + HWServerOptions.OssEndpoint,
                ["ossucd"] = "https://" + HWServerOptions.Bucket + "." + HWServerOptions.OssEndpoint,
                ["akid"] = "STS." + Guid.NewGuid().ToString("N"),
                ["aks"] = Guid.NewGuid().ToString("N"),
                ["st"] = Guid.NewGuid().ToString("N"),
                ["bk"] = HWServerOptions.Bucket,
                ["rootKey"] = "hw" + HWServerSecurity.Md5Hex(apply.fileId),
            };
            if (UPLOAD_TOKEN_KINDS.Contains(kind))
            {
                token["cburl"] = BaseUrl + "sync/callback";
                token["cbb4url"] = "bucket=${bucket}&object=${object}&size=${size}&md5=${x:AliyunContentMD5}&fileId=" + Uri.EscapeDataString(apply.fileId) + "&kind=" + kind;
                token["userMetadatas"] = new Dictionary<string, string> { ["hwfileid"] = apply.fileId, ["hwtokenkind"] = kind };
            }
            string tokenCode;
            try
            {
                tokenCode = security.SealTokenCode(JsonConvert.SerializeObject(token), apply.pubKey);
            }
            catch (Exception e)
            {
                throw new HWServerFault("WarnNotice", "pubKey无效：" + e.Message, "400");
            }
            var result = new Dictionary<string, object>
            {
                ["success"] = true,
                ["error"] = null,
                ["tokenCode"] = tokenCode,
                ["lifeCycle4Minutes"] = HWServerOptions.TokenMinutes,
                ["createTimeInServer"] = Now(),
            };
            if (kind == "attach-upload")
            {
                result["publicRead"] = true;
            }
            return result;
        }

        /// <summary>
        /// OSS上传成功后的回调（表单体），原样回显
        /// </summary>
        [HWResource("POST", "sync/callback", Plain = true)]
        private object UploadCallback(HWServerRequest request)
        {
            var fields = new Dictionary<string, string>();
            foreach (string part in request.BodyText.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(new[] { '=' }, 2);
                fields[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
            }
            var answer = new Dictionary<string, string>(fields);
            answer["Status"] = "OK";
            return answer;
        }

        private static LockerInfo LockerBody(HWServerRequest request)
        {
            LockerInfo info = request.Body<LockerInfo>();
            if (string.IsNullOrEmpty(info.fileId) || string.IsNullOrEmpty(info.uid) || string.IsNullOrEmpty(info.hardwareCode))
            {
                throw new HWServerFault("WarnNotice", "fileId、uid和hardwareCode不能为空", "400");
            }
            return info;
        }

        /// <summary>
        /// 未过期的持有者，没有则null
        /// </summary>
        private LockerInfo CurrentLocker(string fileId)
        {
            LockerInfo holder;
            if (lockers.TryGetValue(fileId, out holder) && Now() - holder.applyTime < HWServerOptions.LockSeconds * 1000L)
            {
                return holder;
            }
            return null;
        }

        private static bool SameHolder(LockerInfo a, LockerInfo b)
        {
            return a.uid == b.uid && a.hardwareCode == b.hardwareCode;
        }

        private static object LockResult(bool success, string message, LockerInfo lockerInfo)
        {
            return new { success = success, message = message, lockerInfo = lockerInfo, serverTime = Now() };
        }
    }
}
