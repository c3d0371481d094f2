using System;
using System.Collections.Concurrent;

namespace JalviRix.core.sync.dao.server
{
    /// <summary>
    /// 文件服务器文件存储DAO 工具类
    /// </summary>
    internal class HWServerFileStorageDaoLoader
    {
        // STORAGE_TYPE ==> META_TYPE(Instance)
        private static ConcurrentDictionary<string, IHWServerFileStorageDao> serverFileStorageDaoInstanceMap 
            = new ConcurrentDictionary<string, IHWServerFileStorageDao>();

        protected internal static IHWServerFileStorageDao GetServerFileStorageDao(String storageType)
        {
            IHWServerFileStorageDao metaObj = null;
            serverFileStorageDaoInstanceMap.TryGetValue(storageType, out metaObj);
            if (metaObj == null)
            {
                // The type name is built as "HWServerFileStorageDao4" plus storageType; an unknown
                // type makes GetType return null and CreateInstance throw. storageType must not be
                // null, because TryGetValue throws on a null key.
                Type metaFactoryType = System.Type.GetType("JalviRix.core.sync.dao.server.impl.HWServerFileStorageDao4" + storageType);
                metaObj = (IHWServerFileStorageDao)System.Activator.CreateInstance(metaFactoryType);
                // Two threads may each create an instance; the last write wins, and an earlier
                // caller may keep using its own copy.
                serverFileStorageDaoInstanceMap.AddOrUpdate(storageType, metaObj, delegate(String k, IHWServerFileStorageDao v)
                {
                    return metaObj;
                });
            }
            return metaObj;
        }
    }
}
