/*
 * Holds the sync client's settings in static fields, so each application domain has its own copy
 * and every sync client needs its own domain. The two root paths can each be set once, only to an
 * existing directory, and are stored trimmed; a second set throws. Timeout and retry count are
 * raised to a floor when set below it, and the HTTP proxy is stored as given.
 */
using JalviRix.bean;
using System;
using System.IO;

namespace JalviRix
{
    /// <summary>
    /// 文件同步客户端全局配置属性
    /// </summary>
    public class HWFileSyncGlobalSetting
    {

        /// <summary>
        /// 网络通讯连接超时时长（单位.毫秒）
        /// </summary>
        private static int _connectionTimeout = 20000;// 默认是20秒

        /// <summary>
        /// 网络通讯最大出错重试次数
        /// </summary>
        private static int _maxErrorRetry = 3;// 默认是错误重试三次

        /// <summary>
        /// Stays null until SyncRoot is set. Null also marks the property as still settable.
        /// </summary>
        private static String _syncRoot = null;

        private static String _localFileConfigRoot = null;

        /// <summary>
        /// 【很重要】【设置文件同步客户端全局文件根路径】
        /// 该参数标明文件同步的根路径
        /// 【注意：对于.Net应用程序域，每个应用程序域中的静态属性都只实例化了一份副本，所以，必须为每一个同步应用程序都要生成一个新的应用程序域，且要在运行同步功能前实例化】
        /// </summary>
        public static String SyncRoot
        {
            set
            {
                if (_syncRoot == null)
                {
                    // The directory check uses the trimmed value, so " C:\sync " passes when
                    // C:\sync exists and is stored as "C:\sync".
                    if (string.IsNullOrEmpty(value) || !Directory.Exists(value.Trim()))
                    {
                        throw new Exception("参数无效：_syncRoot必须是一个有效的目录！！");
                    }
                    _syncRoot = value.Trim();
                }
                else
                {
                    // Throws even when the new value equals the current one.
                    throw new Exception("_syncRoot已经被设置成了【" + _syncRoot + "】，不能重复设置值。");
                }
            }

            get
            {

                // Returns null if the setter has not yet run in this domain.
                return _syncRoot;
            }
        }


        /// <summary>
        ///【设置文件同步客户端全局文件根路径】很重要的参数
        /// 该参数值表示本地记录文件同步配置信息的目录,默认值为文件同步根目录。
        /// 【注意：对于.Net应用程序域，每个应用程序域中的静态属性都只实例化了一份副本，所以，必须为每一个同步应用程序都要生成一个新的应用程序域，且要在运行同步功能前实例化】
        /// </summary>
        public static String LocalFileConfigRoot
        {
            set
            {
                // Follows the same write-once and existing-directory rule as SyncRoot.
                if (_localFileConfigRoot == null)
                {
                    if (string.IsNullOrEmpty(value) || !Directory.Exists(value.Trim()))
                    {
                        throw new Exception("参数无效：LocalFileConfigRoot必须是一个有效的目录！");
                    }
                    _localFileConfigRoot = value.Trim();
                }
                else
                {
                    throw new Exception("LocalFileConfigRoot已经被设置成了【" + _localFileConfigRoot + "】，不能重复设置值。");
                }
            }

            get
            {

                return _localFileConfigRoot;
            }
        }


        /// <summary>
        /// 【设置文件同步客户端全局网络通讯连接超时时长】
        ///  【注意：对于.Net应用程序域，每个应用程序域中的静态属性都只实例化了一份副本，所以，必须为每一个同步应用程序都要生成一个新的应用程序域，且要在运行同步功能前实例化】
        /// </summary>
        public static int ConnectionTimeout
        {
            set
            {
                // Values below 20000 ms, including zero and negatives, become 20000. For example,
                // 15000 stores 20000, while 30000 stays 30000.
                if (value < 20000)
                {
                    _connectionTimeout = 20000;
                }
                else
                {
                    _connectionTimeout = value;
                }
            }

            get
            {

                return _connectionTimeout;
            }
        }

        /// <summary>
        /// 【设置文件同步客户端全局网络通讯最大重试次数】
        ///  【注意：对于.Net应用程序域，每个应用程序域中的静态属性都只实例化了一份副本，所以，必须为每一个同步应用程序都要生成一个新的应用程序域，且要在运行同步功能前实例化】
        /// </summary>
        public static int MaxErrorRetry
        {
            set
            {
                // Counts below 3 become 3. For example, 0 or -1 store 3, while 5 stays 5.
                if (value < 3)
                {
                    _maxErrorRetry = 3;
                }
                else
                {
                    _maxErrorRetry = value;
                }
            }

            get
            {

                return _maxErrorRetry;
            }
        }
        /// <summary>
        ///  Http客户端代理配置
        ///  【注意：对于.Net应用程序域，每个应用程序域中的静态属性都只实例化了一份副本，所以，必须为每一个同步应用程序都要生成一个新的应用程序域，且要在运行同步功能前实例化】
        /// </summary>
        public static HWClientHttpProxy ClientHttpProxy { get; set; }
    }
}
