/*
 * Wraps request bodies and URLs for servers that require encryption, unwraps the server's signed
 * and encrypted responses, and fetches and caches each server's security policy. Request bodies
 * use a fresh random 16-character AES key that is itself encrypted with the server's RSA public
 * key. Responses are checked by RSA signature, their AES key is recovered with this client's
 * private key from HWHTTPSecurityConfig, and an X-S-RCode header is checked against that key and
 * the client instance ID before the body is decrypted. getServerInfo ties these together: a domain
 * disabled in HWRestClientSetting gets null; otherwise it gets the cached ServerInfo or one
 * fetched from /s/info, decrypted first when it starts with the HWResponseBody marker. Any fetch
 * failure is logged and yields null.
 */
using JalviRix.bean;
using JalviRix.common;
using JalviRix.core.rest;
using JalviRix.constant;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using RestSharp;
using JalviRix.security.rsa;
using JalviRix.security.aes;

namespace JalviRix.security
{
    /// <summary>
    /// DalnoRix Http Client 安全类
    /// </summary>
    class HWHTTPSecurity
    {

        //声明logger对象
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region 加密

        /// <summary>
        /// 加密请求体
        /// </summary>
        /// <param name="requestBody">请求体</param>
        /// <param name="serverXmlPublicKey">服务端的XML格式的公钥</param>
        /// <returns>加密后的请求体</returns>
        protected internal static string encryptRequestBody(string requestBody, string serverXmlPublicKey)
        {
            // Both arguments must be non-empty; the key is expected in the .NET form that
            // RSAUtil4CS.encrypt takes.
            if (string.IsNullOrEmpty(requestBody) || string.IsNullOrEmpty(serverXmlPublicKey))
            {
                throw new System.Exception("HWHTTPSecurity异常：无效参数");
            }
            //AES对称加密方式的密钥（16位）+AES对称加密方式的初始化向量（16位）--使用RSA加密
            string aes4RequestBodyKey = JalviRix.security.aes.AESUitl4CS.getRandom16LengthString();
            // A new 16-character key is made for every call. The next line uses it as both the AES
            // key and the IV, and only its RSA ciphertext leaves the client.
            string aes4RequestBodyKey4RSAEncrypted = RSAUtil4CS.encrypt(serverXmlPublicKey, aes4RequestBodyKey);
            //加密后的请求体
            string encryptedRequestBody = AESUitl4CS.encrypt(requestBody, aes4RequestBodyKey, aes4RequestBodyKey);
            //加密请求体字符串（返回值）：加密【16位加密密钥的RSA密文字符串】+分隔符+加密【请求体】。
            string encryptedRequestBody4Return = "HWRequestBody" + URLSafeBase64Util.encodeBase64String2SafeUrl(aes4RequestBodyKey4RSAEncrypted) + "=" + URLSafeBase64Util.encodeBase64String2SafeUrl(encryptedRequestBody);
            // The envelope is the literal HWRequestBody, then the URL-safe Base64 RSA ciphertext
            // of the key, then "=", then the URL-safe Base64 AES ciphertext of the body.
            return encryptedRequestBody4Return;
        }

        /// <summary>
        /// 加密请求URL
        /// </summary>
        /// <param name="requestURL">请求URL</param>
        /// <param name="serverXmlPublicKey">服务端的XML格式的公钥</param>
        /// <returns>加密后的请求URL</returns>
        protected internal static string encryptRequestURL(string requestURL, string serverXmlPublicKey)
        {
            // Same argument rule as encryptRequestBody.
            if (string.IsNullOrEmpty(requestURL) || string.IsNullOrEmpty(serverXmlPublicKey))
            {
                throw new System.Exception("HWHTTPSecurity异常：无效参数");
            }
            //加密请求URL
            string encryptedRequestURL = RSAUtil4CS.encrypt(serverXmlPublicKey, requestURL);
            //加密请求URL字符串（返回值）
            string encryptedRequestURL4Return = "hwapi=" + URLSafeBase64Util.encodeBase64String2SafeUrl(encryptedRequestURL);
            // The whole URL is RSA-encrypted with no AES layer, so its length is limited by what
            // one RSA block can hold, and the result is sent as the hwapi parameter.
            return encryptedRequestURL4Return;
        }

        #endregion

        #region 解密

        /// <summary>
        /// 解密响应体。在rest client成功收到响应的时候就调用；<br />
        /// 响应体内加密信息格式：加密(16位AES密钥)#签名(加密前的响应体)；<br />
        /// 响应头（携带加解密必须的信息）：X-S-Public#X-S-Key#X-S-RCode：加密时间戳和响应编号描述<br />
        /// </summary>
        /// <param name="responseBodyText2Decrypt">待解密的响应体</param>
        /// <param name="clientXmlPrivateKey">本地XML格式的私钥</param>
        /// <param name="serverXmlPublicKey">XML格式的公钥</param>
        /// <param name="responseHeaderVal4X_S_RCode">响应头指定元素的值：加密时间戳和响应编号描述 的组合</param>
        /// <returns>解密后的响应体</returns>
        protected internal static string decryptResponseBody(string responseBodyText2Decrypt, string clientXmlPrivateKey, string serverXmlPublicKey, string responseHeaderVal4X_S_RCode)
        {
            // responseHeaderVal4X_S_RCode is not checked here; a null or malformed header fails
            // later during decoding.
            if (string.IsNullOrEmpty(responseBodyText2Decrypt) || string.IsNullOrEmpty(clientXmlPrivateKey) || string.IsNullOrEmpty(serverXmlPublicKey))
            {
                throw new System.Exception("HWHTTPSecurity异常：无效参数");
            }

            //分隔符：#
            //==加密(16位AES密钥)；签名(加密前的响应体)。
            string[] arr_partsResp = responseBodyText2Decrypt.Split('#');
            // The body must contain exactly one '#'. No '#' or several of them both throw.
            if (arr_partsResp.Length != 2)
            {
                throw new System.Exception("HWHTTPSecurity异常：无效参数");
            }
            // The part after '#' is the signature, converted from URL-safe to standard Base64; the
            // part before it is the exact text that was signed.
            string base64Sign = URLSafeBase64Util.decodeBase64SafeUrl2Base64String(arr_partsResp[1]);
            //==服务器端验证响应体签名(SHA256+RSA)
            if (!RSAUtil4CS.verifySign(serverXmlPublicKey, arr_partsResp[0], base64Sign))
            {
                // Signature failure stops processing before any decryption is attempted.
                throw new System.Exception("HWHTTPSecurity异常：非法操作，响应体签名校验失败！");
            }
            //==服务器端解密响应体 -第一步                         
            //分隔符：=
            //加密(16位AES密钥)；加密(加密前的响应体)。
            string[] arr_parts = arr_partsResp[0].Split('=');
            //RSA解密：16位AES密钥
            string aesKey4ResponseBody = RSAUtil4CS.decrypt(clientXmlPrivateKey, URLSafeBase64Util.decodeBase64SafeUrl2Base64String(arr_parts[0].Substring(14)));
            //==服务器端解密响应体 -第二步
            //X-S-RCode经Base64解码后以“#”分隔：时间戳#签名
            string[] arr_parts2 = Encoding.UTF8.GetString(Convert.FromBase64String(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(responseHeaderVal4X_S_RCode))).Split('#');
            // By this point the signed part has been split on '='. Its first piece, minus the
            // first 14 characters (the length of the HWResponseBody marker), was RSA-decrypted
            // into the AES key. X-S-RCode has been decoded twice, from URL-safe to standard Base64
            // and then to UTF-8 text, and split on '#'.
            string requestTime4X_S_RCode = arr_parts2[0];
            string md5ClientSecuritySignature = arr_parts2[1];

            // The MD5 of the AES key followed by the first header part must equal the second part,
            // tying the header to this response's key.
            if (!HWStringUtil.getMD5String(Encoding.UTF8, aesKey4ResponseBody + requestTime4X_S_RCode).Equals(md5ClientSecuritySignature))
            {
                throw new System.Exception("HWHTTPSecurity异常：非法操作，X-S-RCode签名校验失败！");
            }
            //校验2：请求和响应是一个1:1的配对关系
            if (!requestTime4X_S_RCode.Equals(HWRestExecutor.HWREST_CLIENT_INSTANCE_ID))
            {
                // The first header part must equal HWRestExecutor.HWREST_CLIENT_INSTANCE_ID, so
                // only a response carrying this client instance's ID is accepted.
                throw new System.Exception("HWHTTPSecurity异常：非法操作，请求和响应不匹配！");
            }
            //使用解密后的16位AES密钥解析arr_parts[1]
            string decryptedResponseBody = AESUitl4CS.decrypt(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(arr_parts[1]), aesKey4ResponseBody, aesKey4ResponseBody).Trim();
            // The recovered key again serves as both AES key and IV, and surrounding whitespace is
            // trimmed from the plaintext.
            return decryptedResponseBody;
        }

        #endregion

        #region 服务器信息--服务器端声明请求接口需要的安全控制策略

        /// <summary>
        /// 获得服务器端声明请求接口需要的安全控制策略，即：服务器是否启用请求、响应的安全策略；
        /// 已经强制设置禁用请求安全策略的直接返回null，否则先查Map，查不到才从服务器获取，发送的请求不加密。
        /// </summary>
        /// <param name="serverDomainName">{IP:port|http(s)://host|host}</param>
        /// <returns>服务器信息实体类</returns>
        protected internal static ServerInfo getServerInfo(string serverDomainName)
        {
            //==已经禁用请求安全策略的直接返回null
            if (HWRestClientSetting.IsDisableRequestEncrypt(serverDomainName))
            {
                log.Debug("--【" + serverDomainName + "】被设置成了禁用请求安全策略，不再跟服务器获取安全控制策略。");
                // IsDisableRequestEncrypt normalises the domain itself, so the raw value is fine
                // here. A null result makes the Post and Put methods send plain JSON.
                return null;
            }
            //==未被设置禁用请求安全策略的需要请求安全策略
            log.Debug("**【" + serverDomainName + "】默认是启用请求安全策略的，需要跟服务器通过【/s/info】相对路径获取安全控制策略。");

            ServerInfo serverInfo = null;

            //去掉协议
            serverDomainName = HWRestExecutor.handlerServerDomainName(serverDomainName);
            //==从缓存中获取服务器实体类，有则贡献出来，没有则问服务器要。
            if (HWHTTPSecurityConfig.serverInfoMap.ContainsKey(serverDomainName))
            {
                // This method never refreshes a cached entry, so a domain's policy is fetched at
                // most once unless the map is changed elsewhere.
                serverInfo = HWHTTPSecurityConfig.serverInfoMap[serverDomainName];
            }
            else
            {
                System.IO.Stream outStream = null;
                System.IO.StreamReader streamReader = null;
                // The URL uses the scheme stored for the normalised domain in
                // HWRestExecutor.serverDomainProtocolMap. If the domain is missing from that map,
                // the lookup throws, lands in the catch, and the method returns null.
                try
                {
                    //使用原生HttpWebResponse
                    var response4CheckSecurity = HttpWebResponseUtil.CreateGetHttpResponse(HWRestExecutor.serverDomainProtocolMap[serverDomainName] + "://" + serverDomainName + "/s/info", 5000, null, null);
                    //获取响应流
                    outStream = response4CheckSecurity.GetResponseStream();
                    // Read as UTF-8 regardless of any charset the server declares.
                    streamReader = new System.IO.StreamReader(outStream, Encoding.GetEncoding("UTF-8"));
                    string respBodyText = streamReader.ReadToEnd();                    
                    // A body without the marker is treated as plaintext policy JSON and
                    // deserialised directly.
                    if (respBodyText.StartsWith("HWResponseBody"))
                    {
                        // X-S-Public and X-S-Key each lose their first character and are joined to
                        // form the server's public key as URL-safe Base64 in Java format. A
                        // missing header throws and ends in the catch.
                        string instanceId = response4CheckSecurity.Headers.Get("X-S-Public");
                        instanceId = instanceId.Substring(1);
                        string keyId = response4CheckSecurity.Headers.Get("X-S-Key");
                        keyId = keyId.Substring(1);
                        var publicX4ServerWithURLSaft = instanceId + keyId;
                        var xmlPublicKeyServer = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(publicX4ServerWithURLSaft));
                        //json对象：加密状态标志位 加密后的(签名(加密前的响应体))
                        //X-S-Public：rest服务器实例Id加密后的字符串--字符0是前缀和分隔符
                        //X-S-Key：rest服务器Id加密后的字符串--字符0是前缀和分隔符
                        //X-S-RCode：rest服务器加密时间戳rest服务器签名
                        string encrypt_X_S_RCode = response4CheckSecurity.Headers.Get("X-S-RCode");
                        //==解密响应体                
                        respBodyText = decryptResponseBody(respBodyText, HWHTTPSecurityConfig.clientXmlPrivateKey, xmlPublicKeyServer, encrypt_X_S_RCode);
                    }
                    //反序列化为实体
                    serverInfo = HWJsonUtil.Deserialize<ServerInfo>(respBodyText);
                    //缓存服务器信息
                    HWHTTPSecurityConfig.serverInfoMap.TryAdd(serverDomainName, serverInfo);
                }
                catch (System.Exception e)
                {
                    // On any failure nothing is cached, so the next call asks the server again,
                    // and this call returns null.
                    log.Error("获取服务器信息异常：", e);
                }
                finally
                {
                    // Reader and stream are closed in finally whether reading succeeded or not;
                    // either may still be null if the request itself failed.
                    if (streamReader != null)
                    {
                        streamReader.Close();
                    }
                    if (outStream != null)
                    {
                        outStream.Close();
                    }
                }
            }
            // The result is null on disabled domains and on failure; otherwise it is the cached or
            // freshly fetched policy.
            return serverInfo;
        }

        #endregion
    }
}
