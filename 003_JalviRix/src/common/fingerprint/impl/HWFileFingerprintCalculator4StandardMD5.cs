/*
 * Computes a standard MD5 fingerprint as 32 lowercase hex characters, either by streaming a whole
 * file or over a slice of a byte array. The file overload logs any failure and throws it again.
 * The buffer overload has no catch, so its errors reach the caller unlogged. No chunking or prefix
 * is applied, so the result differs in length and format from the QETag calculator's for the same
 * bytes.
 */
using JalviRix.common.fingerprint;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace JalviRix.common.fingerprint.impl
{
    /// <summary>
    /// 文件指纹计算器：《标准》的MD5算法，大部分情况下，影响文件指纹的因素更多体现在自身，而不是文件压缩协商的因素
    /// </summary>
    public class HWFileFingerprintCalculator4StandardMD5 : MarshalByRefObject, IFileFingerprintCalculator
    {
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string Calculate(String fileFullPath)
        {
            try
            {
                // The stream and the provider are closed even if ComputeHash throws.
                byte[] md5Code;
                using (FileStream aFile = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read))
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    md5Code = md5.ComputeHash(aFile);
                }

                StringBuilder strUFileCode = new StringBuilder();
                for (int i = 0; i < md5Code.Length; i++)
                {
                    // Each of the 16 hash bytes becomes two lowercase hex digits, e.g. 0x0A gives
                    // "0a", for 32 characters in all.
                    strUFileCode.Append(md5Code[i].ToString("x2"));

                }
                return strUFileCode.ToString();
            }
            catch (Exception e1)
            {
                HWFileFingerprintCalculator4StandardMD5.logger.Error("计算文件md5发生异常：", e1);
                throw e1;
            }
        }

        public string Calculate(byte[] buffer, int offset, int count)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(buffer, offset, count);
                var sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// A null lease means unlimited lifetime for remoting clients.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
