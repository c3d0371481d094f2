/*
 * Uploads one file of 5 MiB + 7 bytes through HWFileUploadClient to Qiniu and to Aliyun OSS. Each
 * stored object is read back from ResumablePut.StorageRoot or OssClient.StorageRoot. Tokens are
 * built here in each service's format and name the instance's bucket. Dispose deletes that bucket
 * from both roots and from the OSS metadata folder. Recorder captures progress so tests can check
 * the last report and the reports in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Aliyun.OSS;
using JalviRix;
using JalviRix.bean;
using Newtonsoft.Json;
using Qiniu.IO.Resumable;
using Xunit;

namespace BackEnd.Tests.JalviRix
{
    /// <summary>
    /// HWFileUploadClient.upload through the Qiniu and Aliyun OSS stand-ins (stubs/), each test in
    /// a bucket of its own.
    /// </summary>
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// Stores a copy of each report, so the list keeps the values as they were even if the
        /// uploader reports the same object again after changing it.
        /// </summary>
        private class Recorder : IProgress<HWFileUploadProgress>
        {
            public readonly List<HWFileUploadProgress> Reports = new List<HWFileUploadProgress>();

            public void Report(HWFileUploadProgress value)
            {
                Reports.Add(new HWFileUploadProgress { ProgressPercentage = value.ProgressPercentage, IsFinished = value.IsFinished, IsSuccess = value.IsSuccess, Hash = value.Hash });
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test uploads into its own bucket,
        /// and Dispose removes only that bucket.
        /// </summary>
        private readonly string bucket = "bk" + Guid.NewGuid().ToString("N");
        private readonly string file = Path.Combine(Path.GetTempPath(), "jalvirix-up-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The size is over 4 MiB, so the expected etag takes the multi-block form: one 4 MiB block
        /// and one of 1 MiB + 7 bytes.
        /// </summary>
        private readonly byte[] data = new byte[5 * 1024 * 1024 + 7];

        public UploadTests()
        {
            new Random(7).NextBytes(data);
            File.WriteAllBytes(file, data);
        }

        public void Dispose()
        {
            File.Delete(file);
            foreach (string dir in new[] { Path.Combine(ResumablePut.StorageRoot, bucket), Path.Combine(OssClient.StorageRoot, bucket), Path.Combine(OssClient.StorageRoot, ".meta", bucket) })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        private string QiniuToken()
        {
            // The put policy names this bucket as its scope plus a deadline. It is then Base64
            // encoded and made URL-safe with its padding kept.
            string policy = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"scope\":\"" + bucket + "\",\"deadline\":4102444800}"));
            // The encoded policy is the last of three colon-separated parts, and the first two
            // parts are fixed text.
            return "ak:sign:" + policy.Replace('+', '-').Replace('/', '_');
        }

        private string AliyunToken(string key, string cburl = null)
        {
            // bk carries the bucket and fk the only key the upload may use. cbb4url is set only
            // when a callback URL is given.
            string json = JsonConvert.SerializeObject(new { ossep = "oss-cn-hangzhou.aliyuncs.com", akid = "id", aks = "secret", st = "sts", bk = bucket, fk = key, n2ccmd5 = true, cburl, cbb4url = cburl == null ? null : "key=${object}" });
            // Unlike the Qiniu policy, '=' padding is trimmed before '+' and '/' are swapped, and
            // the result is then URL-encoded.
            return HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
        }

        [Fact]
        public void QiniuUploadStoresTheFileAndAnswersItsETag()
        {
            Recorder progress = new Recorder();
            HWFileUploadResult result = HWFileUploadClient.GetInstance().upload("QiNiu", QiniuToken(), "dir/a.bin", file, progress, CancellationToken.None);

            Assert.True(result.success);
            Assert.Equal(FingerprintTests.ExpectedETag(data), result.hash);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(ResumablePut.StorageRoot, bucket, "dir/a.bin")));
            HWFileUploadProgress last = progress.Reports[progress.Reports.Count - 1];
            Assert.True(last.IsFinished && last.IsSuccess);
            Assert.Equal(100, last.ProgressPercentage);
            Assert.Equal(result.hash, last.Hash);
        }

        [Fact]
        public void AliyunUploadStoresTheFileAndAnswersItsContentMd5()
        {
            Recorder progress = new Recorder();
            HWFileUploadResult result = HWFileUploadClient.GetInstance().upload("Aliyun", AliyunToken("dir/b.bin"), "dir/b.bin", file, progress, CancellationToken.None);

            string md5 = Convert.ToBase64String(MD5.Create().ComputeHash(data));
            Assert.True(result.success);
            Assert.Equal(md5, result.hash);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(OssClient.StorageRoot, bucket, "dir/b.bin")));
            // The stored object's metadata, read through a fresh OssClient, carries the same
            // Content-MD5.
            Assert.Equal(md5, new OssClient("oss-cn-hangzhou.aliyuncs.com", "id", "secret", "sts").GetObjectMetadata(bucket, "dir/b.bin").ContentMd5);
            // At least one report lies strictly between 0 and 100, so progress arrives during the
            // transfer and not only at its end.
            Assert.Contains(progress.Reports, r => r.ProgressPercentage > 0 && r.ProgressPercentage < 100);
            HWFileUploadProgress last = progress.Reports[progress.Reports.Count - 1];
            Assert.True(last.IsFinished && last.IsSuccess);
            Assert.Equal(100, last.ProgressPercentage);

            // Another program holds the file open for writing, letting others read it.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // This passes only if the uploader opens the file with sharing that allows an
                // existing writer.
                Assert.True(HWFileUploadClient.GetInstance().upload("Aliyun", AliyunToken("dir/d.bin"), "dir/d.bin", file, null, CancellationToken.None).success);
            }

            // The transfer reaches 100 %, then the callback's POST is refused: the last report is a failure.
            progress = new Recorder();
            // The callback points at port 1 on the loopback address, which refuses the POST after
            // the data is sent, so upload throws.
            Assert.ThrowsAny<Exception>(() => HWFileUploadClient.GetInstance().upload("Aliyun", AliyunToken("dir/c.bin", "http://127.0.0.1:1/cb"), "dir/c.bin", file, progress, CancellationToken.None));
            last = progress.Reports[progress.Reports.Count - 1];
            Assert.True(last.IsFinished && !last.IsSuccess);
        }

        [Theory]
        [InlineData("QiNiu")]
        [InlineData("Aliyun")]
        public void CancelledUploadThrowsAndStoresNothing(string storageType)
        {
            string token = storageType == "QiNiu" ? QiniuToken() : AliyunToken("c.bin");
            Recorder progress = new Recorder();
            // The token is already cancelled, so upload throws and stores nothing. It still sends
            // progress, and the last report is not a success.
            Assert.ThrowsAny<OperationCanceledException>(() => HWFileUploadClient.GetInstance().upload(storageType, token, "c.bin", file, progress, new CancellationToken(true)));

            Assert.False(File.Exists(Path.Combine(storageType == "QiNiu" ? ResumablePut.StorageRoot : OssClient.StorageRoot, bucket, "c.bin")));
            Assert.False(progress.Reports[progress.Reports.Count - 1].IsSuccess);
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            HWFileUploadClient client = HWFileUploadClient.GetInstance();
            // Refused in turn: an empty token, an empty file path, an unknown storage name, and a
            // bare number given as the storage name.
            Assert.ThrowsAny<Exception>(() => client.upload("QiNiu", "", "k", file, null, CancellationToken.None));
            Assert.ThrowsAny<Exception>(() => client.upload("Aliyun", AliyunToken("k"), "k", "", null, CancellationToken.None));
            Assert.ThrowsAny<Exception>(() => client.upload("Dropbox", QiniuToken(), "k", file, null, CancellationToken.None));
            Assert.ThrowsAny<Exception>(() => client.upload("7", QiniuToken(), "k", file, null, CancellationToken.None));
            // Qiniu refuses a put policy that names no bucket: the failure carries its answer.
            Assert.Contains("401", Assert.ThrowsAny<Exception>(() => client.upload("QiNiu", "ak:sign:e30", "k", file, null, CancellationToken.None)).Message);
            // The Aliyun token names the only key it may upload.
            Assert.ThrowsAny<Exception>(() => client.upload("Aliyun", AliyunToken("other"), "k", file, null, CancellationToken.None));
            // None of the refused Aliyun calls left a bucket folder behind.
            Assert.False(Directory.Exists(Path.Combine(OssClient.StorageRoot, bucket)));
        }
    }
}
