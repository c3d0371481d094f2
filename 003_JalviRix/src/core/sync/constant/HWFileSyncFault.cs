/*
 * Sync failure causes. Unknown is 0, which is both the enum default and the callback's default
 * argument.
 */
namespace JalviRix.core.sync.constant
{
    /// <summary>
    /// 文件同步失败的原因
    /// </summary>
    public enum HWFileSyncFault
    {
        Unknown = 0,
        FileExpired = 1,
    }
}
