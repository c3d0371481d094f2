/*
 * Turns a transported upload-token string into an HWOSSUploadToken: URL-decode it, convert the
 * URL-safe Base64 back to standard Base64, decode the bytes as UTF-8 JSON, then deserialize.
 * Decode catches every failure along that chain, logs it and returns false.
 */
using JalviRix.bean;
using log4net;
using System;
using System.Reflection;
using System.Text;
using System.Web;

namespace JalviRix.common
{
    internal class HWAliyunTokenUtil
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 解码阿里云token
        /// </summary>
        /// <param name="aliyunTokenStr">{FileKey}</param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static bool Decode(string aliyunTokenStr, out HWOSSUploadToken token)
        {
            bool success = false;
            // token stays null whenever false is returned, because only the last deserialization
            // step assigns it.
            token = null;

            try
            {
                string base64StrSafeUrl = HttpUtility.UrlDecode(aliyunTokenStr, Encoding.UTF8);

                string base64Str = URLSafeBase64Util.decodeBase64SafeUrl2Base64String(base64StrSafeUrl);

                string json = Base64Decode(Encoding.UTF8, base64Str);

                token = HWJsonUtil.Deserialize<HWOSSUploadToken>(json);

                success = true;
            }
            catch (Exception e)
            {
                success = false;

                logger.Error("阿里云token解码异常：", e);
            }
            return success;
        }

        private static string Base64Decode(Encoding encodeType, string base64Str)
        {
            string decode = string.Empty;
            // Invalid Base64 throws here, outside the inner try, so the exception reaches Decode
            // and is caught there.
            byte[] bytes = Convert.FromBase64String(base64Str);
            try
            {
                decode = encodeType.GetString(bytes);
            }
            catch
            {
                // If turning the bytes into text fails, the Base64 input itself is returned
                // instead.
                decode = base64Str;
            }
            return decode;
        }
    }
}
