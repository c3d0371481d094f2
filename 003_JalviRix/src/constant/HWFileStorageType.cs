/*
 * Online storage backends, each pinned to an explicit number from 0 to 2.
 */
namespace JalviRix.constant
{
    /// <summary>
    /// 在线文件存储类型
    /// </summary>
    public enum HWFileStorageType
    {
        QiNiu = 0,
        GaltariaLocal = 1,
        Aliyun = 2,
    }
}
