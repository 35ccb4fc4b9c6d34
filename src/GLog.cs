/*
 * Appends a millisecond-timestamped line to Log\yyyyMMdd.log under the program directory. The lock
 * serializes writers within this process, and any exception is swallowed so a log call never fails
 * its caller; a missing Log folder is one such case.
 */
using System;
using System.IO;
using System.Text;

namespace WelviFen
{
    /// <summary>
    /// 日志：写入程序目录下 Log 文件夹，每天一个文件
    /// </summary>
    public static class GLog
    {
        private static readonly object mLock = new object();

        public static void WriteLog(string msg)
        {
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
                lock (mLock)
                {
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
