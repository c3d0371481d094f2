/*
 * Internal uploader contract: sends a file under a key with an upload token, taking a progress
 * reporter and a cancellation token.
 */
using JalviRix.bean;
using System;
using System.Threading;

namespace JalviRix.core.upload
{
    interface IHWFileUploader
    {
        HWFileUploadResult Upload(String upToken,string key, String fileFullPath,IProgress<HWFileUploadProgress> progress, CancellationToken cancel);
    }
}
