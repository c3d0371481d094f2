using System;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件基本参数
    /// </summary>
    public class HWSyncFileBasicMeta : MarshalByRefObject
    {
        /// <summary>
        /// [必填]
        /// </summary>
        public string filename { get; set; }

        /// <summary>
        /// [必填]
        /// </summary>
        public string storageType { get; set; }

        /// <summary>
        /// 文件指纹计算器
        /// </summary>
        public IFileFingerprintCalculator fingerprintCalculator { get; set; }

        /// <summary>
        /// 父目录构造：存放的父级目录[可指定多个目录，按父子关系指定先后顺序，例如："我的文档", "年度资料", "2016年1月"]
        /// </summary>
        public string[] parentDirComponent { get; set; }

        /// <summary>
        /// Infinite lease so callers in another domain can keep reading these parameters for the
        /// whole sync, however long it runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
