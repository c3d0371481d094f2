// Stand-in for the Qiniu SDK's resumable upload (Qiniu.IO.Resumable), which no registry here
// serves. PutFile stores the file block by block in <root>/<bucket>/<key>, where the root is the
// folder that the QINIU_STUB_ROOT environment variable names (default: qiniu-stub under the temp
// folder) and the bucket is the scope of the upload token's put policy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qiniu.RPC;
using Qiniu.Util;

namespace Qiniu.IO.Resumable
{
    public class Settings
    {
        public Settings(int chunkSize, int tryTimes)
        {
            ChunkSize = chunkSize;
            TryTimes = tryTimes;
        }

        public int ChunkSize { get; set; }

        public int TryTimes { get; set; }
    }

    public class PutNotifyEvent : EventArgs
    {
        public PutNotifyEvent(int blkIdx, int blkSize)
        {
            BlkIdx = blkIdx;
            BlkSize = blkSize;
        }

        public int BlkIdx { get; private set; }

        public int BlkSize { get; private set; }
    }

    public class PutNotifyErrorEvent : EventArgs
    {
        public PutNotifyErrorEvent(int blkIdx, string error)
        {
            BlkIdx = blkIdx;
            Error = error;
        }

        public int BlkIdx { get; private set; }

        public string Error { get; private set; }
    }

    public class ResumablePutExtra
    {
        public event EventHandler<PutNotifyEvent> Notify;

        public event EventHandler<PutNotifyErrorEvent> NotifyErr;

        internal void OnNotify(PutNotifyEvent e)
        {
            if (Notify != null) Notify(this, e);
        }

        internal void OnNotifyErr(PutNotifyErrorEvent e)
        {
            if (NotifyErr != null) NotifyErr(this, e);
        }
    }

    public class ResumablePut
    {
        /// <summary>
        /// Qiniu's block size; the etag hashes the file in blocks of this size.
        /// </summary>
        private const int BlockSize = 4 * 1024 * 1024;

        /// <summary>
        /// ChunkSize and TryTimes are stored but never read: the file is always copied in 4 MB
        /// blocks with no retry, whereas the Qiniu SDK uploads in chunks of ChunkSize and retries a
        /// failed chunk up to TryTimes times.
        /// </summary>
        private readonly Settings settings;
        private readonly ResumablePutExtra extra;

        public ResumablePut(Settings settings, ResumablePutExtra extra)
        {
            this.settings = settings;
            this.extra = extra ?? new ResumablePutExtra();
        }

        /// <summary>
        /// Raised after each block with the fraction (0..1) of the file stored. An exception
        /// thrown by the handler ends PutFile.
        /// </summary>
        public event Action<float> Progress;

        public event EventHandler<CallRet> PutFinished;

        public static string StorageRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("QINIU_STUB_ROOT");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "qiniu-stub") : root;
            }
        }

        public CallRet PutFile(string upToken, string localFile, string key)
        {
            string bucket;
            try
            {
                // accessKey:sign:urlsafe-base64(put policy JSON); scope is "bucket" or "bucket:key".
                string[] parts = upToken.Split(':');
                if (parts.Length != 3)
                {
                    throw new FormatException("not accessKey:sign:policy");
                }
                // Only the policy's scope is read. The access key and signature are never checked,
                // whereas the Qiniu service rejects an upload whose token signature does not
                // match.
                string scope = (string)JObject.Parse(Encoding.UTF8.GetString(Base64URLSafe.Decode(parts[2])))["scope"];
                bucket = scope.Split(':')[0];
                if (string.IsNullOrEmpty(key) && scope.Contains(":"))
                {
                    key = scope.Substring(bucket.Length + 1);
                }
                if (bucket.Length == 0 || string.IsNullOrEmpty(key))
                {
                    throw new FormatException("no bucket or key in the put policy");
                }
            }
            catch (Exception e)
            {
                return Finish(new CallRet(HttpStatusCode.Unauthorized, new Exception("invalid upload token: " + e.Message, e)));
            }

            string target = Path.Combine(StorageRoot, bucket, key);
            string part = target + "." + Guid.NewGuid().ToString("N") + ".part";
            List<byte[]> blockHashes = new List<byte[]>();
            int blockIndex = 0;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (SHA1 sha1 = SHA1.Create())
                using (FileStream input = File.OpenRead(localFile))
                using (FileStream output = File.Create(part))
                {
                    long total = input.Length;
                    byte[] block = new byte[BlockSize];
                    int read;
                    while ((read = ReadBlock(input, block)) > 0)
                    {
                        output.Write(block, 0, read);
                        blockHashes.Add(sha1.ComputeHash(block, 0, read));
                        extra.OnNotify(new PutNotifyEvent(blockIndex++, read));
                        if (Progress != null) Progress((float)output.Length / total);
                    }
                    if (blockHashes.Count == 0)
                    {
                        blockHashes.Add(sha1.ComputeHash(new byte[0]));
                    }
                }
                File.Delete(target);
                File.Move(part, target);
            }
            catch (IOException e)
            {
                extra.OnNotifyErr(new PutNotifyErrorEvent(blockIndex, e.Message));
                return Finish(new CallRet(HttpStatusCode.InternalServerError, e));
            }
            finally
            {
                File.Delete(part);
            }
            string hash = ETag(blockHashes);
            return Finish(new CallRet(HttpStatusCode.OK, JsonConvert.SerializeObject(new { hash = hash, key = key })));
        }

        private CallRet Finish(CallRet ret)
        {
            if (PutFinished != null) PutFinished(this, ret);
            return ret;
        }

        private static int ReadBlock(Stream input, byte[] block)
        {
            int filled = 0, read;
            while (filled < block.Length && (read = input.Read(block, filled, block.Length - filled)) > 0)
            {
                filled += read;
            }
            return filled;
        }

        /// <summary>
        /// Qiniu's etag: 0x16 and the SHA-1 of a one-block file, or 0x96 and the SHA-1 of the
        /// blocks' SHA-1s, URL-safe Base64.
        /// </summary>
        private static string ETag(List<byte[]> blockHashes)
        {
            byte[] digest = blockHashes[0];
            byte prefix = 0x16;
            if (blockHashes.Count > 1)
            {
                MemoryStream all = new MemoryStream();
                foreach (byte[] blockHash in blockHashes)
                {
                    all.Write(blockHash, 0, blockHash.Length);
                }
                using (SHA1 sha1 = SHA1.Create())
                {
                    digest = sha1.ComputeHash(all.ToArray());
                }
                prefix = 0x96;
            }
            byte[] etag = new byte[digest.Length + 1];
            etag[0] = prefix;
            Array.Copy(digest, 0, etag, 1, digest.Length);
            return Base64URLSafe.Encode(etag);
        }
    }
}
