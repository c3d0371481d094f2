// Stand-in for the request, result and metadata types of the Aliyun OSS SDK (Aliyun.OSS.SDK),
// which no registry here serves; OssClient in this folder does the storage work.
using System;
using System.Collections.Generic;
using System.IO;

namespace Aliyun.OSS
{
    public enum CannedAccessControlList
    {
        Private,
        PublicRead,
        PublicReadWrite,
        Default
    }

    public class ObjectMetadata
    {
        /// <summary>
        /// In this stub, ContentMd5, ContentLength and ETag are plain properties kept apart from
        /// HttpMetadata. In the SDK they are read from and written to the same header map, so here
        /// setting them adds no header, and AddHeader does not change them.
        /// </summary>
        public string ContentMd5 { get; set; }

        public long ContentLength { get; set; }

        public string ETag { get; set; }

        public IDictionary<string, string> UserMetadata { get; } = new Dictionary<string, string>();

        public IDictionary<string, string> HttpMetadata { get; } = new Dictionary<string, string>();

        public void AddHeader(string key, string value)
        {
            HttpMetadata[key] = value;
        }
    }

    public class PutObjectRequest
    {
        public PutObjectRequest(string bucketName, string key, Stream content, ObjectMetadata metadata)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
            Metadata = metadata;
        }

        public string BucketName { get; private set; }
        public string Key { get; private set; }
        public Stream Content { get; private set; }
        public ObjectMetadata Metadata { get; private set; }
        public EventHandler<StreamTransferProgressArgs> StreamTransferProgress { get; set; }
    }

    public class PutObjectResult
    {
        public string ETag { get; internal set; }

        /// <summary>
        /// The callback server's reply when a callback header was set, otherwise null.
        /// </summary>
        public Stream ResponseStream { get; internal set; }
    }

    public class GetObjectRequest
    {
        public GetObjectRequest(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        public string BucketName { get; private set; }
        public string Key { get; private set; }
        public EventHandler<StreamTransferProgressArgs> StreamTransferProgress { get; set; }
    }

    public class OssObject
    {
        public string BucketName { get; internal set; }
        public string Key { get; internal set; }
        public Stream Content { get; internal set; }
    }

    public class OssSymlink
    {
        /// <summary>
        /// The target key, URL-encoded.
        /// </summary>
        public string Target { get; internal set; }
    }

    public class StreamTransferProgressArgs : EventArgs
    {
        public StreamTransferProgressArgs(long incrementTransferred, long transferredBytes, long totalBytes)
        {
            IncrementTransferred = incrementTransferred;
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }

        public long IncrementTransferred { get; private set; }
        public long TransferredBytes { get; private set; }
        public long TotalBytes { get; private set; }

        public int PercentDone
        {
            get { return TotalBytes == 0 ? 100 : (int)(TransferredBytes * 100 / TotalBytes); }
        }
    }
}
