namespace JalviRix
{
    /// <summary>
    /// 文件指纹计算器
    /// </summary>
    public interface IFileFingerprintCalculator
    {
        /// <summary>
        /// 计算文件的指纹值
        /// </summary>
        /// <param name="fileFullPath"></param>
        /// <returns></returns>
        string Calculate(string fileFullPath);

        /// <summary>
        /// Fingerprints count bytes starting at offset. It must equal the path overload for the
        /// same bytes.
        /// </summary>
        string Calculate(byte[] buffer, int offset, int count);

    }
}
