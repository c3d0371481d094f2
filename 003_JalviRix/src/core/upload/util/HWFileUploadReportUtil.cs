/*
 * Forwards an upload progress snapshot to the caller's reporter, skipping the call when no
 * reporter was given.
 */
using JalviRix.bean;
using System;

namespace JalviRix.core.upload.util
{
    class HWFileUploadReportUtil
    {
        public static void ReportProgress(IProgress<HWFileUploadProgress> progress,HWFileUploadProgress fileUploadProgress) {
             if (progress != null)
                progress.Report(fileUploadProgress);
        }
    }
}
