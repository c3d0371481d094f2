/*
 * Holds the hash and key returned for an upload.
 */
using System;

namespace JalviRix.bean
{
    public class QiNiuFileUploadResponse
    {
        public String hash { get; set; }

        public String key { get; set; }
    }
}
