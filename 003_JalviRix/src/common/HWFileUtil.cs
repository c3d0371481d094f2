/*
 * File helpers: a lock probe that tries an exclusive open, switches for the Hidden and ReadOnly
 * attributes, and a Base64 MD5 digest of a stream. The attribute methods read the current
 * attributes first and change only the one flag, so other attributes survive and a repeated call
 * changes nothing.
 */
using JalviRix.bean;
using JalviRix.core.sync.bean;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace JalviRix.common
{
    /// <summary>
    /// 文件工具
    /// </summary> 
    public class HWFileUtil
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 指定文件是否被锁定
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool IsFileLocked(FileInfo file)
        {
            try
            {
                // A missing file is reported as not locked.
                if (!file.Exists)
                {
                    return false;
                }
                // An open with FileShare.None throws an IOException if another handle is open on
                // the file, which is what marks it as locked; other exception types, such as
                // access denial, are not caught and reach the caller.
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                return true;
            }

            return false;
        }

        #region 文件读、写权限控制

        public static void Hide(string file)
        {
            FileAttributes attr = File.GetAttributes(file);
            if ((attr & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                File.SetAttributes(file, attr | FileAttributes.Hidden);
            }
        }

        public static void UnHide(string file)
        {
            FileAttributes attr = File.GetAttributes(file);
            if ((attr & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                // XOR clears the flag here only because the check above guarantees it is set.
                File.SetAttributes(file, attr ^ FileAttributes.Hidden);
            }
        }

        public static void ReadOnly(string file)
        {
            FileAttributes attr = File.GetAttributes(file);
            if ((attr & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
            {
                File.SetAttributes(file, attr | FileAttributes.ReadOnly);
            }
        }

        public static void UnReadOnly(string file)
        {
            FileAttributes attr = File.GetAttributes(file);
            if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(file, attr ^ FileAttributes.ReadOnly);
            }
        }

        #endregion

		public static string CalculateAliyunOSSContentMd5(Stream input)
		{
			using (MD5 hasher = MD5.Create())
			{
                // Hashing runs from the current position to the end, then the stream seeks back,
                // so the stream must be seekable and the caller's position is kept; the 16-byte
                // digest becomes a 24-character Base64 string.
                long _oldPosition = input.Position;
                byte[] md5Bin = hasher.ComputeHash(input);
                input.Seek(_oldPosition, SeekOrigin.Begin);

                return Convert.ToBase64String(md5Bin);
            }
		}

    }
}
