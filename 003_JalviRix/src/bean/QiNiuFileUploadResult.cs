/*
 * Upload state report that wraps the Qiniu CallRet of the call together with progress, key, file
 * name, a finished flag and a message.
 */
using JalviRix.core.upload;
using Qiniu.RPC;
using RestSharp;

namespace JalviRix.bean
{
    public class QiNiuFileUploadResult
    {
        public CallRet callRet { get; set; }

        public float progress { get; set; }

        public string key { get; set; }

        public string filename { get; set; }

        public bool isFinished { get; set; }

        public string message { get; set; }
    }
}
