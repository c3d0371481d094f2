/*
 * Internal bean for server-to-client data: server time, a request-encryption flag and a public
 * key.
 */
namespace JalviRix.bean
{
    /// <summary>
    /// 服务器信息，server————>client
    /// </summary>
    class ServerInfo
    {
        public long serverTime { get; set; }

        public bool needEncryptRequest { get; set; }

        public string publicKey4URLSafe { get; set; }
    }
}
