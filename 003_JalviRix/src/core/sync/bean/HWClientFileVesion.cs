/*
 * Pairs a local file path with the server version record it corresponds to.
 */
namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 客户端侧文件版本模型
    /// </summary>
    internal class HWClientFileVesion
    {
        public string lfPath { get; set; }

        public HWServerFileVersion sfv { get; set; }
    }
}
