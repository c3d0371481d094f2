/*
 * Stores and fetches file-sync data in Aliyun OSS. Each public method decodes a token string to
 * get the endpoint, temporary credentials, bucket and root key, then builds a new OssClient for
 * that one call. Server file versions are JSON objects stored under sfv/v{version}.rws, and chunks
 * are stored under fc/idx{idx}/v{v}.rws. A symlink named sfvlr.rws points at the newest version,
 * and attachments go under the attachment relative root. Uploads first compare the stored object's
 * Content-MD5 with the local one and skip the transfer when they match. Transfers feed
 * ReportOSSProgress, which adds up bytes in the caller's HWSyncFileSumInfo and honours
 * cancellation. Every method catches its own exceptions and returns a false flag with the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using System.Threading;

using Aliyun.OSS;
using Aliyun.OSS.Common;
using Aliyun.OSS.Util;

using log4net;
using log4net.Config;

using JalviRix.common;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.constant;
using JalviRix.core.sync.token.aliyun;
using JalviRix.bean;
using JalviRix.core.common;

namespace JalviRix.core.sync.dao.server.impl
{
    /// <summary>
    /// Implements IHWServerFileStorageDao and keeps no per-instance state, so calls are independent
    /// of each other except for the HWSyncFileSumInfo object a caller may pass into several of
    /// them.
    /// </summary>
    class HWServerFileStorageDao4Aliyun : IHWServerFileStorageDao
    {

        /// <summary>
        /// One logger shared by all instances, named after this class through reflection on the
        /// declaring type.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Reads the latest-version symlink and turns it into a reference holding the decoded
        /// target key, the version number parsed from the target's file name, a fingerprint
        /// calculator name and the target's Content-MD5. Returns true with a null reference when
        /// the link does not exist yet, so callers must read "success but null" as "no version
        /// stored". Returns false when the token does not decode, when the metadata lookup fails,
        /// or on any exception.
        /// </summary>
        public bool GetServerFileVersionLatestReference(string tokenCode, bool isCDNEnabled, out HWServerFileVersionLatestReference serverFileVersionLatestReference, out string msg)
        {
            HWSyncOSSToken token = null;
            serverFileVersionLatestReference = null;
            msg = "";
            bool isSuccess = false;
            try
            {
                // On failure Decode fills msg, and that text is what the caller receives through
                // the else branch.
                if (HWSyncOSSTokenUtil.Decode(tokenCode, out token, out msg))
                {

                    //从Token中提取必要参数信息
                    string ossep = token.ossep;
                    string accessKeyId = token.akid;
                    string accessKeySecret = token.aks;
                    string securityToken = token.st;
                    string bucketName = token.bk;
                    // The link key depends only on the root key, so every client sharing a root
                    // key reads and overwrites the same link.
                    string serverFileVersionLatestReferenceKey = HWSyncOSSTokenUtil.CombineFileKey(token.rootKey, new string[] { "sfvlr.rws" });

                    // Throws on a suspicious endpoint; the outer catch turns that into a false
                    // result with the exception text.
                    CheckOSSEndPoint(ossep);
                    OssClient client = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration());
                    logger.Debug("阿里云实现【GetServerFileVersionLatestReference】使用的【endpoint】为：" + ossep);

                    // A missing link is not an error here: the method returns success and leaves
                    // the reference null.
                    if (!client.DoesObjectExist(bucketName, serverFileVersionLatestReferenceKey))
                    {
                        isSuccess = true;
                        serverFileVersionLatestReference = null;
                        return isSuccess;
                    }
                    OssSymlink latestReferenceSymlink = client.GetSymlink(bucketName, serverFileVersionLatestReferenceKey);

                    serverFileVersionLatestReference = new HWServerFileVersionLatestReference();

                    string symlinkTargetKey = latestReferenceSymlink.Target;

                    symlinkTargetKey = HttpUtility.UrlDecode(symlinkTargetKey, Encoding.UTF8);//阿里云会对目标Key进行URL编码，返回到客户端，客户端需要自主解码。

                    serverFileVersionLatestReference.targetKey = symlinkTargetKey;

                    long newVersion = 0;
                    //解析symlink的目标key里的版本号
                    string[] targetKeyParts = symlinkTargetKey.Split(new char[] { '/' });
                    int index = targetKeyParts.Length;
                    // Takes the last '/'-separated segment, cuts it at the first '.', and drops
                    // the first character. For example, a target ending in "/v12.rws" gives
                    // "v12.rws", then "v12", then "12", which is version 12. A segment that does
                    // not match this shape makes Substring or long.Parse throw, and the outer
                    // catch reports failure.
                    newVersion = long.Parse(targetKeyParts[index - 1].Split(new char[] { '.' })[0].Substring(1));
                    serverFileVersionLatestReference.version = newVersion;
                    // The calculator is named as text so the caller can pick the fingerprint
                    // algorithm that matches the Content-MD5 value stored in ffp below.
                    serverFileVersionLatestReference.fpCalculator = "JalviRix.common.fingerprint.impl.HWFileFingerprintCalculator4AliyunContentMD5";

                    //这里获取的，其实是symlink的目标文件的元信息。
                    try
                    {
                        // The request uses the link key, not the decoded target key, so no second
                        // URL-decoding step is involved.
                        ObjectMetadata symlinkTargetMeta = client.GetObjectMetadata(bucketName, serverFileVersionLatestReferenceKey);
                        if (symlinkTargetMeta != null)
                        {
                            serverFileVersionLatestReference.ffp = symlinkTargetMeta.ContentMd5;
                        }
                        else
                        {
                            isSuccess = false;
                            msg = "无法获取链接文件【" + serverFileVersionLatestReferenceKey + "】链接的最新版本文件的元信息！";
                            logger.Error(msg);
                            return isSuccess;
                        }
                    }
                    catch (Exception exp)
                    {
                        // This handler returns its own message for the metadata step. The
                        // reference object was already assigned on an earlier line, so the out
                        // parameter holds a partly filled object even when the method returns
                        // false.
                        isSuccess = false;
                        msg = "获取链接文件【" + serverFileVersionLatestReferenceKey + "】链接的最新版本文件的元信息发生异常：" + exp.Message;
                        logger.Error("获取链接文件【" + serverFileVersionLatestReferenceKey + "】链接的最新版本文件的元信息发生异常：", exp);
                        return isSuccess;
                    }
                    isSuccess = true;
                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (OssException err)
            {
                // OssException is handled ahead of the general handler so the service RequestId is
                // logged as well.
                logger.Error("*获取最新版本参考发生异常：",err);
                logger.Error("**RequestId:" + err.RequestId);

                msg = err.Message;
                isSuccess = false;
            }
            catch (Exception exp)
            {
                logger.Error("获取最新版本参考发生异常：",exp);
                msg = exp.Message;
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Points the sfvlr.rws symlink at the version file for
        /// serverFileVersionLatestReference.version, overwriting any existing link. As a side
        /// effect it writes the computed target key back into the passed object. Nothing here
        /// checks that the target exists. If it does not, GetServerFileVersionLatestReference has
        /// no target metadata to read and returns false.
        /// </summary>
        public bool UpdateServerFileVersionLatestReference(string tokenCode, HWServerFileVersionLatestReference serverFileVersionLatestReference, out string msg)
        {
            HWSyncOSSToken token = null;
            msg = "";
            bool isSuccess = false;

            try
            {
                if (HWSyncOSSTokenUtil.Decode(tokenCode, out token, out msg))
                {
                    //从Token中提取必要参数信息
                    string ossep = token.ossep;
                    string accessKeyId = token.akid;
                    string accessKeySecret = token.aks;
                    string securityToken = token.st;
                    string bucketName = token.bk;
                    string rootKey = token.rootKey;
                    //symlink自己的Key，可以认为是客户端可以看到的文件链接的key。客户端如果读以此读到此symlink，会解析出target key
                    string serverFileVersionLatestReferenceKey = HWSyncOSSTokenUtil.CombineFileKey(rootKey, new string[] { "sfvlr.rws" });

                    CheckOSSEndPoint(ossep);
                    OssClient client = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration());
                    logger.Debug("阿里云实现【UpdateServerFileVersionLatestReference】使用的【endpoint】为：" + ossep);

                    // A null reference object throws here, and the method returns false with that
                    // exception message.
                    long newVersion = serverFileVersionLatestReference.version;
                    // Built from the same segments that AddServerFileVersion and
                    // GetServerFileVersion use. For example, version 7 ends in v7.rws under sfv.
                    // Keeping the three in step is what lets the link target parse back to the
                    // same number.
                    string symlinkTargetKey = HWSyncOSSTokenUtil.CombineFileKey(rootKey, new string[] { "sfv", "v" + newVersion + ".rws" });
                    //设置的symlink的目标值，就是该symlink应指向的真正的文件key。
                    serverFileVersionLatestReference.targetKey = symlinkTargetKey;
                    // Creating the link is the only write, so a failure leaves the previous link,
                    // if any, as it was.
                    client.CreateSymlink(bucketName, serverFileVersionLatestReferenceKey, symlinkTargetKey);

                    isSuccess = true;
                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (Exception exp)
            {
                logger.Error("更新最新版本参考发生异常：",exp);
                msg = exp.Message;
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Serialises a server file version to UTF-8 JSON and stores it under sfv/v{version}.rws.
        /// The upload is skipped when an object with the same Content-MD5 already exists at that
        /// key. The token must carry both a callback URL and a callback body; without them the
        /// method fails before contacting OSS. Progress gets a final report on the skip path and on
        /// failure, and reports during the upload come from ReportOSSProgress.
        /// </summary>
        public HWCommonResult AddServerFileVersion(HWServerFileVersion serverFileVersion, string tokenCode4Upload, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            HWSyncOSSToken4Upload token = null;
            string msg = "";
            bool isSuccess = false;
            HWCommonResult commonResult = new HWCommonResult();
            try
            {
                if (HWSyncOSSTokenUtil.Decode(tokenCode4Upload, out token, out msg))
                {

                    //从Token中提取必要参数信息
                    string ossep = token.ossep;
                    string accessKeyId = token.akid;
                    string accessKeySecret = token.aks;
                    string securityToken = token.st;
                    string bucketName = token.bk;
                    string rootKey = token.rootKey;
                    string callbackURL = token.cburl;
                    string callbackBody4URL = token.cbb4url;
                    Dictionary<string, string> userMetadatas = token.userMetadatas;

                    if (string.IsNullOrEmpty(callbackURL) || string.IsNullOrEmpty(callbackBody4URL))
                    {
                        //是否有回调的设置依赖于业务场景和token，是靠谱的，
                        //就文件同步场景而言，对象存储服务是使用中央服务器提供的token进行创建的，
                        //而中央服务器的token是设置了回调的，所以在这里，必然有回调的设置。
                        //客户端只能不断重试pull同步操作，所以这里需要设置回调
                        msg = "严重错误：上传服务器文件版本到阿里云OSS必须设置上传回调！";
                        // The exception is caught by this method's own handler, which reports
                        // failure through progress and the returned result.
                        throw new Exception(msg);
                    }

                    long newVersion = serverFileVersion.version;

                    string serverFileVersionKey = HWSyncOSSTokenUtil.CombineFileKey(rootKey, new string[] { "sfv", "v" + newVersion + ".rws" });

                    CheckOSSEndPoint(ossep);
                    OssClient client = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration());
                    logger.Debug("阿里云实现【AddServerFileVersion】使用的【endpoint】为：" + ossep);

                    // The MD5 below covers exactly these bytes, so the duplicate check matches
                    // only when the stored JSON is byte-for-byte the same.
                    string content = HWJsonUtil.Serialize(serverFileVersion);
                    byte[] fileContent = Encoding.UTF8.GetBytes(content);

                    Stream inStream = new MemoryStream(fileContent);
                    string md5 = HWFileUtil.CalculateAliyunOSSContentMd5(inStream);

                    // An existing object with a different MD5 is not a match; the code falls
                    // through and the upload overwrites it.
                    if (client.DoesObjectExist(bucketName, serverFileVersionKey))
                    {
                        ObjectMetadata metaData = client.GetObjectMetadata(bucketName, serverFileVersionKey);
                        if (metaData != null && metaData.ContentMd5.Equals(md5))
                        {
                            isSuccess = true;
                            msg = "阿里云上已经存在相同指纹的服务器版本文件【" + serverFileVersionKey + "】，无需上传。";
                            logger.Info(msg);
                            commonResult.success = isSuccess;
                            commonResult.msg = msg;
                            if (progress != null && syncFileSumInfo != null)
                            {
                                // On the skip path the info is marked finished and successful, so
                                // a progress display completes even though no bytes were sent.
                                syncFileSumInfo.IsFinished = true;
                                syncFileSumInfo.IsSuccess = true;
                                syncFileSumInfo.Message = msg;
                                progress.Report(syncFileSumInfo);
                            }
                            return commonResult;
                        }
                    }

                    ObjectMetadata callbackMeta = BuildUploadMetadata(md5, callbackURL, callbackBody4URL, userMetadatas);
                    // Adds the version's size field to the token-supplied user metadata under a
                    // lowercased key.
                    callbackMeta.UserMetadata.Add("HWSyncFileCurrentVersionSize".ToLower(), serverFileVersion.size + "");

                    //根据请求设置Metadata及HTTP头域
                    //上传文件
                    PutObjectRequest request = new PutObjectRequest(bucketName, serverFileVersionKey, inStream, callbackMeta);
                    //上传进度
                    long totalBytes = fileContent.Length;
                    // Sized by the serialised byte count, which is the amount actually sent.
                    HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(totalBytes);

                    request.StreamTransferProgress += (sender, streamTransferProgressArgs) =>
                    {
                        ReportOSSProgress(streamTransferProgressArgs, syncFileSumInfo, ioProgressCalculator, progress, cancel);
                    };

                    // PutObject runs synchronously, so the progress callbacks and cancellation
                    // checks all happen inside this call.
                    PutObjectResult result = client.PutObject(request);
                    string responseResult = "";
                    //判断是否有回调
                    if (!string.IsNullOrEmpty(callbackURL) && !string.IsNullOrEmpty(callbackBody4URL))
                    {
                        //获取回调响应
                        responseResult = GetCallbackResponse(result);
                        logger.Info("服务器文件版本上传回调响应内容为：" + responseResult);
                    }
                    isSuccess = true;
                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (Exception exp)
            {
                logger.Error("上传服务器文件版本发生异常：",exp);
                msg = exp.Message;
                if (progress != null && syncFileSumInfo != null)
                {
                    syncFileSumInfo.IsFinished = true;
                    syncFileSumInfo.IsSuccess = false;
                    syncFileSumInfo.Message = exp.Message;
                    progress.Report(syncFileSumInfo);
                }
                isSuccess = false;
            }
            commonResult.success = isSuccess;
            commonResult.msg = msg;
            return commonResult;
        }

        /// <summary>
        /// Downloads the JSON version file for the given version number and deserialises it. On
        /// success result.serverFileVersion holds the object; on failure it is null and msg holds
        /// the exception text. The size lookup always goes through the OSS endpoint, while the
        /// download itself goes through the token's custom domain when isCDNEnabled is true.
        /// </summary>
        public Result4GetServerFileVersion GetServerFileVersion(long version, string tokenCode, bool isCDNEnabled, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            HWSyncOSSToken token = null;
            String msg = "";
            HWServerFileVersion serverFileVersion = null;
            bool isSuccess = false;
            Result4GetServerFileVersion result = new Result4GetServerFileVersion();
            try
            {
                if (HWSyncOSSTokenUtil.Decode(tokenCode, out token, out msg))
                {

                    //从Token中提取必要参数信息
                    string userCDomain = token.ossucd;
                    string ossep = token.ossep;
                    string accessKeyId = token.akid;
                    string accessKeySecret = token.aks;
                    string securityToken = token.st;
                    string bucketName = token.bk;
                    string serverFileVersionKey = HWSyncOSSTokenUtil.CombineFileKey(token.rootKey, new string[] { "sfv", "v" + version + ".rws" });


                    CheckOSSEndPoint(ossep);

                    // A metadata request through the plain endpoint supplies the size for the
                    // progress calculator. A missing object makes this throw, so the method fails
                    // before any download starts.
                    long totalBytes = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration()).GetObjectMetadata(bucketName, serverFileVersionKey).ContentLength;
                    HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(totalBytes);
                    GetObjectRequest request = new GetObjectRequest(bucketName, serverFileVersionKey);

                    //加入下载进度条
                    request.StreamTransferProgress += (sender, streamTransferProgressArgs) =>
                    {
                        ReportOSSProgress(streamTransferProgressArgs, syncFileSumInfo, ioProgressCalculator, progress, cancel);
                    };

                    OssClient client;

                    // In CDN mode the client uses the custom domain with IsCname true.
                    // CheckOSSEndPoint above validates only ossep, not this domain.
                    if (isCDNEnabled)
                    {
                        client = new OssClient(userCDomain, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration(true));
                        logger.Info("启用了CDN加速下载，则用自定义域名，用CDN方式去快速下载服务器版本文件。");
                        logger.Debug("阿里云实现【GetServerFileVersion】使用的【customDomain】为：" + userCDomain);
                    }
                    else
                    {
                        client = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration(false));
                        logger.Info("没有启用CDN加速下载，则用OSS的EndPoint去下载服务器版本文件。");
                    }
                    string content;
                    // The whole body is read into memory before parsing, and disposing the reader
                    // also closes the response stream.
                    using (StreamReader reader = new StreamReader(client.GetObject(request).Content, Encoding.UTF8))
                    {
                        content = reader.ReadToEnd();
                    }

                    // Malformed JSON throws here and the catch reports a failed download.
                    serverFileVersion = HWJsonUtil.Deserialize<HWServerFileVersion>(content);
                    isSuccess = true;

                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (Exception exp)
            {
                logger.Error("下载服务器文件版本发生异常：",exp);
                msg = exp.Message;
                if (progress != null && syncFileSumInfo != null)
                {
                    syncFileSumInfo.IsFinished = true;
                    syncFileSumInfo.IsSuccess = false;
                    syncFileSumInfo.Message = exp.Message;
                    progress.Report(syncFileSumInfo);
                }
                isSuccess = false;
            }
            // These assignments run on every path, so a failed call returns a null object together
            // with the message.
            result.serverFileVersion = serverFileVersion;
            result.msg = msg;
            result.success = isSuccess;
            return result;
        }

        /// <summary>
        /// Uploads one chunk from the caller's stream under fc/idx{idx}/v{v}.rws. chunk.cfp serves
        /// both as the value compared with the stored object and as the Content-MD5 header, so it
        /// must be in the same format OSS reports in ContentMd5. Unlike AddServerFileVersion, the
        /// skip path sends no progress report, and callback headers are added only when the token
        /// has both URL and body. The caller's stream is not disposed here.
        /// </summary>
        public HWCommonResult AddServerFileChunk(HWChunk chunk, long chunkSize, Stream content, string tokenCode4Upload, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            HWSyncOSSToken4Upload token = null;
            String msg = "";
            bool isSuccess = false;
            HWCommonResult commonResult = new HWCommonResult();
            try
            {

                if (HWSyncOSSTokenUtil.Decode(tokenCode4Upload, out token, out msg))
                {
                    //从Token中提取必要参数信息
                    string ossep = token.ossep;
                    string accessKeyId = token.akid;
                    string accessKeySecret = token.aks;
                    string securityToken = token.st;
                    string bucketName = token.bk;
                    string rootKey = token.rootKey;
                    string callbackURL = token.cburl;
                    string callbackBody4URL = token.cbb4url;
                    Dictionary<string, string> userMetadatas = token.userMetadatas;

                    // For example, chunk idx 3 with v 5 gives the segments "fc", "idx3" and
                    // "v5.rws" under the root key.
                    string chunkKey = HWSyncOSSTokenUtil.CombineFileKey(rootKey, new string[] { "fc", "idx" + chunk.idx, "v" + chunk.v + ".rws" });
                    CheckOSSEndPoint(ossep);
                    OssClient client = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration());
                    logger.Debug("阿里云实现【AddServerFileChunk】使用的【endpoint】为：" + ossep);

                    if (client.DoesObjectExist(bucketName, chunkKey))
                    {
                        ObjectMetadata chunkMeta = client.GetObjectMetadata(bucketName, chunkKey);
                        // A stored chunk whose MD5 differs from cfp is uploaded again and
                        // overwritten.
                        if (chunkMeta != null && chunkMeta.ContentMd5.Equals(chunk.cfp))
                        {
                            isSuccess = true;
                            msg = "阿里云上已经存在相同指纹的块【" + chunkKey + "】，无需上传。";
                            logger.Info(msg);
                            commonResult.success = isSuccess;
                            commonResult.msg = msg;
                            return commonResult;
                        }
                    }
                    else
                    {
                        logger.Debug("阿里云上没有指纹相同的块【" + chunkKey + "】，需要上传。");
                    }
                    //根据请求设置Metadata及HTTP头域

                    ObjectMetadata metadata = BuildUploadMetadata(chunk.cfp, callbackURL, callbackBody4URL, userMetadatas);

                    //上传文件
                    PutObjectRequest request = new PutObjectRequest(bucketName, chunkKey, content, metadata);

                    //上传进度
                    HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(chunkSize);
                    request.StreamTransferProgress += (sender, streamTransferProgressArgs) =>
                    {
                        ReportOSSProgress(streamTransferProgressArgs, syncFileSumInfo, ioProgressCalculator, progress, cancel);
                    };

                    // Because the Content-MD5 header is set from cfp, OSS rejects a body whose
                    // digest differs, and that rejection surfaces in the catch.
                    client.PutObject(request);
                    isSuccess = true;


                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (Exception exp)
            {
                logger.Error("上传块文件发生异常：",exp);
                msg = exp.Message;
                if (progress != null && syncFileSumInfo != null)
                {
                    syncFileSumInfo.IsFinished = true;
                    syncFileSumInfo.IsSuccess = false;
                    syncFileSumInfo.Message = exp.Message;
                    progress.Report(syncFileSumInfo);
                }
                isSuccess = false;
            }
            commonResult.success = isSuccess;
            commonResult.msg = msg;
            return commonResult;
        }

        /// <summary>
        /// Opens a chunk for download and returns its response stream in result.content without
        /// reading it. The caller owns that stream and must read and dispose it. On failure content
        /// stays null and msg holds the exception text. The endpoint is chosen the same way as in
        /// GetServerFileVersion.
        /// </summary>
        public Result4GetServerFileChunk GetServerFileChunk(HWChunk chunk, long chunkSize, string tokenCode, bool isCDNEnabled, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            HWSyncOSSToken token = null;
            Stream content = null;
            String msg = "";
            bool isSuccess = false;
            Result4GetServerFileChunk result = new Result4GetServerFileChunk();
            try
            {
                if (HWSyncOSSTokenUtil.Decode(tokenCode, out token, out msg))
                {

                    //从Token中提取必要参数信息
                    string userCDomain = token.ossucd;
                    string ossep = token.ossep;
                    string accessKeyId = token.akid;
                    string accessKeySecret = token.aks;
                    string securityToken = token.st;
                    string bucketName = token.bk;
                    string chunkKey = HWSyncOSSTokenUtil.CombineFileKey(token.rootKey, new string[] { "fc", "idx" + chunk.idx, "v" + chunk.v + ".rws" });

                    OssClient client;
                    if (isCDNEnabled)
                    {
                        client = new OssClient(userCDomain, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration(true));
                        logger.Info("启用了CDN加速下载，则用自定义域名，用CDN方式去快速下载块文件。");
                        logger.Debug("阿里云实现【GetServerFileChunk】使用的【customDomain】为：" + userCDomain);
                    }
                    else
                    {
                        client = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration(false));
                        logger.Info("没有启用CDN加速下载，则用OSS的EndPoint去下载块文件。");
                    }


                    //接收文件
                    GetObjectRequest request = new GetObjectRequest(bucketName, chunkKey);

                    //下载进度
                    HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(chunkSize);
                    request.StreamTransferProgress += (sender, streamTransferProgressArgs) =>
                    {
                        ReportOSSProgress(streamTransferProgressArgs, syncFileSumInfo, ioProgressCalculator, progress, cancel);

                    };

                    // The stream is returned still open, because it is handed to the caller.
                    content = client.GetObject(request).Content;

                    isSuccess = true;

                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (Exception exp)
            {
                logger.Error("下载块文件发生异常：",exp);
                msg = exp.Message;
                if (progress != null && syncFileSumInfo != null)
                {
                    syncFileSumInfo.IsFinished = true;
                    syncFileSumInfo.IsSuccess = false;
                    syncFileSumInfo.Message = exp.Message;
                    progress.Report(syncFileSumInfo);
                }
                isSuccess = false;
            }
            result.success = isSuccess;
            result.msg = msg;
            result.content = content;
            return result;
        }

        /// <summary>
        /// Uploads a local file as an attachment, keyed by its path relative to attachmentRoot
        /// under HWSyncAttachmentSetting.RelativeRoot. A missing file or one larger than
        /// MaxSingleFileSize is rejected before the token is decoded, with a warning and no
        /// progress report. When publicRead is true, the object's ACL is set to public read after
        /// the put. The MD5 skip path returns before that step, so an existing identical object
        /// keeps whatever ACL it already had.
        /// </summary>
        public HWCommonResult AddServerAttachment(string fileFullName, string attachmentRoot, string tokenCode4Upload, bool publicRead, HWSyncFileSumInfo syncFileSumInfo, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            HWSyncOSSToken4Upload token = null;
            String msg = "";
            bool isSuccess = false;
            HWCommonResult commonResult = new HWCommonResult();
            try
            {
                if (!File.Exists(fileFullName))
                {
                    msg = "上传附件失败：附件【" + fileFullName + "】不存在！";
                    isSuccess = false;
                    logger.Warn(msg);
                    commonResult.success = isSuccess;
                    commonResult.msg = msg;
                    return commonResult;
                }
                FileInfo fileInfo = new FileInfo(fileFullName);
                // A file exactly at the limit is accepted; only strictly larger files are
                // rejected.
                if (fileInfo.Length > HWSyncAttachmentSetting.MaxSingleFileSize)
                {
                    msg = "上传附件失败：附件【" + fileFullName + "】大小为【" + fileInfo.Length + "】，超过了附件最大的大小阀值【" + HWSyncAttachmentSetting.MaxSingleFileSize + "】！";
                    isSuccess = false;
                    logger.Warn(msg);
                    commonResult.success = isSuccess;
                    commonResult.msg = msg;
                    return commonResult;
                }

                if (HWSyncOSSTokenUtil.Decode(tokenCode4Upload, out token, out msg))
                {
                    //从Token中提取必要参数信息
                    string ossep = token.ossep;
                    string accessKeyId = token.akid;
                    string accessKeySecret = token.aks;
                    string securityToken = token.st;
                    string bucketName = token.bk;
                    string rootKey = token.rootKey;
                    string callbackURL = token.cburl;
                    string callbackBody4URL = token.cbb4url;
                    Dictionary<string, string> userMetadatas = token.userMetadatas;

                    // For example, attachmentRoot "D:\att" and file "D:\att\img\a.png" give
                    // "\img\a.png" and then "/img/a.png". Replace removes every occurrence of
                    // attachmentRoot in the path, not only a leading one.
                    string objectKey = HWSyncOSSTokenUtil.CombineFileKey(rootKey, new string[] { HWSyncAttachmentSetting.RelativeRoot, fileFullName.Replace(attachmentRoot, "").Replace("\\", "/") });
                    CheckOSSEndPoint(ossep);
                    OssClient client = new OssClient(ossep, accessKeyId, accessKeySecret, securityToken, BuildCommonClientConfiguration());
                    logger.Debug("阿里云实现【AddServerAttachment】使用的【endpoint】为：" + ossep);
                    //计算附件内容的MD5和大小
                    string md5 = "";
                    long totalBytes = 0;
                    // ReadWrite sharing lets the file be opened even while another process holds
                    // it open for writing.
                    using (FileStream attachment = System.IO.File.Open(fileFullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        totalBytes = attachment.Length;
                        // totalBytes from this handle sizes the progress calculator used for the
                        // upload.
                        md5 = HWFileUtil.CalculateAliyunOSSContentMd5(attachment);
                    }

                    if (client.DoesObjectExist(bucketName, objectKey))
                    {
                        ObjectMetadata metaData = client.GetObjectMetadata(bucketName, objectKey);
                        if (metaData != null && metaData.ContentMd5.Equals(md5))
                        {
                            isSuccess = true;
                            msg = "阿里云上已经存在相同指纹的附件【" + objectKey + "】，无需上传。";
                            logger.Info(msg);
                            commonResult.success = isSuccess;
                            commonResult.msg = msg;
                            return commonResult;
                        }
                    }


                    //根据请求设置Metadata及HTTP头域
                    ObjectMetadata callbackMeta = BuildUploadMetadata(md5, callbackURL, callbackBody4URL, userMetadatas);

                    //加入上传进度条
                    HWIOProgressCalculator ioProgressCalculator = new HWIOProgressCalculator(totalBytes);
                    // A second handle is opened because the first was disposed after hashing, so
                    // the upload reads from the file's start.
                    using (FileStream attachment = System.IO.File.Open(fileFullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        //上传文件
                        PutObjectRequest request = new PutObjectRequest(bucketName, objectKey, attachment, callbackMeta);

                        request.StreamTransferProgress += (sender, streamTransferProgressArgs) =>
                        {
                            ReportOSSProgress(streamTransferProgressArgs, syncFileSumInfo, ioProgressCalculator, progress, cancel);
                        };

                        client.PutObject(request);

                        if (publicRead)
                        {
                            // If setting the ACL throws, the object is already stored but the
                            // method still returns false.
                            client.SetObjectAcl(bucketName, objectKey, CannedAccessControlList.PublicRead);
                        }
                    }

                    isSuccess = true;

                }
                else
                {
                    isSuccess = false;
                }
            }
            catch (Exception exp)
            {
                logger.Error("上传附件发生异常：",exp);
                msg = exp.Message;
                if (progress != null && syncFileSumInfo != null)
                {
                    syncFileSumInfo.IsFinished = true;
                    syncFileSumInfo.IsSuccess = false;
                    syncFileSumInfo.Message = exp.Message;
                    progress.Report(syncFileSumInfo);
                }
                isSuccess = false;
            }
            commonResult.success = isSuccess;
            commonResult.msg = msg;
            return commonResult;
        }

        /// <summary>
        /// Builds the SDK configuration used by every client. IsCname is true only for
        /// custom-domain downloads, MD5 checking is on, and the connection timeout and retry count
        /// come from HWFileSyncGlobalSetting, plus the optional global HTTP proxy. A new
        /// configuration is built for each client, so changes to the global settings apply from the
        /// next call.
        /// </summary>
        private ClientConfiguration BuildCommonClientConfiguration(bool IsCname = false)
        {
            ClientConfiguration conf = new ClientConfiguration();

            conf.IsCname = IsCname;
            conf.EnalbeMD5Check = true;
            // Sets how many bytes the SDK transfers between StreamTransferProgress events, which
            // is how often ReportOSSProgress runs.
            conf.ProgressUpdateInterval = 409600;

            
            conf.ConnectionTimeout = HWFileSyncGlobalSetting.ConnectionTimeout;
            conf.MaxErrorRetry = HWFileSyncGlobalSetting.MaxErrorRetry;
            HWClientHttpProxy proxy = HWFileSyncGlobalSetting.ClientHttpProxy;
            // With no global proxy the SDK's own connection defaults are left in place.
            if (proxy != null)
            {
              conf.ProxyDomain = proxy.ProxyDomain;
              conf.ProxyHost = proxy.ProxyHost;
              conf.ProxyPort = proxy.ProxyPort;
              conf.ProxyPassword = proxy.ProxyPassword;
              conf.ProxyUserName = proxy.ProxyUserName;
            }

            return conf;
        }

        /// <summary>
        /// Builds upload metadata with the Content-MD5 and every token-supplied user metadata pair.
        /// When both the callback URL and body are non-empty, it also adds a callback header with a
        /// URL-encoded body type and a callback variable header. The variable x:AliyunContentMD5
        /// carries the MD5 prefixed with "x:". When either callback value is empty, no callback
        /// headers are added.
        /// </summary>
        private ObjectMetadata BuildUploadMetadata(string contentMD5, string callbackURL, string callbackBody4URL, Dictionary<string, string> userMetadatas)
        {
            ObjectMetadata metadata = new ObjectMetadata();
            metadata.ContentMd5 = contentMD5;
            //设置用户自定义的Header
            if (userMetadatas != null && userMetadatas.Count > 0)
            {
                foreach (String key in userMetadatas.Keys)
                {
                    metadata.UserMetadata.Add(key, userMetadatas[key]);
                }
            }
            //设置回调头
            if (!string.IsNullOrEmpty(callbackURL) && !string.IsNullOrEmpty(callbackBody4URL))
            {
                //设置回调
                var callbackBuilder = new CallbackHeaderBuilder(callbackURL, callbackBody4URL);
                //设置回调内容类型
                callbackBuilder.CallbackBodyType = CallbackBodyType.Url;
                //生成回调Header
                string callbackHeader = callbackBuilder.Build();
                //跟回调相关的头域
                metadata.AddHeader(HttpHeaders.Callback, callbackHeader);

                var builder = new CallbackVariableHeaderBuilder();
                builder.AddCallbackVariable("x:AliyunContentMD5", "x:" + contentMD5);
                string variableHeader = builder.Build();
                metadata.AddHeader(HttpHeaders.CallbackVar, variableHeader);
            }
            return metadata;
        }
        /// <summary>
        /// Rejects an endpoint that still contains a dot after lowercasing and removing
        /// ".aliyuncs.com". For example, "oss-region.aliyuncs.com" becomes "oss-region" and passes,
        /// while a host with dots in its own name throws. A null endpoint throws
        /// NullReferenceException; every caller catches either exception and returns failure.
        /// </summary>
        private void CheckOSSEndPoint(string endpoint)
        {
            //0.检查endpoint的合规性
            if (endpoint.ToLower().Replace(".aliyuncs.com", "").Contains("."))
            {
                throw new Exception("阿里云OSS的endpoint【" + endpoint + "】似乎无效，请检查！");
            }
        }
        /// <summary>
        /// Progress handler shared by every transfer, and it does nothing unless both
        /// syncFileSumInfo and progress are given. Each event adds its increment to
        /// syncFileSumInfo.transferredBytes, so that counter keeps growing across all transfers
        /// that share one info object. The per-request TransferredBytes drives the completion check
        /// and the speed. On cancellation it marks the info finished and failed, reports it, and
        /// throws OperationCanceledException out of the SDK event callback.
        /// </summary>
        private void ReportOSSProgress(StreamTransferProgressArgs streamTransferProgressArgs, HWSyncFileSumInfo syncFileSumInfo, HWIOProgressCalculator ioProgressCalculator, IProgress<HWSyncFileSumInfo> progress, CancellationToken cancel)
        {
            //加入同步进度条
            if (syncFileSumInfo != null && progress != null)
            {
                // The increment is added before the cancellation check, so the last batch of bytes
                // is counted even when the transfer is cancelled.
                syncFileSumInfo.transferredBytes = syncFileSumInfo.transferredBytes + streamTransferProgressArgs.IncrementTransferred;
                if (cancel.IsCancellationRequested)
                {
                    syncFileSumInfo.IsFinished = true;
                    syncFileSumInfo.IsSuccess = false;
                    if (progress != null && syncFileSumInfo != null)
                    {
                        progress.Report(syncFileSumInfo);
                    }
                    cancel.ThrowIfCancellationRequested();
                    return;
                }
                int percent = streamTransferProgressArgs.PercentDone;
                long transferredB = streamTransferProgressArgs.TransferredBytes;
                long totalB = streamTransferProgressArgs.TotalBytes;
                long incrementTransferred = streamTransferProgressArgs.IncrementTransferred;
                logger.Debug("incrementTransferred:" + incrementTransferred + ",transferredBytes:" + transferredB + ",totalBytes:" + totalB);

                // Either signal marks the transfer done. For example, 4096 of 4096 bytes counts as
                // finished even if PercentDone came out below 100.
                if (percent == 100 || transferredB == totalB)
                {
                    syncFileSumInfo.Message = "";
                    syncFileSumInfo.IsFinished = true;
                    syncFileSumInfo.IsSuccess = true;
                }
                else
                {
                    syncFileSumInfo.Message = "更新中...";
                }

                // The calculator receives the request's own running total, not the accumulated
                // counter in syncFileSumInfo.
                ioProgressCalculator.RefreshTransferredBytes(transferredB);
                // A zero speed leaves the previous Speed and Speed2Show values in place, so the
                // display keeps its last non-zero rate.
                if (ioProgressCalculator.Speed != 0)
                {
                    syncFileSumInfo.Speed = ioProgressCalculator.Speed;
                    syncFileSumInfo.Speed2Show = ioProgressCalculator.Speed2Show;

                }
                progress.Report(syncFileSumInfo);
            }
        }

        /// <summary>
        /// Reads the callback server's reply from PutObjectResult.ResponseStream with a single Read
        /// into a 4096-byte buffer. The returned text therefore holds at most 4096 bytes, and only
        /// what that one read delivered. The stream is disposed afterwards.
        /// </summary>
        private static string GetCallbackResponse(PutObjectResult putObjectResult)
        {
            string responseResult = null;
            using (Stream callbackResult = putObjectResult.ResponseStream)
            {
                byte[] buffer = new byte[4096];
                int bytesRead = callbackResult.Read(buffer, 0, buffer.Length);
                responseResult = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
            }
            return responseResult;
        }


    }
}
