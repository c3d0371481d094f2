/*
 * Upload outcome: a success flag with a message, plus the hash and the fingerprint as separate
 * strings.
 */
using JalviRix.core.upload;
using Qiniu.RPC;
using RestSharp;

namespace JalviRix.bean
{
    public class HWFileUploadResult
    {

        public bool success { get; set; }

        public string message { get; set; }

        public string hash { get; set; }

        public string fingerprint { get; set; }
    }
}
