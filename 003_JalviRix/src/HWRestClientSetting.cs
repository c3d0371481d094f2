/*
 * Keeps a process-wide list of server domains for which request encryption is switched off.
 * HWHTTPSecurity.getServerInfo checks this list before asking a server for its security policy,
 * and returns null for a listed domain. Both methods first pass the domain through
 * HWRestExecutor.handlerServerDomainName, so a domain is stored and looked up in the same
 * normalised form.
 */
using JalviRix.core.rest;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JalviRix
{
    /// <summary>
    /// 说明：HWRestClient全局环境的设置。必须先设置再发HTTP请求。
    /// </summary>
    public class HWRestClientSetting
    {
        private static ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 需要禁用请求安全策略的服务器组。
        /// </summary>
        private static List<string> servers2DisableRequestEncrypt = new List<string>();

        /// <summary>
        /// 指定serverDomainName的服务器集群禁用某些机制,如：安全策略、断点续传。目前只实现了安全策略的禁用。
        /// </summary>
        /// <param name="serverDomainName">服务器域名(ipv4需要提供端口号)</param>   
        public static void DisableRequestEncrypt(string serverDomainName)
        {
            // Any failure, including one from normalising the domain, is logged and swallowed, so
            // the caller gets no error and the list is unchanged.
            try
            {
                //去掉协议
                serverDomainName = HWRestExecutor.handlerServerDomainName(serverDomainName);
                //不重复添加
                if (!servers2DisableRequestEncrypt.Contains(serverDomainName))
                {
                    servers2DisableRequestEncrypt.Add(serverDomainName);
                    logger.Debug("!!!设置【" + serverDomainName + "】禁用请求安全策略成功！");
                }
            }
            catch (Exception e)
            {
                logger.Error("设置Rest客户端禁用安全策略失败：", e);
            }
        }

        /// <summary>
        /// 指定serverDomainName的服务器集群禁用请求的安全策略。
        /// </summary>
        /// <param name="serverDomainName">服务器域名(ipv4需要提供端口号)</param>
        /// <returns>true:禁用  false:未禁用</returns>
        public static bool IsDisableRequestEncrypt(string serverDomainName)
        {
            //去掉协议
            serverDomainName = HWRestExecutor.handlerServerDomainName(serverDomainName);
            // Unlike DisableRequestEncrypt, this has no try block, so an exception from
            // normalisation reaches the caller.
            return servers2DisableRequestEncrypt.Contains(serverDomainName);
        }

    }
}
