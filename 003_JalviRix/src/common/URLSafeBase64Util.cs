/*
 * Converts between standard Base64 and its URL-safe form, which drops '=' padding and uses '-' and
 * '_' in place of '+' and '/'.
 */
using System;

namespace JalviRix.common
{
    internal class URLSafeBase64Util
    {
        /// <summary>
        /// 将一个标准的base64字符串转换为安全的URL
        /// </summary>
        /// <param name="base64String">标准的base64</param>
        /// <returns></returns>
        public static string encodeBase64String2SafeUrl(string base64String)
        {
            return base64String.TrimEnd(new char[] { '=' }).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// 将一个使用安全的URL base编码的字符串，转换为标准的base64编码的字符串
        /// </summary>
        /// <param name="base64SafeUrlString"></param>
        /// <returns></returns>
        public static string decodeBase64SafeUrl2Base64String(string base64SafeUrlString)
        {
            string base64String = base64SafeUrlString.Replace('_', '/').Replace('-', '+');
            // Padding is rebuilt from the length: "YWI" (remainder 3) becomes "YWI=", remainder 2
            // gets "==", and remainders 0 and 1 get nothing.
            switch (base64SafeUrlString.Length % 4) // 计算补齐
            {
                case 2:
                    base64String += "==";
                    break;
                case 3:
                    base64String += "=";
                    break;
            }

            return base64String;
        }
    }
}
