/*
 * Encrypts and decrypts UTF-8 text with AES in CBC mode, using zero padding and a 16-character key
 * and IV, and builds random 16-character strings. encrypt returns Base64 and decrypt takes Base64,
 * so the output of one feeds straight into the other when the same key and IV are used. Both check
 * the key and IV lengths first, and both log any failure and then throw it again.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace JalviRix.security.aes
{
    /// <summary>
    /// AES加解密工具类
    /// </summary>
    class AESUitl4CS
    {
        /// <summary>
        /// 日志
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);        

        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="plainText2Encrypt"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        protected internal static string encrypt(string plainText2Encrypt, String key, String iv)
        {
            try
            {
                // The check counts characters; an ASCII key and IV each encode to exactly 16
                // bytes, which gives AES-128.
                if (key == null || key.Length != 16 || iv == null || iv.Length != 16)
                {
                    throw new Exception("key/iv长度必须为16！");
                }
                byte[] _key = Encoding.UTF8.GetBytes(key);
                byte[] _iv = Encoding.UTF8.GetBytes(iv);
                byte[] toEncryptArray = Encoding.UTF8.GetBytes(plainText2Encrypt);

                RijndaelManaged rDel = new RijndaelManaged();
                rDel.Key = _key;
                rDel.IV = _iv;
                rDel.Mode = CipherMode.CBC;
                // Zero padding fills the plaintext with zero bytes up to a multiple of 16, e.g.
                // "Test String" (11 bytes) becomes one 16-byte block, which is 24 Base64
                // characters.
                rDel.Padding = PaddingMode.Zeros;

                ICryptoTransform cTransform = rDel.CreateEncryptor();
                // The whole input is encrypted in one TransformFinalBlock call, with no streaming.
                byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
            catch (Exception e)
            {
                log.Error("AES加密异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="base64Text2Decrypt"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        protected internal static string decrypt(string base64Text2Decrypt, String key, String iv)
        {
            try
            {
                if (key == null || key.Length != 16 || iv == null || iv.Length != 16)
                {
                    throw new Exception("key/iv长度必须为16！");
                }
                byte[] _key = Encoding.UTF8.GetBytes(key);
                byte[] _iv = Encoding.UTF8.GetBytes(iv);
                // The input must be valid Base64, and its decoded length should be a whole number
                // of 16-byte blocks.
                byte[] toDecryptArray = Convert.FromBase64String(base64Text2Decrypt);

                RijndaelManaged rDel = new RijndaelManaged();
                rDel.Key = _key;
                rDel.IV = _iv;
                rDel.Mode = CipherMode.CBC;
                rDel.Padding = PaddingMode.Zeros;

                ICryptoTransform cTransform = rDel.CreateDecryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
                //去掉加密时补齐到16字节倍数的0
                return Encoding.UTF8.GetString(resultArray).TrimEnd('\0');
            }
            catch (Exception e)
            {
                log.Error("AES解密异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// 获取16字节长度的随机字符串
        /// </summary>
        /// <returns></returns>
        protected internal static string getRandom16LengthString()
        {
            int Length = 16;
            byte[] rb = new byte[Length];
            // The bytes come from the cryptographic random generator, not from System.Random.
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(rb);
            // result starts as null, but concatenating a string to null treats null as empty, so
            // the loop returns exactly 16 characters.
            String result = null;
            string pattern = @"ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnoprstuvwxyz0123456789@*$%&";
            for (int i = 0; i < Length; i++)
            {
                // Each random byte is reduced modulo the 65-character pattern, e.g. byte 200 gives
                // 200 % 65 = 5, which picks 'F'.
                result += pattern.Substring(rb[i] % pattern.Length, 1);
            }
            return result;
        }

        /// <summary>
        /// 手动测试AES加解密功能
        /// 为保证.Net与Java端AES加解密结果的一致性，务必使用相同的key，iv，且加密模式Cipher.getInstance("AES/CBC/NoPadding")，即不适用填充
        /// </summary>
        protected internal static void test()
        {
            // Prints the encryption of a sample string and the decryption of a fixed Base64
            // sample, then blocks on Console.Read until input arrives.
            Console.WriteLine(encrypt("Test String", "1234567812345678", "1234567812345678"));
            Console.WriteLine(decrypt("2fbwW9+8vPId2/foafZq6Q==", "1234567812345678", "1234567812345678"));
            Console.Read();
        }
    }
}
