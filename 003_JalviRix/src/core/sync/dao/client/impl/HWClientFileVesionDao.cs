/*
 * Stores one client file-version object per file and user as UTF-8 JSON in the local config
 * directory, and reads it back. Both methods run the same checks in the same order: the global
 * root setting, then fileId and uid, then that the config directory exists. Both build the same
 * file name, so a saved object is found again only with the same fileId and uid pair. Every
 * failure is caught and logged, and comes back as false with the exception message in msg.
 */
using JalviRix.common;
using JalviRix.core.sync.bean;
using JalviRix.core.sync.util;
using log4net;
using System;
using System.Reflection;
using System.Text;

namespace JalviRix.core.sync.dao.client.impl
{
    internal class HWClientFileVesionDao : IHWClientFileVesionDao
    {
        private static readonly ILog loger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <inheritdoc />
        public bool Save2File(string fileId, string uid, HWClientFileVesion clientFileVesion, out string msg)
        {
            msg = "";
            bool success = false;
            try
            {
                HWSyncFileUtil.CheckRootSetting();
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);
                // A null object is rejected before any path is built, so no empty file is written
                // for it.
                if (clientFileVesion == null)
                {
                    throw new Exception("参数异常：【clientFileVesion】不能为空。");
                }

                string localFileConfigRoot = HWFileSyncGlobalSetting.LocalFileConfigRoot;
                CheckLocalFileConfigRoot(localFileConfigRoot);

                // With fileId "42" and uid "7" the file is "42#7#cfv.rws". Read2ObjectFromFile
                // builds the identical name, so the two methods must change together.
                string targetFile = System.IO.Path.Combine(localFileConfigRoot, fileId + "#" + uid + "#cfv.rws");
                string json = HWJsonUtil.Serialize(clientFileVesion);
                // WriteAllText replaces any earlier content, so each save keeps only the latest
                // version object.
                System.IO.File.WriteAllText(targetFile, json, Encoding.UTF8);
                success = true;
            }
            catch (Exception e)
            {
                loger.Error("写入文件发生异常：", e);
                msg = e.Message;
                success = false;
            }

            return success;
        }

        /// <inheritdoc />
        public bool Read2ObjectFromFile(string fileId, string uid, out HWClientFileVesion clientFileVesion, out string msg)
        {
            clientFileVesion = null;
            msg = "";
            bool success = false;
            try
            {
                HWSyncFileUtil.CheckRootSetting();
                HWSyncFileUtil.CheckFileIdAndUID(fileId, uid);

                string localFileConfigRoot = HWFileSyncGlobalSetting.LocalFileConfigRoot;
                CheckLocalFileConfigRoot(localFileConfigRoot);

                string targetFile = System.IO.Path.Combine(localFileConfigRoot, fileId + "#" + uid + "#cfv.rws");

                // A missing file is not an error: the method returns true with a null object.
                // Callers can tell "nothing saved yet" (true, null) apart from a failed read
                // (false).
                if (System.IO.File.Exists(targetFile))
                {
                    string json = System.IO.File.ReadAllText(targetFile, Encoding.UTF8);
                    if (string.IsNullOrEmpty(json))
                    {
                        clientFileVesion = null;
                        success = true;
                    }
                    clientFileVesion = HWJsonUtil.Deserialize<HWClientFileVesion>(json);
                    success = true;
                }
                else
                {
                    clientFileVesion = null;
                    success = true;
                }
            }
            catch (Exception e)
            {
                loger.Error("读取文件发生异常：", e);
                msg = e.Message;
                clientFileVesion = null;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// 检查配置文件的根路径
        /// </summary>
        ///<param name="localFileConfigRoot">本地文件配置路径</param>
        private void CheckLocalFileConfigRoot(string localFileConfigRoot)
        {
            if (string.IsNullOrEmpty(localFileConfigRoot))
            {
                throw new Exception("本地配置文件路径不能为空！");
            }
            // The directory is only checked here, never created, so it must exist before either
            // method is called.
            if (!System.IO.Directory.Exists(localFileConfigRoot))
            {
                throw new Exception("本地配置文件路径【" + localFileConfigRoot + "】不存在！");
            }
        }
    }
}
