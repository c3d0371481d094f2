using System.Collections.Generic;

namespace JalviRix.core.sync.constant
{
	/// <summary>
	/// 模块名	：JalviRix对同步文件模块封装提供的服务类库
	/// 程序名	：HWFileSyncConfig.cs
	/// 功能概要：依附版同步文件业务配置
	/// </summary>
	internal class HWFileSyncConfig {

        /// <summary>
        /// 同步文件大小的限制在2GB
        /// </summary>
		protected internal const long SingleFileMaxSize4MB = 2048L;

		/// <summary>
		/// 下载不带id的文档目录树时最多开启3个线程
		/// </summary>
		protected internal const int ThreadAmount4DownChange = 3;

		/// <summary>
		/// 下载变更的文档目录树允许最大等待60S
		/// </summary>
		protected internal const int DownChangeTaskMaxWaitTime4Seconds = 60;


		/// <summary>
		/// 文件上传队列最多只能允许有1个待上传任务
		/// </summary>
		protected internal  const int LocalSyncFileUploadTaskQueueMaxTaskAmount = 1;
		
		/// <summary>
		/// 临时文件副本缓存配置（默认为6天协商同了会缓存同样的副本的）
		/// 开发时可以设置为1天（1天时缓存副本会自动清除)
		/// </summary>
		protected internal const int TempFileCopyLifeCycle4Day = 6;
		
		/// <summary>
		/// 两次自动添加同步任务之间的最小时间间隔
		/// </summary>
		protected internal  const int MinAutoAddSyncUploadTaskInterval4Seconds = 5;

		/// <summary>
		/// 上传文件线程最大等待时间
		/// 每次等待最大进间60S，然后会自动检查队列中是否存在上传任务
		/// </summary>
		protected internal const int UploadChangeTaskMaxWaitTime4Seconds = 60;

		/// <summary>
		/// 添加文件上传任务前，没有获取到文件上传锁后的，放在上锁重试队列中，两次重试时间间隔
		/// </summary>
		protected internal const int RefreshGlobalUploadLockInterval4Minutes = 6; // 自动加锁的时间间隔，避免锁的时间快到期锁自动释放而中间业务断开，修改锁的时间尽量短

		/// <summary>
		/// 当获取文件分块的上传token后，将会在多久后过期。
		/// </summary>
		protected internal const int AgainGetChunkTokenBeforeExpired4Minutes = 8;

		/// <summary>
		/// 执行上传任务前，对本地文档副本备份，备份成功后才允许添加上传任务。
		/// 当副本备份异常后，最多允许再备份20次，
		/// 超过20次后，导致文件备份异常的副本将被删除
		/// </summary>
		protected internal const int MaxRetryTimes4CopyLocalSyncFile2AddUploadChangeTask = 20; 

		// 针对不同文件类型，可以设置每次备份后延时时长，降低CPU计算压力
		protected internal static Dictionary<string, int> DelayMillisecondsConfigs4CopyLocalSyncFile2AddUploadChangeTask
		{
			get
			{
				// A new dictionary is built on each get, so changes made by a caller never affect
				// other callers.
				return new Dictionary<string, int>()
					{
							{ ".rvt", 300},
							{ ".rte", 300},
							{ ".rfa", 300}
					};
			}
		}
	}
}
