/*
 * Appends timestamped exception messages to ExceptionLog.log in the running executable's folder,
 * while the debug writer does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace HWClientInstall
{
    public class LogTool
    {
        static string _rootPath = null;
        public LogTool()
        {

        }
        public static void WriteDebugLog(string str, int lev = 0)
        {
        }
        public static void WriteExceptionLog(string str, int lev = 0)
        {

            // Any failure while logging is swallowed, so a caller logging from its own catch block
            // never gets a second exception.
            try
            {
                // The folder is looked up on the first call and cached in the static field for
                // later calls.
                if (_rootPath == null)
                {
                    DirectoryInfo dirInfo = Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName);
                    _rootPath = dirInfo.FullName;
                }
                if (_rootPath != null && _rootPath != "")
                {
                    var date = DateTime.Now;
                    string dateStr = date.ToString("yyyy-MM-dd HH:mm:ss fff");

                    var strpath = Path.Combine(_rootPath, "ExceptionLog.log");
                    // Opened in append mode on every call; each entry is one bracketed timestamp
                    // with milliseconds plus the message, then a blank line.
                    var sw = new StreamWriter(strpath, true);

                    sw.WriteLine(string.Format("[{0}] {1}", dateStr, str));
                    sw.WriteLine();
                    sw.Flush();
                    sw.Close();
                }
            }
            catch(Exception)
            {
            }
        }
    }
}
