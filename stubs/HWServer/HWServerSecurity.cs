// Stand-in for the vendor's server: its side of the request/response encryption that the
// client's HWRestExecutor and HWHTTPSecurity speak, and the sealing of sync token codes.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace HWServer
{
    /// <summary>
    /// 服务器端的加解密：自己的RSA密钥对、AES（CBC，密钥即IV）、URL安全的Base64
    /// </summary>
    internal class HWServerSecurity
    {
        public const string REQUEST_URL_PREFIX = "hwapi=";
        public const string REQUEST_BODY_PREFIX = "HWRequestBody";
        public const string RESPONSE_BODY_PREFIX = "HWResponseBody";

        private const string RANDOM_CHARS = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

        private readonly RSACryptoServiceProvider serverRsa = new RSACryptoServiceProvider(1024);

        /// <summary>
        /// 服务器公钥（X.509 SubjectPublicKeyInfo）的URL安全Base64
        /// </summary>
        public string PublicKey4URLSafe { get; private set; }

        public HWServerSecurity()
        {
            RsaKeyParameters publicKey = DotNetUtilities.GetRsaPublicKey(serverRsa.ExportParameters(false));
            PublicKey4URLSafe = ToUrlSafe(Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded()));
        }

        public string DecryptRequestURL(string urlSafeCipher)
        {
            try
            {
                return Encoding.UTF8.GetString(serverRsa.Decrypt(FromUrlSafe(urlSafeCipher), false));
            }
            catch (CryptographicException e)
            {
                throw new HWServerFault("WarnNotice", "无法解密请求的资源：" + e.Message, "400");
            }
        }

        /// <summary>
        /// HWRequestBody + URL安全Base64(RSA(AES密钥)) + "=" + URL安全Base64(AES(JSON))
        /// </summary>
        public string DecryptRequestBody(string body)
        {
            try
            {
                string[] parts = body.Substring(REQUEST_BODY_PREFIX.Length).Split('=');
                string aesKey = Encoding.UTF8.GetString(serverRsa.Decrypt(FromUrlSafe(parts[0]), false));
                return Encoding.UTF8.GetString(Aes(false, aesKey, FromUrlSafe(parts[1]))).TrimEnd('\0', ' ');
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is IndexOutOfRangeException)
            {
                throw new HWServerFault("WarnNotice", "无法解密请求体：" + e.Message, "400");
            }
        }

        /// <summary>
        /// 响应体：HWResponseBody + URL安全Base64(RSA(客户端公钥, AES密钥)) + "=" + URL安全Base64(AES(JSON)) + "#" + URL安全Base64(签名)；
        /// 头：X-S-Public/X-S-Key（服务器公钥的两半，各带一个前缀字符），X-S-RCode（客户端标识#MD5(AES密钥+客户端标识)）
        /// </summary>
        public string EncryptResponseBody(string json, string clientPublicKey4URLSafe, string clientRCode, Dictionary<string, string> headers)
        {
            string aesKey = RandomKey();
            string sealedBody = RESPONSE_BODY_PREFIX + ToUrlSafe(Convert.ToBase64String(RsaEncrypt(FromUrlSafe(clientPublicKey4URLSafe), aesKey)))
                + "=" + ToUrlSafe(Convert.ToBase64String(Aes(true, aesKey, Encoding.UTF8.GetBytes(json))));
            string sign;
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                sign = Convert.ToBase64String(serverRsa.SignData(Encoding.UTF8.GetBytes(sealedBody), sha1));
            }
            int middle = PublicKey4URLSafe.Length / 2;
            headers["X-S-Public"] = "S" + PublicKey4URLSafe.Substring(0, middle);
            headers["X-S-Key"] = "K" + PublicKey4URLSafe.Substring(middle);
            headers["X-S-RCode"] = ToUrlSafe(Convert.ToBase64String(Encoding.UTF8.GetBytes(clientRCode + "#" + Md5Hex(aesKey + clientRCode))));
            return sealedBody + "#" + ToUrlSafe(sign);
        }

        /// <summary>
        /// 同步令牌码：@HWOSSTokenCode: + URL安全Base64(AES(JSON)) + ":" + URL安全Base64(RSA(客户端公钥, AES密钥))
        /// </summary>
        public string SealTokenCode(string json, string clientPublicKeyBase64)
        {
            string aesKey = RandomKey();
            return "@HWOSSTokenCode:" + ToUrlSafe(Convert.ToBase64String(Aes(true, aesKey, Encoding.UTF8.GetBytes(json))))
                + ":" + ToUrlSafe(Convert.ToBase64String(RsaEncrypt(Convert.FromBase64String(clientPublicKeyBase64), aesKey)));
        }

        private static byte[] RsaEncrypt(byte[] subjectPublicKeyInfo, string text)
        {
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(subjectPublicKeyInfo);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() });
                return rsa.Encrypt(Encoding.UTF8.GetBytes(text), false);
            }
        }

        /// <summary>
        /// AES-128-CBC，IV与密钥相同；加密前用空格补齐到16字节的倍数（客户端解密后Trim）
        /// </summary>
        private static byte[] Aes(bool encrypt, string key, byte[] data)
        {
            if (encrypt && data.Length % 16 != 0)
            {
                byte[] padded = new byte[(data.Length / 16 + 1) * 16];
                Buffer.BlockCopy(data, 0, padded, 0, data.Length);
                for (int i = data.Length; i < padded.Length; i++)
                {
                    padded[i] = (byte)' ';
                }
                data = padded;
            }
            using (var aes = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.None })
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(key);
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        private static string RandomKey()
        {
            byte[] random = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(random);
            }
            var key = new StringBuilder();
            foreach (byte b in random)
            {
                key.Append(RANDOM_CHARS[b % RANDOM_CHARS.Length]);
            }
            return key.ToString();
        }

        internal static string Md5Hex(string text)
        {
            return Md5Hex(Encoding.UTF8.GetBytes(text));
        }

        internal static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string ToUrlSafe(string base64)
        {
            return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromUrlSafe(string urlSafe)
        {
            string base64 = urlSafe.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
