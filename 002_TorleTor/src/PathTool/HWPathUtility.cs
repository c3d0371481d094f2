/*
 * Resolves the folders and settings files of a plugin install from the location of its assembly,
 * and reads server addresses from an INI file under that install. The install root is worked out
 * once from the assembly's folder and cached in a static field, and several paths built on it are
 * cached too, so every later getter returns paths under that first root. SetDllLocation only takes
 * effect if it runs before the first call that reads the location. The class also creates folders
 * that grant the Users group full control and copies directory trees recursively, swallowing
 * errors in both.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Reflection;
using System.Security.Principal;

namespace TorleTor.PathTool
{
    /// <summary>
    /// 插件程序的路径工具
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class HWPathUtility
    {
        /// <summary>
        /// Cached assembly path. It is filled by SetDllLocation or by the first GetDllLocation;
        /// values already derived from it stay cached even if it is replaced later.
        /// </summary>
        private static string _dllLocation = null;

        /// <summary>
        /// Install root, set by the first GetRootPath call and never reset.
        /// </summary>
        private static string _strRootPath = null;

        /// <summary>
        /// Name of the folder holding the assembly, cached on first use by GetDllFatherDicName.
        /// </summary>
        private static string _fatherDicName = null;

        /// <summary>
        /// This path and the two template paths below are built from the root on first request and
        /// then reused.
        /// </summary>
        private static string _openTaskFilePath = null;

        private static string _rfaTemplatePath = null;

        private static string _rvtTemplatePath = null;

        //服务器地址一般配置在根目录的config\ServerInfo.ini中；
        //未配置时返回默认地址，为了兼容之前没有配置信息的桌面程序
        public static string GetServerDomainAddress()
        {
            // Reads ServerDomain from config\ServerInfo.ini under the cached root. When the value
            // read is null or empty, the fixed default is returned instead.
            string settingIniFile = GetConfigServerInfoInI();
            string strDomain = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "ServerDomain", settingIniFile);
            if (String.IsNullOrEmpty(strDomain))
            {
                return "common.bimserver.example";
            }
            return strDomain; 
        }

        /// <summary>
        /// Same lookup as GetServerDomainAddress, but for the CommonServerDomain key, with the same
        /// kind of fallback.
        /// </summary>
        public static string GetCommonServerDomainAddress()
        {
            string settingIniFile = GetConfigServerInfoInI();
            string strDomain = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "CommonServerDomain", settingIniFile);
            if (String.IsNullOrEmpty(strDomain))
            {
                return "common.bimserver.example";
            }
            return strDomain;
        }

        /// <summary>
        /// Takes the root explicitly instead of using the cached one, so it can read another
        /// install's settings. The fallback depends on the product id: 1 and 6 get their own
        /// defaults, and any other id, for example 3, gets the https address.
        /// </summary>
        public static string GetServerDomainAddress(string rootPath,int iProductId)
        {
           string serverIniFile=  Path.Combine(rootPath, "config", "ServerInfo.ini");
            string strDomain = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "ServerDomain", serverIniFile);
            if (string.IsNullOrEmpty(strDomain))
            {
                if (iProductId == 1)
                {
                    return "client.familylib.example";
                }
                else if (iProductId == 6)
                {
                    return "common.bimserver.example";
                }
                else
                {
                    return "https://client.modeling.example";
                }
            }
            return strDomain;
        }
        /// <summary>
        /// Explicit-root counterpart of GetCommonServerDomainAddress; its fallback does not depend
        /// on any product id.
        /// </summary>
        public static string GetCommonServerDomainAddress(string rootPath)
        {
            string serverIniFile = Path.Combine(rootPath, "config", "ServerInfo.ini");
            string strDomain = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "CommonServerDomain", serverIniFile);
            if (string.IsNullOrEmpty(strDomain))
            { 
                    return "common.bimserver.example";
            }
            return strDomain;
        }

        //公共配置文件目录，可以由多个产品共用
        public static string GetCommonConfigDir()
        {
            // CommonApplicationData is machine-wide, so every user and product on the machine
            // resolves the same folder; nothing is created here.
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programDataPath, "GaltaRiaProgram", "commonConfig");
        }
        //同名账号可重名登录不同的企业的信息，这里用公共配置文件来表示登录信息
        public static string GetCommonLoginIniDir()
        {
            // Returns the path of an INI file inside the common config folder; the file is neither
            // created nor checked.
            return Path.Combine(GetCommonConfigDir(), "LoginInfo.ini");
        }

       /// <summary>
       /// Null or empty input is ignored and keeps the current value. This must run before the
       /// first GetRootPath, GetDllFatherDicName or cached path getter for those to use the given
       /// location.
       /// </summary>
       public static void SetDllLocation(string PathInAddin)
        {
            if (!string.IsNullOrEmpty(PathInAddin))
            {
                _dllLocation = PathInAddin;
            }
        }
        /// <summary>
        /// 获得程序集的路径
        /// </summary>
        /// <returns>程序集的路径</returns>
        public static string GetDllLocation()
        {
            // The executing assembly's file path is used only when nothing was set, so a location
            // passed in by the host takes priority.
            if (_dllLocation == null)
            {
                _dllLocation = Assembly.GetExecutingAssembly().Location;
            }
            return _dllLocation;

        }

        /// <summary>
        /// 获得当前目录
        /// </summary>
        /// <returns>当前目录</returns>
        public static string GetCurDir()
        {
            // The location is a file path, so its Parent is the folder holding the assembly.
            DirectoryInfo dirInfo = new DirectoryInfo(GetDllLocation());
            return dirInfo.Parent.FullName;
        }

        //获得根目录
        public static string GetRootPath()
        {
            // Example: an assembly in ...\Plugin\2019\x.dll has the folder name 2019, so the root
            // becomes ...\Plugin. A folder named Bin is handled the same way, and any other folder
            // is itself the root.
            if (_strRootPath == null)
            {
                //当前代码所在目录
                string curDir = Path.GetDirectoryName(GetDllLocation());

                DirectoryInfo dirInfo = new DirectoryInfo(curDir);
                //截取该目录的最后一个名称，如果Revit的版本号，即为联合插件目录
                if (string.Compare(dirInfo.Name, "2014") >= 0 && string.Compare(dirInfo.Name, "2030") <= 0)
                {
                    var parent = Directory.GetParent(curDir);
                    _strRootPath = parent.FullName;
                }
                else if (dirInfo.Name.Equals("Bin"))
                {
                    var parent = Directory.GetParent(curDir);
                    _strRootPath = parent.FullName;
                }
                else
                {
                    _strRootPath = curDir;
                }
            }

            return _strRootPath;
        }
        //获得插件类库所在目录的名称，一般都是2014等版本号
        public static string GetDllFatherDicName()
        {
            // Takes the bare name of the assembly's folder, without the parent-folder adjustment
            // that GetRootPath makes.
            if (_fatherDicName == null)
            {
                //当前代码所在目录
                _fatherDicName = new DirectoryInfo(Path.GetDirectoryName(GetDllLocation())).Name;
            }
            return _fatherDicName;
        }

        //获得安装任务文件路径
        public static string GetOpenTaskFilePath()
        {
            if (_openTaskFilePath == null)
            {
                _openTaskFilePath = Path.Combine(GetRootPath(), "shellData", "task", "openTask.ini");
            }
            return _openTaskFilePath;
        }

        public static string GetrfaTemplatePath()
        {
            if (_rfaTemplatePath == null)
            {
                _rfaTemplatePath = Path.Combine(GetRootPath(), "shellData", "rfaTemplate");
            }
            return _rfaTemplatePath;
        }
        public static string GetrvtTemplatePath()
        {
            if (_rvtTemplatePath == null)
            {
                _rvtTemplatePath = Path.Combine(GetRootPath(), "shellData", "rvtTemplate");
            }
            return _rvtTemplatePath;
        }

        /// <summary>
        /// This getter and the ones below build their path on every call, without caching it or
        /// creating the folder.
        /// </summary>
        public static string GetCacheDirectory()
        {
            return Path.Combine(GetRootPath(), "cache");
        }
        public static string GetImageDirectory()
        {
            return Path.Combine(GetRootPath(), "Image");
        }

        public static string GetTemplateDirectory()
        {
            return Path.Combine(GetRootPath(), "template");
        }
        public static string GetTemplateFamilyDirectory()
        {
            return Path.Combine(GetRootPath(), "TemplateFamily");
        }

        // 获取插件程序配置目录
        public static string GetConfigDirectory()
        {
            return Path.Combine(GetRootPath(), "config");

        }

        //获取算量无忧工具材质库默认的目录
        public static string GetMaterialLibraryDirectory()
        {
            return Path.Combine(GetRootPath(), "MaterialLibrary");
        }
        //获取登录信息配置文件
        public static string GetConfigLoginInfoInI()
        {
            return Path.Combine(GetRootPath(), "config", "LoginInfo.ini");
        }
        //获取消息配置文件
        public static string GetConfigMsgInfoInI()
        {
            return Path.Combine(GetRootPath(), "config", "MsgInfo.ini");
        }
        //获取服务器配置文件
        public static string GetConfigServerInfoInI()
        {
            return Path.Combine(GetRootPath(), "config", "ServerInfo.ini");
        }

        //获取完整的安装任务路径
        public static string GetInstallTaskFilePath()
        {
            return Path.Combine(GetRootPath(), "install.task");
        }

        /// <summary>
        /// 给指定目录添加所有权限
        /// 如果该目录已存在，不会再创建新的目录，但会给该目录添加完全权限，
        /// 没有替换整个目录，适用于创建或维护一个目录期间，由于非创建权限问题，导致不能维护路径目录
        /// </summary>
        /// <param name="dirPath">目录全名</param>
        public static void CreateDirectoryWithFullControl(string dirPath)
        {
            // CreateDirectory does nothing if the folder already exists, so for an existing folder
            // this call only adds the access rule.
            Directory.CreateDirectory(dirPath);
            AddSecurityControll2Folder(dirPath);
        }

        //Users账户授权当前目录和所有子目录以及文件完全控制权限
        public static void AddSecurityControll2Folder(string dirPath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(dirPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.All);
                // ContainerInherit plus ObjectInherit, with no propagation limit, makes the rule
                // reach the folder, all its subfolders and all its files.
                InheritanceFlags inheritanceFlag = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                //添加Users账户和完全控制权限
                FileSystemAccessRule userFileSystemAccessRule = new FileSystemAccessRule("Users", FileSystemRights.FullControl, inheritanceFlag,
                    PropagationFlags.None, AccessControlType.Allow);

                bool isModified = false;
                // Add merges this rule into the existing descriptor rather than replacing other
                // rules; isModified is not checked.
                dSecurity.ModifyAccessRule(AccessControlModification.Add, userFileSystemAccessRule, out isModified);

                // Nothing changes on disk until SetAccessControl writes the descriptor. Any
                // failure here or above, such as lacking the right to change permissions, is
                // swallowed, so the caller gets no signal.
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 从directory XX copy到 directory YY
        /// </summary>
        /// <param name="fromDir">源目录地址</param>
        /// <param name="toDir">目标目录地址</param>
        /// <param name="bOverwrite">选择是否覆盖已有文件</param>
        public static void CopyDir(string fromDir, string toDir, bool bOverwrite)
        {
            try
            {
                // A missing source is a silent no-op. The target folder is still created when the
                // source exists but is empty.
                if (!Directory.Exists(fromDir))
                    return;

                if (!Directory.Exists(toDir))
                {
                    Directory.CreateDirectory(toDir);
                }

                foreach (string fromFile in Directory.GetFiles(fromDir))
                {
                    string fileName = Path.GetFileName(fromFile);
                    string toFile = Path.Combine(toDir, fileName);

                    try
                    {
                        // With bOverwrite false, an existing target file makes Copy throw. That
                        // error, like any other per-file failure, only skips that one file.
                        File.Copy(fromFile, toFile, bOverwrite);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Subfolders are handled recursively after the files, mirroring the tree. An error
                // while listing a folder ends the remaining work for that folder only.
                foreach (string fromSubDir in Directory.GetDirectories(fromDir))
                {
                    string dirName = Path.GetFileName(fromSubDir);
                    string toSubDir = Path.Combine(toDir, dirName);

                    CopyDir(fromSubDir, toSubDir, bOverwrite);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
