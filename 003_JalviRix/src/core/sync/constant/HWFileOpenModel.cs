/*
 * File open modes: READ_ONLY is 0 and therefore the enum default, EDIT is 1.
 */
namespace JalviRix.core.sync.constant
{
    /// <summary>
    /// 同步文件的打开模式
    /// </summary>
    public enum HWFileOpenModel
    {
        READ_ONLY = 0,
        EDIT = 1,
    }
}
