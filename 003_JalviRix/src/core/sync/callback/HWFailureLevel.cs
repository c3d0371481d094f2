/*
 * Failure levels for sync callbacks: WARN is 0 and FAULT is 1.
 */
namespace JalviRix.core.sync.callback
{
    /// <summary>
    /// 文件同步失败的级别
    /// </summary>
    public enum HWFailureLevel
    {
        WARN = 0,
        FAULT = 1,
    }
}
