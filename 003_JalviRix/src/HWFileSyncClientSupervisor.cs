using JalviRix.bean;
using JalviRix.common;
using JalviRix.core.sync;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace JalviRix
{
    /// <summary>
    /// 启动一个HW文件同步客户端实例，该实例运行在一个新的独立的应用程序域里
    /// </summary>
    public class HWFileSyncClientSupervisor
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Names of clients that started successfully in this process; used to reject a second
        /// client with the same friendly name.
        /// </summary>
        private static BlockingCollection<string> friendlyAppNameCollection = new BlockingCollection<string>();

        /// <summary>
        /// 启动一个HW文件同步客户端实例，该实例运行在一个新的独立的应用程序域里
        ///  【提请注意：参数和环境设置务必正确，太多的细节这里并没有体现，
        ///  当启动不成功时，请务必先查看日志，确定失败的原因，
        /// 极大多数失败原因是因为参数和环境设置有问题导致】
        /// </summary>
        /// <param name="fileSyncClientProxy">文件同步客户端实例的代理，启动失败时为null。</param>
        /// <param name="friendlyAppName">按照应用程序域命令规则的应用程序域名称，同一进程里不可重复，应当具有可读性和一定的含义，在日志里会体现出该名称</param>
        /// <param name="fileSyncBusinessHandler">文件同步业务回调函数实现实例</param>
        /// <param name="syncRoot">本地同步文件根路径【非常重要参数，本地同步操作的所有文件都在该根路径之下】</param>
        /// <param name="localFileConfigRoot">本地记录服务器同步文件配置信息根路径【非常重要参数，上次最后一次的同步记录就保存/读取在该根路径之下】</param>
        /// <param name="connectionTimeout">网络通讯连接超时时长，默认是30秒，若提供的数值小于20秒则按照20秒执行，且建议不要修改该值</param>
        /// <param name="maxErrorRetry">最大出错重试次数，若提供的数值小于3次则按照3次默认值执行【对本地文件的记录信息有影响】</param>
        /// <param name="httpProxy">http代理配置，需要走代理时必须提供，否则代理不会生效</param>
        /// <returns>启动是否成功，返回true表示启动成功，否则启动失败。</returns>
        public static bool StartupNewOneClient(out HWFileSyncClient fileSyncClientProxy, string friendlyAppName, IHWFileSyncBusinessHandler fileSyncBusinessHandler, 
            string syncRoot, string localFileConfigRoot, int connectionTimeout = 30000, int maxErrorRetry = 3, HWClientHttpProxy httpProxy = null)
        {

            fileSyncClientProxy = null;
            bool startSucess = false;
            AppDomain newAppDomain = null;
            try
            {
                if (string.IsNullOrEmpty(friendlyAppName) || string.IsNullOrEmpty(syncRoot) || string.IsNullOrEmpty(localFileConfigRoot) || fileSyncBusinessHandler == null)
                {
                    throw new Exception("参数错误：friendlyAppName、syncRoot、localFileConfigRoot和fileSyncBusinessHandler都不能为空！");
                }
                // A name is only added after a successful start, so a name whose start failed can
                // be used again. It is checked as it is kept: trimmed.
                friendlyAppName = friendlyAppName.Trim();
                if (friendlyAppNameCollection.Contains(friendlyAppName))
                {
                    throw new Exception("参数错误：指定的参数【friendlyAppName】的值【" + friendlyAppName + "】已经存在，该参数值在一个进程里不允许重复！");
                }
                // The handler goes to the new domain through SetData, so it must be serializable
                // to cross the domain boundary. A copy arrives there, not this instance.
                if (fileSyncBusinessHandler.GetType().GetCustomAttribute(typeof(System.SerializableAttribute)) == null)
                {
                    throw new Exception("实现【IHWFileSyncBusinessHandler】接口的【" + fileSyncBusinessHandler.GetType().Name + "】类上必须加上[Serializable]属性！");
                }


                // Each client gets its own domain so that the static HWFileSyncGlobalSetting
                // values exist once per client instead of once per process.
                newAppDomain = AppDomain.CreateDomain(friendlyAppName);
                // Callbacks from the new domain run here and find it by its name.
                AppDomainHelper.Register(friendlyAppName, newAppDomain);
                // These keys must match the GetData names read in
                // InitFileSyncGlobalSettingInNewAppDomain.
                newAppDomain.SetData("fileSyncBusinessHandler", fileSyncBusinessHandler);// 设定文件同步结果处理器
                newAppDomain.SetData("syncRoot", syncRoot);// 设定文件同步跟目录
                newAppDomain.SetData("localFileConfigRoot", localFileConfigRoot);// 设定本地文件配置的记录目录
                newAppDomain.SetData("connectionTimeout", connectionTimeout);// 设定网络连接超时时长
                newAppDomain.SetData("maxErrorRetry", maxErrorRetry);// 设定出错重传次数
                newAppDomain.SetData("httpProxy", httpProxy);// 设定http代理信息
                newAppDomain.SetData("friendlyAppName", friendlyAppName);// 设定应用程序域名称
                newAppDomain.SetData(AppDomainHelper.DefaultAppDomainDataKey, AppDomain.CurrentDomain);// 设定运行业务处理器的应用程序域

                // Runs inside the new domain before the client is created, so the global settings
                // are already in place when HWFileSyncClient is instantiated.
                newAppDomain.DoCallBack(new CrossAppDomainDelegate(InitFileSyncGlobalSettingInNewAppDomain));

                // 新应用程序域启动，并创建【HWFileSyncClient】实例对象，并返回到本应用程序继续使用。
                Type fileSyncClientType = typeof(HWFileSyncClient);
                string assemblyName = fileSyncClientType.Assembly.FullName;
                string typeName = fileSyncClientType.FullName;
                // The instance is created in the new domain and its reference is handed back
                // across the boundary to the caller.
                fileSyncClientProxy = (HWFileSyncClient)newAppDomain.CreateInstanceAndUnwrap(assemblyName, typeName);


                startSucess = true;
                friendlyAppNameCollection.Add(friendlyAppName);
                logger.Debug("在新的应用程序域【" + friendlyAppName + "】里启动新的文件同步客户端成功！");

            }
            catch (Exception ex)
            {
                // Any validation or start failure lands here, is logged, and the method returns
                // false. A domain already created for the failed start is unloaded.
                logger.Error("加载启动运行在独立应用程序池的北辰文件同步客户端发生异常：", ex);
                startSucess = false;
                if (newAppDomain != null)
                {
                    AppDomain.Unload(newAppDomain);
                }
            }

            return startSucess;

        }




        /// <summary>
        /// 用于初始化新的应用程序域里的文件同步全局设置
        /// </summary>
        private static void InitFileSyncGlobalSettingInNewAppDomain()
        {

            try
            {
                // This method executes in the new domain, so it can only see values passed through
                // SetData, not variables of the caller.
                string sFriendlyAppName = (string)AppDomain.CurrentDomain.GetData("friendlyAppName");
                // 初始化日志处理器                
                JalviRix.Log4Net.MyLog4Net.initLog4Net("AppDomain__" + sFriendlyAppName);

                logger.Debug("【InitFileSyncGlobalSettingInNewAppDomain】当前运行在【" + AppDomain.CurrentDomain.FriendlyName + "】应用程序域里！");

                // 【设置文件同步客户端全局文件根路径】很重要的参数
                string syncRoot = (string)AppDomain.CurrentDomain.GetData("syncRoot");
                string localFileConfigRoot = (string)AppDomain.CurrentDomain.GetData("localFileConfigRoot");

                // 设置网络连接超时时长
                int connectionTimeout = (int)AppDomain.CurrentDomain.GetData("connectionTimeout");

                // 设置出错重传次数
                int maxErrorRetry = (int)AppDomain.CurrentDomain.GetData("maxErrorRetry");

                // 设置Http连接代理
                HWClientHttpProxy httpProxy = (HWClientHttpProxy)AppDomain.CurrentDomain.GetData("httpProxy");


                // 设定全局属性
                HWFileSyncGlobalSetting.SyncRoot = syncRoot;
                // The SyncRoot and LocalFileConfigRoot setters throw if the directory is missing
                // or already set. Such errors are logged in the new domain by the catch below and
                // passed on through DoCallBack, so StartupNewOneClient fails.
                HWFileSyncGlobalSetting.LocalFileConfigRoot = localFileConfigRoot;
                HWFileSyncGlobalSetting.ConnectionTimeout = connectionTimeout;
                HWFileSyncGlobalSetting.MaxErrorRetry = maxErrorRetry;
                HWFileSyncGlobalSetting.ClientHttpProxy = httpProxy;


                logger.Debug("【InitFileSyncGlobalSettingInNewAppDomain】执行完毕");

            }
            catch (Exception ex)
            {
                logger.Error("初始化文件同步全局设置发生异常：", ex);
                throw;
            }
        }


    }
}
