/*
 * Describes one file to transfer or store: its key, name, byte size, download url, fingerprint,
 * whether the http request accepts compression, and the calculator used to fingerprint it. Every
 * property except FingerprintCalculator reads and writes its backing field without any checks, so
 * null strings and any size are kept as given. FingerprintCalculator is lazy: the first read
 * creates a QETag calculator when none was set. A caller that wants MD5 or another algorithm must
 * assign it before that first read, or replace it afterwards.
 */
using JalviRix.common.fingerprint.impl;
using System;

namespace JalviRix.bean
{
    public class FileBasicInfo
    {

        private String fileKey; //唯一标识一个文件的key
        private String filename; //文件名，注意：上传的变更文件的文件名均已转换为的utf-8编码的字符串,英文下是无需转换的，但是中文呢？这里要注意！考虑使用其他已经转换好utf8编码的文件名加上路径的字符串！
        private String fileHash; //文件指纹，如果上传时不提供则没有，下载时该属性为文件下载的url
        private long fileSize; //文件尺寸,以字节为单位
        private String fileUrl; //HTTP下载文件的下载url

        /// <summary>
        /// Starts as true, so a new instance asks for compression unless the caller clears it.
        /// </summary>
        private bool acceptEncoding4Compression = true; //http请求是否接收压缩，指纹会因为是否接收压缩的差别而不同

        private IFileFingerprintCalculator _FingerprintCalculator;//文件指纹计算器对象，这里默认为七牛的QETag算法计算器，可外部自定义为标准MD5或其他算法

        /// <summary>
        /// 文件唯一标识一个文件的key
        /// </summary>
        public String FileKey
        {
            get
            {
                return fileKey;
            }

            set
            {
                fileKey = value;
            }
        }

        /// <summary>
        /// 文件的文件名，含后缀名
        /// </summary>
        public String Filename
        {
            get
            {
                return filename;
            }

            set
            {
                filename = value;
            }
        }

        /// <summary>
        /// 文件尺寸
        /// </summary>
        public long FileSize
        {
            get
            {
                return fileSize;
            }

            set
            {
                fileSize = value;
            }
        }

        /// <summary>
        /// 文件http服务端外部可访问url，可作为get请求，直接可以下载该文件
        /// </summary>
        public String FileUrl
        {
            get
            {
                return fileUrl;
            }

            set
            {
                fileUrl = value;
            }
        }

        /// <summary>
        /// 文件指纹值
        /// </summary>
        public String FileHash
        {
            get
            {
                return fileHash;
            }

            set
            {
                fileHash = value;
            }
        }

        /// <summary>
        /// http请求是否接收压缩 (MAIN),也会影响文件的指纹
        /// </summary>
        public bool AcceptEncoding4Compression
        {
            get
            {
                return acceptEncoding4Compression;
            }

            set
            {
                acceptEncoding4Compression = value;
            }
        }

        public IFileFingerprintCalculator FingerprintCalculator
        {
            get
            {
                // The field is null if it was never set or was set to null. Either way this getter
                // builds a new QETag calculator and keeps it, so later reads return that same
                // instance.
                if (_FingerprintCalculator == null)
                {
                    _FingerprintCalculator = new HWFileFingerprintCalculator4QiNiuQETag();
                }

                return _FingerprintCalculator;
            }
            // Any IFileFingerprintCalculator may be assigned here. Assigning null brings back the
            // QETag default on the next read.
            set
            {
                _FingerprintCalculator = value;
            }
        }
    }
}
