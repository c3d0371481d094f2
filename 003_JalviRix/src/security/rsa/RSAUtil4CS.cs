/*
 * Performs RSA operations with .NET XML-format keys, and converts keys between that XML form and
 * the Base64 DER form handled on the Java side through BouncyCastle. encrypt and decrypt use
 * PKCS#1 v1.5 padding, and sign and verifySign use SHA-1. The Java2DotNet converters parse a
 * PKCS#8 private key or a SubjectPublicKeyInfo public key and write its numbers into XML elements;
 * the DotNet2Java converters read those elements back as unsigned big integers and re-encode them.
 * Failures are logged and thrown again, except in verifySign, which returns false.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace JalviRix.security.rsa
{
    /// <summary>
    /// RSA算法的Java版和.Net版互转
    /// </summary>
    class RSAUtil4CS
    {
        /// <summary>
        /// 日志
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// RSA公钥加密
        /// </summary>
        /// <param name="xmlPublicKey"></param>
        /// <param name="plainText2Encrypt"></param>
        /// <returns></returns>
        protected internal static String encrypt(String xmlPublicKey, String plainText2Encrypt)
        {
            try
            {
                // The key comes from the XML string, so a key in Java Base64 form must go through
                // convertPublicKeyJava2DotNet first.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(xmlPublicKey);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plainText2Encrypt);
                // Passing false selects PKCS#1 v1.5 padding, which caps the input at the key size
                // in bytes minus 11, e.g. 117 UTF-8 bytes for a 1024-bit key.
                string result = Convert.ToBase64String(rsa.Encrypt(bytes, false));
                return result;
            }
            catch (Exception e)
            {
                log.Error("RSA加密异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// RSA私钥解密
        /// </summary>
        /// <param name="xmlPrivateKey"></param>
        /// <param name="base64Text2Decrypt"></param>
        /// <returns></returns>
        protected internal static String decrypt(String xmlPrivateKey, String base64Text2Decrypt)
        {
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(xmlPrivateKey);
                byte[] base64Bytes2Decrypt = Convert.FromBase64String(base64Text2Decrypt);
                // Decryption has to use the same PKCS#1 v1.5 padding (false) that encrypt used,
                // and the XML key must contain the private parts.
                byte[] result = rsa.Decrypt(base64Bytes2Decrypt, false);
                return System.Text.Encoding.UTF8.GetString(result);
            }
            catch (Exception e)
            {
                log.Error("RSA解密异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// RSA私钥签名
        /// </summary>
        /// <param name="xmlPrivateKey"></param>
        /// <param name="plainText2Sign"></param>
        /// <returns></returns>
        protected internal static string sign(String xmlPrivateKey, String plainText2Sign)
        {
            try
            {
                //注意：签名的编码规范要和验签时编码规范一致
                byte[] data = Encoding.UTF8.GetBytes(plainText2Sign);
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSA.FromXmlString(xmlPrivateKey);
                // SignData hashes the UTF-8 bytes with SHA-1 and signs the hash with PKCS#1 v1.5;
                // the result is Base64.
                return Convert.ToBase64String(RSA.SignData(data, new SHA1CryptoServiceProvider()));
            }
            catch(Exception e)
            {
                log.Error("RSA签名异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// 判断签名是否正确
        /// </summary>
        /// <param name="xmlPublicKey"></param>
        /// <param name="plainText2VerifySign"></param>
        /// <param name="base64Sign"></param>
        /// <returns></returns>
        protected internal static bool verifySign(String xmlPublicKey, String plainText2VerifySign, String base64Sign)
        {
            try
            {
                //注意：签名的编码规范要和验签时编码规范一致
                byte[] data = Encoding.UTF8.GetBytes(plainText2VerifySign);
                //注意：验签时keyPair为公钥
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSA.FromXmlString(xmlPublicKey);
                byte[] sign = Convert.FromBase64String(base64Sign);
                // The signature is checked against the same UTF-8 bytes and the same SHA-1 hash
                // used in sign.
                bool success = RSA.VerifyData(data, new SHA1CryptoServiceProvider(), sign);
                return success;
            }
            catch (Exception e)
            {
                log.Error("RSA校验签名异常：", e);
                // Any error, such as bad Base64 or a malformed key, yields false, just as a
                // signature that does not match.
                return false;
            }
        }

        /// <summary>
        /// 获取一个key对，其中的key是xml格式
        /// </summary>
        /// <returns></returns>
        protected internal static KeyValuePair<String, String> createRSAKey4DotNet(int size)
        {
            // size is the key length in bits, e.g. 1024; the returned pair holds the public XML
            // key as Key and the private XML key as Value.
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(size);
            string xmlPublicKey = RSA.ToXmlString(false); //公钥
            string xmlPrivateKey = RSA.ToXmlString(true); //私钥
            return new KeyValuePair<String, String>(xmlPublicKey, xmlPrivateKey);
        }

        /// <summary>
        /// java中存储的key是base64格式的，要转换为xml格式
        /// </summary>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        protected internal static string convertPrivateKeyJava2DotNet(string privateKey)
        {
            // The input must be Base64 of a DER PKCS#8 private key, and the cast needs a key with
            // full CRT parameters.
            RsaPrivateCrtKeyParameters rsa = (RsaPrivateCrtKeyParameters)Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));

            // ToByteArrayUnsigned drops any leading sign byte, because the XML form expects
            // unsigned big-endian values; BouncyCastle's Exponent here is the private exponent, so
            // it fills the D element while PublicExponent fills Exponent.
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>",
                              Convert.ToBase64String(rsa.Modulus.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.PublicExponent.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.P.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.Q.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.DP.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.DQ.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.QInv.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.Exponent.ToByteArrayUnsigned()));
        }

        /// <summary>
        /// xml（.net）中存储的key的base64格式用于转化为Java的格式
        /// </summary>
        /// <param name="xmlPrivateKey"></param>
        /// <returns></returns>
        protected internal static string convertPrivateKeyDotNet2Java(string xmlPrivateKey)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlPrivateKey);
            // BigInteger(1, bytes) reads the bytes as a positive magnitude; each lookup takes the
            // first element with that tag and throws if it is missing.
            BigInteger m = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("Modulus")[0].InnerText)); //模
            BigInteger exp = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("Exponent")[0].InnerText)); //公
            BigInteger d = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("D")[0].InnerText));
            BigInteger p = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("P")[0].InnerText));
            BigInteger q = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("Q")[0].InnerText));
            BigInteger dp = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("DP")[0].InnerText));
            BigInteger dq = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("DQ")[0].InnerText));
            BigInteger qinv = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("InverseQ")[0].InnerText));

            // The rebuilt CRT key is wrapped as a PKCS#8 PrivateKeyInfo and Base64-encoded, which
            // is the input format convertPrivateKeyJava2DotNet reads back.
            string privateKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(new RsaPrivateCrtKeyParameters(m, exp, d, p, q, dp, dq, qinv)).ToAsn1Object().GetEncoded());
            return privateKey;
        }


        /// <summary>
        /// Java中存储的key是base64格式的 转换为.Net中xml格式
        /// </summary>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        protected internal static string convertPublicKeyJava2DotNet(string publicKey)
        {
            // The input must be Base64 of a DER SubjectPublicKeyInfo; for a public key, Exponent
            // is the public exponent.
            RsaKeyParameters rsa = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
                              Convert.ToBase64String(rsa.Modulus.ToByteArrayUnsigned()),
                              Convert.ToBase64String(rsa.Exponent.ToByteArrayUnsigned()));
        }

        /// <summary>
        /// 将.Net中存储的key 转为Java要的格式
        /// </summary>
        /// <param name="xmlPublicKey"></param>
        /// <returns></returns>
        protected internal static string convertPublicKeyDotNet2Java(string xmlPublicKey)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlPublicKey);
            BigInteger m = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("Modulus")[0].InnerText));
            BigInteger exp = new BigInteger(1, Convert.FromBase64String(xmlDoc.DocumentElement.GetElementsByTagName("Exponent")[0].InnerText));
            // false marks these parameters as a public key.
            RsaKeyParameters pub = new RsaKeyParameters(false, m, exp);
            // The output is a Base64 DER SubjectPublicKeyInfo, the same format
            // convertPublicKeyJava2DotNet accepts.
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub).ToAsn1Object().GetDerEncoded());
        }
    }
}
