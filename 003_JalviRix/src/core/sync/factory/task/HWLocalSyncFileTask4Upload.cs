/*
 * Upload task: the factory deduplicates tasks by fileId#uid#localSyncFileCopyFingerprint and
 * deletes the file at localSyncFileCopyFullName when it drops a task.
 */
using JalviRix.core.sync.handler;

namespace JalviRix.core.sync.factory.task
{
	/// <summary>
	/// 模块名	：JalviRix对同步文件模块封装提供的服务类库
	/// 程序名	：HWLocalSyncFileTask4Upload.cs
	/// 功能概要：文档上传任务相关类
	/// </summary>
	internal class HWLocalSyncFileTask4Upload :HWLocalSyncFileTask
    {
        public string localSyncFileCopyFingerprint{get;set;}

        public string localSyncFileCopyFullName{get;set;}
        
        public HWFileUploadChangeHandler fileUploadChangeHandler{get;set;}
    }
}
