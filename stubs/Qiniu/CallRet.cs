// Stand-in for the Qiniu SDK's call result (Qiniu.RPC.CallRet), which no registry here serves.
using System;
using System.Net;

namespace Qiniu.RPC
{
    public class CallRet
    {
        public CallRet(HttpStatusCode statusCode, string response)
        {
            StatusCode = statusCode;
            Response = response;
        }

        public CallRet(HttpStatusCode statusCode, Exception e)
        {
            StatusCode = statusCode;
            Exception = e;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string Response { get; private set; }

        public Exception Exception { get; private set; }

        public bool OK
        {
            get { return StatusCode == HttpStatusCode.OK; }
        }
    }
}
