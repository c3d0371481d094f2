/*
 * Computes a content tag for a file from SHA-1 digests and returns it as URL-safe Base64, keeping
 * any '=' padding. Files up to 4 MiB are hashed in one piece. Larger files are read in 4 MiB
 * chunks, and the per-chunk SHA-1s are concatenated and hashed again. A one-byte prefix, different
 * in the two cases, goes before the 20-byte digest. A path that does not exist gives an empty
 * string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace JalviRix.common
{
    public class QETag
    {
        /// <summary>
        /// 4 MiB; the comparison is inclusive, so a file of exactly this size takes the single-hash
        /// path.
        /// </summary>
        private static int CHUNK_SIZE = 1024 * 1024 * 4; 

        private static byte[] sha1(byte[] data)
        {
            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                return sha1.ComputeHash(data);
            }
        }

        private static string urlSafeBase64Encode(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');
        }

        public static string calcETag(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return "";
            }
            string etag = "";
            FileStream reader = null;
            try
            {
                reader = File.OpenRead(filePath);
                long length = reader.Length;
                if (length <= CHUNK_SIZE)
                {
                    // An empty file also lands here and hashes a zero-length array.
                    byte[] fileData = new byte[(int)length];
                    reader.Read(fileData, 0, (int)length);

                    byte[] hash = sha1(fileData);
                    int hashLen = hash.Length;

                    byte[] sha1Data = new byte[hashLen + 1];
                    Array.Copy(hash, 0, sha1Data, 1, hashLen);
                    sha1Data[0] = 0x16;

                    etag = urlSafeBase64Encode(sha1Data);
                }
                else
                {
                    // Ceiling division: a 10 MiB file gives 2 full chunks plus a remainder, so 3
                    // chunks and a 60-byte buffer of digests.
                    int chunkNumber = (int)(length / CHUNK_SIZE);
                    if (length % CHUNK_SIZE != 0)
                    {
                        chunkNumber += 1;
                    }

                    byte[] sha1Buf = new byte[0];
                    for (int i = 0; i < chunkNumber; i++)
                    {
                        byte[] chunkData = new byte[CHUNK_SIZE];
                        // The final chunk is usually short, so only the bytes actually read are
                        // copied out and hashed.
                        int readLength = reader.Read(chunkData, 0, CHUNK_SIZE);
                        byte[] chunkValidData = new byte[readLength];
                        Array.Copy(chunkData, 0, chunkValidData, 0, readLength);

                        byte[] chunkSha1 = sha1(chunkValidData);

                        byte[] newSha1Buf = new byte[chunkSha1.Length + sha1Buf.Length];
                        Array.Copy(sha1Buf, 0, newSha1Buf, 0, sha1Buf.Length);
                        Array.Copy(chunkSha1, 0, newSha1Buf, sha1Buf.Length, chunkSha1.Length);
                        sha1Buf = newSha1Buf;
                    }
                    byte[] finalHash = sha1(sha1Buf);
                    byte[] finalSha1Data = new byte[finalHash.Length + 1];
                    Array.Copy(finalHash, 0, finalSha1Data, 1, finalHash.Length);
                    finalSha1Data[0] = 0x96;

                    // The prefix plus the 20-byte digest makes 21 bytes, which always encodes to
                    // 28 characters with no padding.
                    etag = urlSafeBase64Encode(finalSha1Data);
                }
                reader.Close();
                reader = null;
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            return etag;
        }
    }
}
