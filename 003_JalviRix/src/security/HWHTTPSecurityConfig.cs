/*
 * Holds the client's process-wide security state: a concurrent cache of each server's ServerInfo
 * keyed by normalised domain, and one RSA key pair. The static constructor runs once, before the
 * class is first used. It creates a 2048-bit pair in .NET XML form, then derives Java-format
 * copies of both keys, so all four properties are filled before any encryption code reads them.
 */
using JalviRix.bean;
using JalviRix.security.rsa;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JalviRix.security
{
    /// <summary>
    /// 说明：DalnoRix Http Client安全配置类
    /// </summary>
    internal class HWHTTPSecurityConfig
    {

        //==静态变量。
        /// <summary>
        /// 服务器端的信息Map。key:服务器域名；value：服务器端的信息实体
        /// </summary>
        protected internal static ConcurrentDictionary<string, ServerInfo> serverInfoMap = new ConcurrentDictionary<string, ServerInfo>();
        //=RSA .Net格式的公钥
        protected internal static string clientXmlPublicKey
        {
            get;
            set;
        }
        //=RSA .Net格式的私钥
        protected internal static string clientXmlPrivateKey
        {
            get;
            set;
        }
        //=RSA Java格式的公钥
        protected internal static string clientPublicKey
        {
            get;
            set;
        }
        //=RSA Java格式的私钥
        protected internal static string clientPrivateKey
        {
            get;
            set;
        }

        //==静态构造方法
        static HWHTTPSecurityConfig()
        {
            // Because the pair is generated here, each process run gets a new key pair; nothing in
            // this class loads a stored one.
            KeyValuePair<string, string> rsaKey = RSAUtil4CS.createRSAKey4DotNet(2048);
            clientXmlPublicKey = rsaKey.Key;
            clientXmlPrivateKey = rsaKey.Value;
            //Java格式的RSA秘钥
            //.Net格式 --> Java格式 --> 服务器端校验签名
            clientPublicKey = RSAUtil4CS.convertPublicKeyDotNet2Java(clientXmlPublicKey);
            //.Net格式 --> Java格式 --> 服务器端解密
            clientPrivateKey = RSAUtil4CS.convertPrivateKeyDotNet2Java(clientXmlPrivateKey);
        }

    }
}
