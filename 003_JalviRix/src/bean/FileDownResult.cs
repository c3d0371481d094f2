using System;

namespace JalviRix.bean
{
    public class FileDownResult
    {
        /// <summary>
        /// Defaults are display strings shown before the first progress update.
        /// </summary>
        public FileDownResult()
        {
            speed = "0K/s";
            remainTime = "--";
        }

        /// <summary>
        /// 文件基本信息
        /// </summary>
        public FileBasicInfo fileBasicInfo { get; set; }

        /// <summary>
        /// 文件已经下载的尺寸
        /// </summary>
        public long fileSize4HasDownloaded { get; set; }

        /// <summary>
        /// 文件下载速度，含单位
        /// </summary>
        public String speed { get; set; }

        /// <summary>
        /// 文件下载剩余时间
        /// </summary>
        public String remainTime { get; set; }


        /// <summary>
        /// 文件下载到本地保存的全路径
        /// </summary>
        public String FileLocalPath2Saved { get; set; }

        /// <summary>
        /// 文件下载失败的信息
        /// </summary>
        public FileDownError fileDownError { get; set; }
    }
}
