// Stand-in for the Qiniu SDK's URL-safe Base64 helper (Qiniu.Util), which no registry here serves.
using System;

namespace Qiniu.Util
{
    public static class Base64URLSafe
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
