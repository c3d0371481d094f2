/*
 * Progress snapshot for one file transfer, passed by reference across AppDomains. The file id,
 * user id and total size are fixed by the constructor through private setters. Transferred bytes,
 * speed, its display text and the completion fields are set freely as the transfer proceeds.
 */
using System;

namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件同步一揽子信息
    /// </summary>
    public class HWSyncFileSumInfo : MarshalByRefObject
    {
        public string fileId { get; private set; }
        public string uid { get; private set; }

        /// <summary>
        /// This is the only constructor, so every instance starts with its identity and total size
        /// set and no transferred bytes.
        /// </summary>
        public HWSyncFileSumInfo(string _fileId, string _uid, long _totalBytes)
        {
            this.fileId = _fileId;
            this.uid = _uid;
            this.totalBytes = _totalBytes;
        }

        /// <summary>
        /// 总大小（单位：字节）
        /// </summary>
        public long totalBytes { get; private set; }

        /// <summary>
        /// 已传输大小（单位：字节）
        /// </summary>
        public long transferredBytes { get; set; }


        /// <summary>
        /// 速度（单位：字节/秒）
        /// </summary>
        public long Speed { get; set; }

        /// <summary>
        /// 格式化后的可阅读型速度
        /// </summary>
        public string Speed2Show { get; set; }

        /// <summary>
        /// true：同步完成；false:未完成
        /// </summary>
        public bool IsFinished { get; set; }

        /// <summary>
        /// 是否同步成功（IsFinished为false时，此属性无意义）
        /// </summary>
        public bool IsSuccess { get; set; }


        /// <summary>
        /// 当IsFinished为false时，此属性无意义
        /// </summary>
        public string Message { get; set; }

    }
}
