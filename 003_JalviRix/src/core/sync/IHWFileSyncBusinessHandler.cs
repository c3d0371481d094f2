/*
 * A single handler type covering upload locks, sync token requests and sync callbacks, plus a CDN
 * status query by hardware code.
 */
using JalviRix.core.sync;
using JalviRix.core.sync.bean;
using System;
using System.Collections.Concurrent;

namespace JalviRix.core.sync
{
    /// <summary>
    /// 文件同步的业务处理器
    /// </summary>
    public interface IHWFileSyncBusinessHandler : IFileSyncGlobalUploadLocker, IFileSycnToken, IFileSyncCallback
    {
        HWSyncFileCDNStatus GetCDNStatus(String hardwareCode);

    }
}
