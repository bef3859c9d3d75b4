// Stands in for the outside logging library that IKeyUtil uses, which can't be had here: it
// appends one time-stamped line a call to <logName>.log in the program's folder.
using System;
using System.IO;

namespace Eport.PreInput.Utils.helper
{
    /// <summary>
    /// 日志
    /// </summary>
    public class LoggerHelper
    {
        private readonly string strLogFile;
        private readonly string strTypeName;

        public LoggerHelper(Type type, string logName)
        {
            strTypeName = type.FullName;
            strLogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logName + ".log");
        }

        /// <summary>
        /// 写信息日志
        /// </summary>
        public void WriteInfoLog(string msg)
        {
            WriteLine("INFO", msg);
        }

        /// <summary>
        /// 写错误日志
        /// </summary>
        public void WriteErrLog(string msg, Exception ex)
        {
            WriteLine("ERROR", msg + " " + ex);
        }

        private void WriteLine(string strLevel, string msg)
        {
            lock (typeof(LoggerHelper))
            {
                File.AppendAllText(strLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strLevel
                    + " " + strTypeName + " " + msg + Environment.NewLine);
            }
        }
    }
}
