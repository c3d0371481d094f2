/*
 * Result of fetching a server file version, carrying that version's data as an
 * HWServerFileVersion.
 */
using JalviRix.bean;
using JalviRix.core.sync.bean;

namespace JalviRix.core.sync.dao.server
{
    /// <summary>
    /// 获取服务器端文件某个版本的结果
    /// </summary>
    internal class Result4GetServerFileVersion : HWCommonResult
    {
        public HWServerFileVersion serverFileVersion { get; set; }
    }
}
