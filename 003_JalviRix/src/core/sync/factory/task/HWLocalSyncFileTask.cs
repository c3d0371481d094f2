/*
 * Common data for a sync task: file id, uid, local file path and addTime. As a MarshalByRefObject
 * it crosses application domains by reference.
 */
using System;
namespace JalviRix.core.sync.factory.task
{
	/// <summary>
	/// 模块名	：JalviRix对同步文件模块封装提供的服务类库
	/// 程序名	：HWLocalSyncFileTask.cs
	/// 功能概要：本地同步文件任务类，封装任务信息
	/// </summary>
	internal class HWLocalSyncFileTask:MarshalByRefObject
    {
        public string fileId {get;set;}
        public string uid {get;set;}
        public string localSyncFileFullname {get;set;}
        public long addTime{get;set;}
    }
}
