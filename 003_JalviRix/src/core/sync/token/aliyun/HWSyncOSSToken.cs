/*
 * Defines the OSS credential tokens used for downloads and uploads, and a utility that turns an
 * encrypted token code into one. On first use the utility creates a 2048-bit RSA key pair in .NET
 * XML form and also keeps Java-form copies. A token code carries an RSA-encrypted AES key and an
 * AES-encrypted JSON body. Decode splits the code, recovers the AES key with the private XML key,
 * decrypts the body and deserializes it into the download or upload token type. CombineFileKey
 * builds object keys from path parts.
 */
using JalviRix.common;
using JalviRix.security.aes;
using JalviRix.security.rsa;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JalviRix.core.sync.token.aliyun
{
    /// <summary>
    /// OSS客户端令牌
    /// <para>用于下载文件</para>
    /// </summary>
    internal class HWSyncOSSToken
    {
        /// <summary>
        /// OSS endpoint
        /// </summary>
        public string ossep { get; set; }

        /// <summary>
        /// OSS bucket domain
        /// </summary>
        public string ossbd { get; set; }

        /// <summary>
        /// OSS user-custom domain
        /// </summary>
        public string ossucd { get; set; }

        /// <summary>
        /// 临时授权码 accessKeyId
        /// </summary>
        public string akid { get; set; }

        /// <summary>
        /// 临时授权码 accessKeySecret
        /// </summary>
        public string aks { get; set; }

        /// <summary>
        /// 临时授权码 securityToken
        /// </summary>
        public string st { get; set; }

        /// <summary>
        /// 云存储的bucket
        /// </summary>
        public string bk { get; set; }

        /// <summary>
        /// 文件存储的根file key
        /// </summary>
        public string rootKey { get; set; }
    }

    /// <summary>
    /// 令牌上传令牌
    /// </summary>
    internal class HWSyncOSSToken4Upload : HWSyncOSSToken
    {
        /// <summary>
        /// OSS的上传回调URL
        /// </summary>
        public string cburl { get; set; }

        /// <summary>
        /// OSS的B4上传回调URL
        /// </summary>
        public string cbb4url { get; set; }
        /// 上传回调附加的参数
        /// 用户自定义的回调附加参数，参数中可以使用OSS定义的变量，OSS会在处理回调请求时进行变量替换。
        /// OSS提供的内置的变量可以参考回调参数（https://help.aliyun.com/document_detail/31989.html#section-g9b-5ki-419）。
        /// 例如："callbackBody":"my_params=${x:my_params}"
        /// 表示回调参数里包含my_params变量，值为my_params。
        /// 自定义变量使用：
        /// 变量格式为${x:my_params}，必须以x:为前缀进行匹配
        /// 变量名不能包含${，}和,
        /// 变量替换后含有特殊字符的参数值，需要使用Base64编码
        public Dictionary<string, string> userMetadatas { get; set; }
    }

    /// <summary>
    /// OSS TOKEN工具
    /// </summary>
    internal class HWSyncOSSTokenUtil
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 客户端的XML密钥对的公钥
        /// </summary>
        protected internal static string ClientXmlPublicKey { get; set; }

        /// <summary>
        /// 客户端的XML密钥对的私钥
        /// </summary>
        protected internal static string ClientXmlPrivateKey { get; set; }

        /// <summary>
        /// 客户端的Java密钥对的公钥
        /// </summary>
        protected internal static string ClientPublicKey { get; set; }

        /// <summary>
        /// 客户端的Java密钥对的私钥
        /// </summary>
        protected internal static string ClientPrivateKey { get; set; }

        /// <summary>
        /// This runs once per process before any member is first used. Every token code decoded
        /// here must therefore have been encrypted with this process's public key; codes made for a
        /// key pair from another run cannot be opened.
        /// </summary>
        static HWSyncOSSTokenUtil()
        {
            KeyValuePair<string, string> kv = RSAUtil4CS.createRSAKey4DotNet(2048);
            HWSyncOSSTokenUtil.ClientXmlPublicKey = kv.Key;
            HWSyncOSSTokenUtil.ClientXmlPrivateKey = kv.Value;

            // The Java-form copies encode the same key pair; only the XML private key is used for
            // decryption in this class.
            HWSyncOSSTokenUtil.ClientPublicKey = RSAUtil4CS.convertPublicKeyDotNet2Java(HWSyncOSSTokenUtil.ClientXmlPublicKey);
            HWSyncOSSTokenUtil.ClientPrivateKey = RSAUtil4CS.convertPrivateKeyDotNet2Java(HWSyncOSSTokenUtil.ClientXmlPrivateKey);
        }

        /// <summary>
        /// 解码
        /// </summary>
        /// <param name="ossTokenCode">OSS令牌</param>
        /// <param name="token">令牌码</param>
        /// <param name="msg">解密结果描述</param>
        /// <returns>操作结果</returns>
        protected internal static bool Decode(string ossTokenCode, out HWSyncOSSToken token, out string msg)
        {
            token = null;
            msg = "";

            string json;
            // On a parse failure msg already carries the reason, and token stays null.
            if (!ParseHWOSSTokenCode2Json(ossTokenCode, out json, out msg))
            {
                return false;
            }

            // Deserialization runs outside any try block, so malformed JSON throws to the caller
            // instead of returning false.
            token = HWJsonUtil.Deserialize<HWSyncOSSToken>(json);
            return true;
        }

        /// <summary>
        /// 解码
        /// </summary>
        /// <param name="ossTokenCode4Upload">OSS令牌</param>
        /// <param name="token">令牌</param>
        /// <param name="msg">解密结果描述</param>
        /// <returns>操作结果</returns>
        protected internal static bool Decode(string ossTokenCode4Upload, out HWSyncOSSToken4Upload token, out string msg)
        {
            token = null;
            msg = "";

            string json;
            if (!ParseHWOSSTokenCode2Json(ossTokenCode4Upload, out json, out msg))
            {
                return false;
            }

            // This follows the same flow as the download overload, with only the target type
            // changed. The caller picks an overload by the type of its out variable.
            token = HWJsonUtil.Deserialize<HWSyncOSSToken4Upload>(json);
            return true;
        }

        /// <summary>
        /// 组装文件Key
        /// <para>修改原因：去掉生成文件key的文件名MD5部分，在文件java端会进行blake3 hash</para>
        /// </summary>
        /// <param name="rootKey">文件的rootKey【完整路径，包含md5，如：root/962374/7af//md5/】</param>
        /// <param name="subKey">子key【如：7af//md5/sha1.rws】</param>
        /// <returns>文件Key【如：root/962374/7af//md5/7af//md5/sha1.rws】</returns>
        protected internal static string CombineFileKey(string rootKey, params string[] subKey)
        {
            // Every "/" and "\" is removed, not just trimmed, so rootKey "root/962374/7af//md5/"
            // becomes "root9623747afmd5".
            rootKey = rootKey.Replace("/", "").Replace("\\", "");

            if (subKey != null && subKey.Length > 0)
            {
                // Each cleaned part is appended after a single "/", so subKey "7af//md5/sha1.rws"
                // gives "root9623747afmd5/7afmd5sha1.rws". A null or empty subKey array returns
                // the cleaned rootKey alone; a null rootKey or a null element throws.
                for (int i = 0; i < subKey.Length; i++)
                {
                    string sk = subKey[i].Replace("/", "").Replace("\\", "");
                    rootKey = rootKey + "/" + sk;
                }
            }

            return rootKey;
        }

        /// <summary>
        /// 转换OSS令牌码到json字符串
        /// </summary>
        /// <param name="ossTokenCode">OSS令牌</param>
        /// <param name="json">json字符串</param>
        /// <param name="msg">描述</param>
        /// <returns>操作结果</returns>
        private static bool ParseHWOSSTokenCode2Json(string ossTokenCode, out string json, out string msg)
        {
            bool success = false;
            json = "";
            msg = "";
            try
            {
                if (string.IsNullOrEmpty(ossTokenCode))
                {
                    success = false;
                    msg = "令牌码不能为空";
                    return success;
                }

                // Both separator characters are ':', so this splits on single colons, and
                // RemoveEmptyEntries also collapses "::". Both "@HWOSSTokenCode::A::B" and
                // "@HWOSSTokenCode:A:B" give three parts: the tag, the AES-encrypted body A and
                // the RSA-encrypted key B.
                string[] tmp = ossTokenCode.Split(new char[] { ':', ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (tmp.Length != 3)
                {
                    success = false;
                    msg = "令牌码格式不对！";
                    return success;
                }
                // The tag comparison is exact and case-sensitive.
                if (!tmp[0].Equals("@HWOSSTokenCode"))
                {
                    success = false;
                    msg = "令牌码不正确！";
                    return success;
                }

                // Both encrypted parts arrive as URL-safe Base64 and are converted to standard
                // Base64 before decrypting. The key part is opened with this process's private XML
                // key.
                string aesKeyPlainText = RSAUtil4CS.decrypt(HWSyncOSSTokenUtil.ClientXmlPrivateKey, URLSafeBase64Util.decodeBase64SafeUrl2Base64String(tmp[2]));
                // The decrypted key must be exactly 16 characters long; an empty result or any
                // other length stops here with false.
                if (string.IsNullOrEmpty(aesKeyPlainText) || aesKeyPlainText.Length != 16)
                {
                    success = false;
                    msg = "AES加密key长度必须是16字节！";
                    return success;
                }

                // The decrypted body is the token JSON handed back through json.
                json = AESUitl4CS.decrypt(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(tmp[1]), aesKeyPlainText, aesKeyPlainText);

                msg = "success";
                success = true;
            }
            catch (Exception e)
            {
                // RSA, Base64 or AES failures land here and return false with the exception
                // message, leaving json empty.
                success = false;
                msg = e.Message;
                logger.Error("转换Nordwin OSS令牌码到json字符串发生异常：", e);
            }
            return success;

        }

        /// <summary>
        /// Builds a download token from fixed literal values, without any decoding or key use.
        /// </summary>
        private static HWSyncOSSToken MakeTestSyncOSSToken()
        {
            return new HWSyncOSSToken()
            {
                akid = "YOUR_ACCESS_KEY_ID",
                aks = "YOUR_ACCESS_KEY_SECRET",
                st = "YOUR_SECURITY_TOKEN",
                bk = "nordwin-bucket",
                ossbd = "https://files.nordwin.example",
                ossep = "oss-cn-hangzhou.aliyuncs.com",
                ossucd = "http://cdn.nordwin.example",
                rootKey = "testroot20200617",
            };
        }

        /// <summary>
        /// This is the upload counterpart, with empty callback URLs and no user metadata.
        /// </summary>
        private static HWSyncOSSToken4Upload MakeSyncOSSToken4Upload()
        {
            return new HWSyncOSSToken4Upload()
            {
                akid = "YOUR_ACCESS_KEY_ID",
                aks = "YOUR_ACCESS_KEY_SECRET",
                st = "YOUR_SECURITY_TOKEN",
                bk = "nordwin-bucket",
                ossbd = "https://files.nordwin.example",
                ossep = "oss-cn-hangzhou.aliyuncs.com",
                ossucd = "http://cdn.nordwin.example",
                rootKey = "testroot20200617",
                cbb4url = "",
                cburl = "",
                userMetadatas = null
            };
        }
    }
}
