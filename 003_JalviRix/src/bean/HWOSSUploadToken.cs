/*
 * Internal bean for an upload token record. Every member is an auto-property, so the strings and
 * userMetadatas stay null and n2ccmd5 stays false until assigned.
 */
using System;
using System.Collections.Generic;

namespace JalviRix.bean
{
    class HWOSSUploadToken
    {
        public String ossep { get; set; } //访问域名：注意该域名已经属于oss的原始域名，不会被CDN劫持者

        public String akid { get; set; }

        public String aks { get; set; }

        public String st { get; set; }

        public String bk { get; set; }

        public String fk { get; set; }

        public Boolean n2ccmd5 { get; set; } //标记是否需要服务端执行nginx到ccache的files服务器拷贝动作，默认为false:表示客户端传输完文件会分发到ccache，相当于默认cdn已经预热。有些文件不存在分发到ccache节点一说，如开机动画或者文件的服务分块，此时就必需为true

        public String cburl { get; set; }

        public String cbb4url { get; set; }

        /// <summary>
        /// Null unless assigned, so readers must allow for no metadata at all.
        /// </summary>
        public Dictionary<String, String> userMetadatas { get; set; }
    }
}
