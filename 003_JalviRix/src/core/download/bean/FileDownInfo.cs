/*
 * Describes one download: file name, size, URL, the expected fingerprint and the calculator that
 * produces it, plus whether a compressed response is accepted.
 */
namespace JalviRix.core.download.bean
{
    public class FileDownInfo
    {
        public string Filename { get; set; }
        public long Size { get; set; }
        public string URL { get; set; }

        public string Fingerprint { get; set; }
        public IFileFingerprintCalculator FingerprintCalculator { get; set; }

        /// <summary>
        /// 接受数据压缩？
        /// 
        /// true:支持压缩，默认值。
        /// false:不支持压缩，这种情况一般是导致下载中断的原因（有可能后厂商的文件压缩技术引起的意外的内存溢出导致下载中断）
        /// </summary>
        public bool AcceptEncoding4Compression
        {
            get { return acceptEncoding4Compression; }
            set { acceptEncoding4Compression = value; }
        }
        /// <summary>
        /// Defaults to true, so compression stays on unless it is turned off.
        /// </summary>
        bool acceptEncoding4Compression = true;
    }
}
