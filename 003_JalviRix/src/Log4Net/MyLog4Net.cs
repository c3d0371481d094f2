/*
 * Loads log4net settings from a "log4net.config" file in the configuration directory, then points
 * every file appender at a file inside a "log" folder under the application root. initLog4Net has
 * to run before logging starts, and it calls initDir first so that both directory fields are set
 * before Configure reads the config path. The log directory is worked out and created only on the
 * first call, but the configuration directory is looked up again on every call.
 */
using TorleTor.PathTool;
using log4net;
using log4net.Appender;
using System.IO;

namespace JalviRix.Log4Net
{
    public class MyLog4Net
    {
        private static string _appRootDir = HWPathUtility.GetRootPath();
        private static string _logDir = null;
        private static string _confDir = null;

        /// <summary>
        /// 指定日志目录，并加载日志路径文件
        /// </summary>
        /// <param name="fileName"></param>
        public static void initLog4Net(string fileName)
        {
            initDir();

            // 读取配置文件中配置的信息
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(_confDir, "log4net.config")));
            // xml 文件中配置的 appender
            foreach (IAppender item in LogManager.GetRepository().GetAppenders())
            {
                // Only appenders that are file appenders get redirected; any other appender keeps
                // the settings it got from the XML.
                log4net.Appender.FileAppender fileAppender = item as log4net.Appender.FileAppender;
                if (fileAppender != null)
                {
                    // 将日志文件路径设置到 appender 中
                    fileAppender.File = Path.Combine(_logDir, fileName);
                    // Changing File alone does not move the output, because log4net applies
                    // appender settings only through ActivateOptions, which reopens the file at
                    // the new path.
                    fileAppender.ActivateOptions();
                }
            }
        }

        /// <summary>
        /// 创建日志目录
        /// </summary>
        private static void initDir()
        {
            if (_logDir == null)
            {
                // The path is cached in a static field, so later calls with a different root still
                // write into the first log directory.
                _logDir = System.IO.Path.Combine(_appRootDir, "log");

                if (!System.IO.Directory.Exists(_logDir))
                {
                    System.IO.Directory.CreateDirectory(_logDir);
                } 
            }
            // This runs outside the null check, so every initLog4Net call reads the configuration
            // directory again.
            _confDir = HWPathUtility.GetConfigDirectory();
        }
    }
}
