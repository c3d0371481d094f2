using System;
using System.Collections.Concurrent;

namespace JalviRix.common
{
    /// <summary>
    /// 应用程序域工具。
    /// 文件同步客户端运行在HWFileSyncClientSupervisor新建的应用程序域里，宿主的业务处理器运行在新建它的应用程序域里。
    /// 依据监管器登记的应用程序域工作，无需通过COM遍历进程中的应用程序域。
    /// </summary>
    internal static class AppDomainHelper
    {
        /// <summary>
        /// The data key under which the supervisor hands each new client domain the domain that
        /// created it.
        /// </summary>
        public const string DefaultAppDomainDataKey = "defaultAppDomain";

        /// <summary>
        /// Client domains created from this domain, by friendly name. Filled by Register in the
        /// creating domain, which is where the callbacks that look them up run.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AppDomain> appDomainMap = new ConcurrentDictionary<string, AppDomain>();

        /// <summary>
        /// 运行宿主业务处理器的应用程序域：在客户端域里是新建它的域，其它域里是当前域。
        /// </summary>
        public static AppDomain DefaultAppDomain
        {
            get { return (AppDomain)AppDomain.CurrentDomain.GetData(DefaultAppDomainDataKey) ?? AppDomain.CurrentDomain; }
        }

        /// <summary>
        /// 登记新建的客户端应用程序域；同名的登记会被替换。
        /// </summary>
        public static void Register(string friendlyName, AppDomain appDomain)
        {
            appDomainMap[friendlyName] = appDomain;
        }

        /// <summary>
        /// 按名称获取从本域新建的客户端应用程序域，没有则返回null。
        /// </summary>
        public static AppDomain GetAppDomain(string friendlyName)
        {
            AppDomain appDomain;
            appDomainMap.TryGetValue(friendlyName, out appDomain);
            return appDomain;
        }
    }
}
