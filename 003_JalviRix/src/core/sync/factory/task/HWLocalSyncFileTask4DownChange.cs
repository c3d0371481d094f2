/*
 * Download task that adds a flag for giving up local changes and the HWFileDownChangeHandler to
 * use for the download.
 */
using JalviRix.core.sync.handler;

namespace JalviRix.core.sync.factory.task
{
	/// <summary>
	/// 模块名	：JalviRix对同步文件模块封装提供的服务类库
	/// 程序名	：HWLocalSyncFileTask4DownChange.cs
	/// 功能概要：文档下载任务相关类
	/// </summary>
	internal class HWLocalSyncFileTask4DownChange:HWLocalSyncFileTask
	{
        public bool giveUpLocalChange
        {
            get; set;
        }
        public HWFileDownChangeHandler fileDownChangeHandler
        {
            get; set;
        }
    }
}
