/*
 * Computes a QETag-style fingerprint of a file on disk or of a slice of a byte array. Both
 * overloads run the same steps. Data of at most CHUNK_SIZE is hashed once with SHA-1. Larger data
 * is split into 4 MiB blocks, and the blocks' SHA-1 digests are joined and hashed again. The
 * 20-byte result gets a one-byte prefix and is then url-safe Base64 encoded, so identical bytes
 * give the same fingerprint through either overload. Errors are logged and thrown again, and the
 * stream is closed whether or not hashing succeeds.
 */
using JalviRix.common.fingerprint;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace JalviRix.common.fingerprint.impl
{
    /// <summary>
    /// 文件指纹计算器：七牛的QETag算法，大部分情况下，影响文件指纹的因素更多体现在自身，而不是文件压缩协商的因素
    /// </summary>
    public class HWFileFingerprintCalculator4QiNiuQETag : MarshalByRefObject, IFileFingerprintCalculator
    {
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// 4 * 1024 * 1024 = 4194304 bytes. Data of exactly this size still takes the single-hash
        /// branch, because the test is &lt;=.
        /// </summary>
        private static int CHUNK_SIZE = 1024 * 1024 * 4; //二进制文件专属，非压缩文件不采用

        public string Calculate(String fileFullPath)
        {
            String qETag = "";
            FileStream file = null;
            try
            {
                file = File.OpenRead(fileFullPath);
                long length = file.Length;
                // An empty file also lands in this branch: it allocates a zero-length array and
                // hashes zero bytes, so it still gets a fingerprint.
                if (length <= CHUNK_SIZE)
                {
                    byte[] chunk = new byte[(int)length];
                    file.Read(chunk, 0, (int)length);
                    // The class name is required here, because the local variable sha1 declared on
                    // this line hides the static method of the same name.
                    byte[] sha1 = HWFileFingerprintCalculator4QiNiuQETag.sha1(chunk);
                    int lengthOfSha1 = sha1.Length;
                    // One extra leading byte holds the prefix. 20 digest bytes plus 1 gives 21,
                    // which Base64 encodes to exactly 28 characters with no '=' padding.
                    byte[] newSha1NeedEncoded = new byte[lengthOfSha1 + 1];
                    Array.Copy(sha1, 0, newSha1NeedEncoded, 1, lengthOfSha1);
                    newSha1NeedEncoded[0] = 0x16; //0x16表示hash长度小于4M的数据块的sha1值
                    qETag = urlSafeBase64Encode(newSha1NeedEncoded);
                }
                else
                {
                    // Rounds up. A 10 MiB file gives 10485760 / 4194304 = 2 full blocks plus a 2
                    // MiB remainder, so 3 blocks.
                    int numOfChunks = (int)(length / CHUNK_SIZE); //计算总块数
                    if (length % CHUNK_SIZE != 0)
                    { //大于4M的分块，最后一个如果不满4M，总块数加1

                        numOfChunks++;
                    }
                    // Starts empty, and each block appends its 20-byte digest in block order, so n
                    // blocks leave 20 * n bytes, e.g. 60 for the 10 MiB file.
                    byte[] qETagBytes = new byte[0]; //每个分块连接起来的SHAl1摘要
                    for (int i = 0; i < numOfChunks; i++)
                    {
                        // A fresh 4 MiB buffer is allocated for each block. Only the byte count
                        // that Read reports is copied into realChunk, so the short last block is
                        // hashed at its real size rather than padded with zeros.
                        byte[] chunk = new byte[CHUNK_SIZE];

                        int realLength = file.Read(chunk, 0, CHUNK_SIZE);
                        byte[] realChunk = new byte[realLength];
                        Array.Copy(chunk, 0, realChunk, 0, realLength);

                        byte[] sha1 = HWFileFingerprintCalculator4QiNiuQETag.sha1(realChunk);
                        byte[] temp = new byte[sha1.Length + qETagBytes.Length];

                        Array.Copy(qETagBytes, 0, temp, 0, qETagBytes.Length);
                        Array.Copy(sha1, 0, temp, qETagBytes.Length, sha1.Length);
                        qETagBytes = temp;
                    }

                    // Outside the loop the local sha1 is out of scope, so the unqualified name
                    // reaches the static method. This hashes the joined digests, not the file
                    // data.
                    byte[] sha1ForSplitedFiles = sha1(qETagBytes);

                    byte[] newSha1NeedEncoded = new byte[sha1ForSplitedFiles.Length + 1];

                    Array.Copy(sha1ForSplitedFiles, 0, newSha1NeedEncoded, 1, sha1ForSplitedFiles.Length);

                    newSha1NeedEncoded[0] = 0x96; //0x96表示hash长度大于4M的数据块，先sha1，然后对每块的sha1拼接后的字符串再sha1
                    qETag = urlSafeBase64Encode(newSha1NeedEncoded);
                }
                // Closing here and then setting the variable to null lets the finally block skip a
                // second Close on the success path.
                file.Close();
                file = null;

            }
            catch (Exception e)
            {
                // Logs with the exception attached, then throws the same object again, so the
                // caller sees the failure and gets no fingerprint.
                HWFileFingerprintCalculator4QiNiuQETag.logger.Error("计算骑牛QETag指纹值发生异常：", e);
                throw e;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }
            return qETag;
        }

        /// <summary>
        /// Runs the same algorithm over count bytes of buffer starting at offset, reading from the
        /// caller's array. The result matches the file overload for a file holding those bytes. A
        /// null buffer or an out-of-range offset or count makes the MemoryStream constructor throw,
        /// and that error is logged and rethrown like any other.
        /// </summary>
        public string Calculate(byte[] buffer, int offset, int count)
        {
            String qETag = "";
            System.IO.MemoryStream file = null;
            try
            {
                file = new System.IO.MemoryStream(buffer, offset, count);
                long length = file.Length;
                if (length <= CHUNK_SIZE)
                {
                    byte[] chunk = new byte[(int)length];
                    file.Read(chunk, 0, (int)length);
                    byte[] sha1 = HWFileFingerprintCalculator4QiNiuQETag.sha1(chunk);
                    int lengthOfSha1 = sha1.Length;
                    byte[] newSha1NeedEncoded = new byte[lengthOfSha1 + 1];
                    Array.Copy(sha1, 0, newSha1NeedEncoded, 1, lengthOfSha1);
                    newSha1NeedEncoded[0] = 0x16; //0x16表示hash长度小于4M的数据块的sha1值
                    qETag = urlSafeBase64Encode(newSha1NeedEncoded);
                }
                else
                {
                    int numOfChunks = (int)(length / CHUNK_SIZE); //计算总块数
                    if (length % CHUNK_SIZE != 0)
                    { //大于4M的分块，最后一个如果不满4M，总块数加1

                        numOfChunks++;
                    }
                    byte[] qETagBytes = new byte[0]; //每个分块连接起来的SHAl1摘要
                    for (int i = 0; i < numOfChunks; i++)
                    {
                        byte[] chunk = new byte[CHUNK_SIZE];

                        int realLength = file.Read(chunk, 0, CHUNK_SIZE);
                        byte[] realChunk = new byte[realLength];
                        Array.Copy(chunk, 0, realChunk, 0, realLength);

                        byte[] sha1 = HWFileFingerprintCalculator4QiNiuQETag.sha1(realChunk);
                        byte[] temp = new byte[sha1.Length + qETagBytes.Length];

                        Array.Copy(qETagBytes, 0, temp, 0, qETagBytes.Length);
                        Array.Copy(sha1, 0, temp, qETagBytes.Length, sha1.Length);
                        qETagBytes = temp;
                    }

                    byte[] sha1ForSplitedFiles = sha1(qETagBytes);

                    byte[] newSha1NeedEncoded = new byte[sha1ForSplitedFiles.Length + 1];

                    Array.Copy(sha1ForSplitedFiles, 0, newSha1NeedEncoded, 1, sha1ForSplitedFiles.Length);

                    newSha1NeedEncoded[0] = 0x96; //0x96表示hash长度大于4M的数据块，先sha1，然后对每块的sha1拼接后的字符串再sha1
                    qETag = urlSafeBase64Encode(newSha1NeedEncoded);
                }
                file.Close();
                file = null;

            }
            catch (Exception e)
            {
                HWFileFingerprintCalculator4QiNiuQETag.logger.Error("计算骑牛QETag指纹值发生异常：", e);
                throw e;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }
            return qETag;
        }

        /// <summary>
        /// A new SHA1 instance is created on each call and disposed after it, which avoids sharing
        /// one instance across threads.
        /// </summary>
        private static byte[] sha1(byte[] data)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(data);
            }
        }

        private string urlSafeBase64Encode(byte[] data)
        {
            string encodedString = Convert.ToBase64String(data);
            // Encodes as standard Base64, then swaps '+' for '-' and '/' for '_'. Any '=' padding
            // is left as is.
            return (encodedString.Replace('+', '-')).Replace('/', '_');//换char，解决'+','/'符号要进行url转义
        }

        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it is not released
        /// while a remote caller holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
