/*
 * Result of fetching one chunk of a server file, carrying its data as a stream.
 */
using JalviRix.bean;
using System.IO;

namespace JalviRix.core.sync.dao.server
{
    /// <summary>
    /// 获取服务器端chunk的数据结果：
    /// </summary>
    internal class Result4GetServerFileChunk : HWCommonResult
    {
        public Stream content { get; set; }
    }
}
