/*
 * A file fingerprint calculator that produces the Base64 of a content MD5, for a whole file or for
 * a segment of a byte array. It derives from MarshalByRefObject and its lease never expires, so
 * another AppDomain can keep calling it through a proxy.
 */
using log4net;
using System;

using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace JalviRix.common.fingerprint.impl
{
    /// <summary>
    /// 
    /// 参考：OSS API Content-MD5计算方式：http://help.aliyun.com/document_detail/oss/api-reference/common_headers.html
    /// </summary>
    public class HWFileFingerprintCalculator4AliyunContentMD5 : MarshalByRefObject, IFileFingerprintCalculator
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region IFileFingerprintCalculator 成员

        /// <summary>
        /// 计算文件指纹
        /// </summary>
        /// <param name="fileFullPath"></param>
        /// <returns></returns>
        public string Calculate(string fileFullPath)
        {
            try
            {
                string md5String;
                using (FileStream fs = System.IO.File.Open(fileFullPath, FileMode.Open, FileAccess.Read))
                {
                    md5String = CalculateContentMd5(fs);
                }

                return md5String;
            }
            catch (Exception e)
            {
                // Failures are logged here and then rethrown, so callers still see them.
                logger.Error("计算阿里云OSS内容MD5指纹发生异常：", e);
                throw e;
            }

        }

        /// <summary>
        /// 计算流的fingerprint
        /// </summary>
        public string Calculate(byte[] buffer, int offset, int count)
        {
            // The MemoryStream views the given range of the buffer rather than copying it; its
            // position starts at 0, so exactly count bytes are hashed.
            Stream ms = new MemoryStream(buffer, offset, count);
            return CalculateContentMd5(ms);
        }

        private string CalculateContentMd5(Stream input)
        {
		   using (MD5 hasher = MD5.Create())
			{
                // The position is saved before hashing and restored after it, so the caller's
                // stream is left where it was; the 16 digest bytes become 24 Base64 characters.
                long _oldPosition = input.Position;
                byte[] md5Bin = hasher.ComputeHash(input);
                input.Seek(_oldPosition, SeekOrigin.Begin);

                return Convert.ToBase64String(md5Bin);
            }
        }

        #endregion

		/// <summary>
		/// 工具服务，永不过期
        /// 
        /// 备注：远程对象默认的生命周期为5分钟，超过5分钟没有被访问的话，由系统GC负责将 服务端对应的为远程对象分配的内存空间回收，并切断客户端对应的代理对象的连接
		/// </summary>
		/// <returns></returns>
		public override object InitializeLifetimeService()
		{
			return null;
		}
    }
}
