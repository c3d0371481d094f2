/*
 * Internal contract that saves and reads a client file version record for each fileId and uid,
 * returning success as a bool with a message passed out.
 */
using JalviRix.core.sync.bean;

namespace JalviRix.core.sync.dao.client
{
    /// <summary>
    /// 客户端文件数据访问接口
    /// </summary>
    interface IHWClientFileVesionDao
    {
        bool Save2File(string fileId, string uid, HWClientFileVesion clientFileVesion, out string msg);

        bool Read2ObjectFromFile(string fileId, string uid, out HWClientFileVesion clientFileVesion, out string msg);

    }
}
