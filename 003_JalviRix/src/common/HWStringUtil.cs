/*
 * String helpers: one collects the distinct placeholder names between a pair of delimiter
 * characters, the other produces a lowercase hex MD5 of text in a chosen encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace JalviRix.common
{
    internal class HWStringUtil
    {
        /// <summary>
        /// 提取文本中的占位符
        /// </summary>
        /// <param name="text"></param>
        /// <param name="startPattern4Placeholder"></param>
        /// <param name="endPattern4Placeholder"></param>
        /// <returns></returns>
        public static ISet<string> getPlaceholders(string text, char startPattern4Placeholder, char endPattern4Placeholder)
        {
            // Both delimiters are backslash-escaped, and the lazy .*? stops at the first closing
            // delimiter, so with '{' and '}' the text "{a} and {b}" yields a and b. Because '.'
            // does not match newlines, a placeholder cannot span lines.
            Regex regexFindPlaceholder = new Regex("\\" + startPattern4Placeholder + ".*?" + "\\" + endPattern4Placeholder);
            MatchCollection matchResults = regexFindPlaceholder.Matches(text);

            ISet<string> placeholders = new HashSet<string>();
            foreach (Match match in matchResults)
            {
                // Trim removes every leading and trailing delimiter character, so a match such as
                // "{{a}" yields a; the HashSet drops repeated names.
                string placeholder = match.Value.Trim(new char[] { startPattern4Placeholder, endPattern4Placeholder });
                //step 2 将找到的占位符字符串中的 和 去掉
                placeholders.Add(placeholder);
            }

            return placeholders;
        }

        #region 单向散列算法

        /// <summary>
        /// 取文本的MD5码
        /// </summary>
        /// <param name="encode">编码方式</param>
        /// <param name="sourceString">文本</param>
        /// <returns></returns>
        public static string getMD5String(Encoding encode, string sourceString)
        {
            MD5 md5 = MD5.Create();
            byte[] hashBytes = md5.ComputeHash(encode.GetBytes(sourceString));

            StringBuilder builder = new StringBuilder();
            // Two lowercase hex digits per byte turn the 16-byte digest into 32 characters.
            for (int i = 0; i < hashBytes.Length; i++)
            {
                builder.Append(hashBytes[i].ToString("x2"));
            }
            return builder.ToString();
        }
        #endregion

    }
}
