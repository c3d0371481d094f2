using System;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// Remoted by reference but without a lifetime override, so the default lease applies.
    /// </summary>
    internal class HWLocalSyncFileMeta : MarshalByRefObject
    {
        /// <summary>
        /// 文件本地全路径
        /// </summary>
        public string localFullPath { get; set; }
        /// <summary>
        /// 文件存储类型
        /// </summary>
        public string storageType { get; set; }
        /// <summary>
        /// 文件指纹计算器
        /// </summary>
        public IFileFingerprintCalculator fingerprintCalculator { get; set; }
    }
}
