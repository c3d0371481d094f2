/*
 * The chunk size to use for files that match an extension pattern; the parameterless constructor
 * leaves both unset so they can be assigned afterwards.
 */
namespace JalviRix.core.sync.bean
{
    /// <summary>
    /// 文件分块策略
    /// </summary> 
    public class HWFileChunkStrategy
    {
        /// <summary>
        /// @".*"：表示满足所有后缀的文件。
        /// </summary> 
        public string extension { get; set; }
        public long chunkSize { get; set; }

        public HWFileChunkStrategy()
        {
        }

        public HWFileChunkStrategy(string extension, long chunkSize)
        {
            this.extension = extension;
            this.chunkSize = chunkSize;
        }
    }
}
