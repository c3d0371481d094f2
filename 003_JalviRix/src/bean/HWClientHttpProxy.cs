/*
 * Holds the host, port and credentials of an http proxy. Deriving from MarshalByRefObject lets it
 * be used by reference across application domains.
 */
using System;

namespace JalviRix.bean
{
    public class HWClientHttpProxy : MarshalByRefObject
    {
        public String ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public String ProxyUserName { get; set; }//代理账号
        public String ProxyPassword { get; set; }//代理密码
        public String ProxyDomain { get; set; }//代理域名
    }
}
