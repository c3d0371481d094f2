/*
 * Resolves a storage-type key to a shared server file storage DAO. The instance is built by
 * reflection from a class named "JalviRix.core.sync.dao.server.impl.HWServerFileStorageDao4" plus
 * the key, then cached in a static map for later calls.
 */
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
            IHWServerFileStorageDao serverFileStorageDao = null;
            // A miss leaves serverFileStorageDao null, which sends control into the reflection
            // branch.
            serverFileStorageDaoInstanceMap.TryGetValue(storageType, out serverFileStorageDao);
            if (serverFileStorageDao == null)
            {
                // The key is appended to the class name as is, so "X" loads
                // HWServerFileStorageDao4X. If no such type exists, GetType returns null and
                // CreateInstance then throws.
                Type daoType = System.Type.GetType("JalviRix.core.sync.dao.server.impl.HWServerFileStorageDao4" + storageType);
                serverFileStorageDao = (IHWServerFileStorageDao)System.Activator.CreateInstance(daoType);
                // The update delegate returns the instance just built, so this call's instance
                // replaces any entry already stored for the key.
                serverFileStorageDaoInstanceMap.AddOrUpdate(storageType, serverFileStorageDao, delegate(String k, IHWServerFileStorageDao v)
                {
                    return serverFileStorageDao;
                });
            }
            return serverFileStorageDao;
        }
    }
}
