/*
 * Compares each fingerprint calculator with hashes built here directly from SHA1 and MD5. These
 * are Qiniu's etag, a lowercase hex MD5 and a Base64 Content-MD5, each taken over a file and over
 * a slice of an array. A missing file is tried too.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JalviRix.common;
using JalviRix.common.fingerprint.impl;
using Xunit;

namespace BackEnd.Tests.JalviRix
{
    public class FingerprintTests
    {
        /// <summary>
        /// Qiniu's etag worked out from its definition: 0x16 + SHA-1 of a file of at most 4 MiB,
        /// else 0x96 + SHA-1 of the blocks' SHA-1s, URL-safe Base64.
        /// </summary>
        internal static string ExpectedETag(byte[] data)
        {
            // The block count rounds up. For 9 MiB + 5 bytes that is (9 MiB + 5 + 4 MiB − 1) / 4
            // MiB = 3 blocks, and the last block holds 1 MiB + 5 bytes.
            const int block = 4 * 1024 * 1024;
            using (SHA1 sha1 = SHA1.Create())
            {
                // A file of exactly 4 MiB still takes the single-hash branch, and an empty file
                // gives the SHA-1 of no bytes.
                byte[] digest = data.Length <= block ? sha1.ComputeHash(data) : sha1.ComputeHash(Enumerable.Range(0, (data.Length + block - 1) / block)
                    .SelectMany(i => sha1.ComputeHash(data, i * block, Math.Min(block, data.Length - i * block))).ToArray());
                byte[] etag = new[] { (byte)(data.Length <= block ? 0x16 : 0x96) }.Concat(digest).ToArray();
                // Only '+' and '/' are swapped, and the '=' padding is kept.
                return Convert.ToBase64String(etag).Replace('+', '-').Replace('/', '_');
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(4 * 1024 * 1024)]
        [InlineData(9 * 1024 * 1024 + 5)]
        public void FingerprintsOfAFileAndOfItsBytesAgree(int size)
        {
            byte[] data = new byte[size];
            // Seeding with the size makes each case's bytes the same on every run.
            new Random(size).NextBytes(data);
            // Three bytes before the data and one after it check that the array overloads read
            // only size bytes starting at offset 3.
            byte[] padded = new byte[] { 1, 2, 3 }.Concat(data).Concat(new byte[] { 4 }).ToArray();
            string path = Path.Combine(Path.GetTempPath(), "jalvirix-fp-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, data);
            try
            {
                byte[] md5 = MD5.Create().ComputeHash(data);
                string hex = BitConverter.ToString(md5).Replace("-", "").ToLowerInvariant();
                string base64 = Convert.ToBase64String(md5);
                string etag = ExpectedETag(data);

                Assert.Equal(etag, QETag.calcETag(path));
                Assert.Equal(etag, new HWFileFingerprintCalculator4QiNiuQETag().Calculate(path));
                Assert.Equal(etag, new HWFileFingerprintCalculator4QiNiuQETag().Calculate(padded, 3, size));
                Assert.Equal(hex, new HWFileFingerprintCalculator4StandardMD5().Calculate(path));
                Assert.Equal(hex, new HWFileFingerprintCalculator4StandardMD5().Calculate(padded, 3, size));
                Assert.Equal(base64, new HWFileFingerprintCalculator4AliyunContentMD5().Calculate(path));
                Assert.Equal(base64, new HWFileFingerprintCalculator4AliyunContentMD5().Calculate(padded, 3, size));

                // Hashes from the stream's position to its end and puts the position back.
                using (MemoryStream stream = new MemoryStream(padded))
                {
                    stream.Position = 3;
                    // Reading from position 3 to the end takes in the trailing byte, so the
                    // expected MD5 covers size + 1 bytes, unlike the calculator calls above.
                    Assert.Equal(Convert.ToBase64String(MD5.Create().ComputeHash(padded, 3, size + 1)), HWFileUtil.CalculateAliyunOSSContentMd5(stream));
                    Assert.Equal(3, stream.Position);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingFileGivesEmptyETagAndCalculatorsThrow()
        {
            string path = Path.Combine(Path.GetTempPath(), "jalvirix-missing-" + Guid.NewGuid().ToString("N"));
            // The same missing path gives an empty etag here, while each calculator throws an
            // IOException or one of its subclasses.
            Assert.Equal("", QETag.calcETag(path));
            Assert.ThrowsAny<IOException>(() => new HWFileFingerprintCalculator4QiNiuQETag().Calculate(path));
            Assert.ThrowsAny<IOException>(() => new HWFileFingerprintCalculator4StandardMD5().Calculate(path));
            Assert.ThrowsAny<IOException>(() => new HWFileFingerprintCalculator4AliyunContentMD5().Calculate(path));
        }
    }
}
