/*
 * Holds the delegates to call after an upload fails or succeeds; passed by reference across
 * AppDomains with a lease that never expires.
 */
using System;

namespace JalviRix.core.sync.callback
{
    internal class HWUploadCallback : MarshalByRefObject
    {
        public HWFileSyncCallback.DoAfterFailedUpload DoAfterFailed { get; set; }

        public HWFileSyncCallback.DoAfterSuccessUpload DoAfterSuccess { get; set; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
