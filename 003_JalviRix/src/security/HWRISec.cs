/*
 * Checks an RSA signature over a string with a Java-format public key and reports every failure,
 * whether empty input, a bad key or a mismatch, as false rather than throwing.
 */
using JalviRix.security.rsa;
using log4net;
using System;
using System.Reflection;

namespace JalviRix.security
{
    /// <summary>
    /// 说明：Dalnorix ResponseX-S-RCode Security 类。
    /// </summary>
    public class HWRISec
    {

        //声明logger对象
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 验证签名
        /// </summary>
        /// <param name="pubK4J">公钥</param>
        /// <param name="sr">原文</param>
        /// <param name="b64S">二进制文件经Base64编码后的字符串</param>
        /// <returns>验证成功返回true，验证失败返回false</returns>
        public static bool vs(string pubK4J, string sr, string b64S)
        {
            try
            {
                // Null or empty inputs return false before any key conversion.
                if (string.IsNullOrEmpty(pubK4J) || string.IsNullOrEmpty(sr) || string.IsNullOrEmpty(b64S))
                {
                    log.Debug("无效值～");
                    return false;
                }
                // The Java-format key is converted to .NET form first; b64S is the signature as
                // Base64 text.
                return RSAUtil4CS.verifySign(RSAUtil4CS.convertPublicKeyJava2DotNet(pubK4J), sr, b64S);
            }
            catch (Exception ee)
            {
                // Any exception, such as a malformed key, is logged at debug level and turned into
                // false.
                log.Debug("my god：", ee);
                return false;
            }
        }

    }

}
