/*
 * Writes timestamped INFO or ERROR lines to the console and appends them to a per-day
 * Log/yyyyMMdd.log file under mConfig's current root path. One lock serializes writing so lines
 * from different threads do not interleave.
 */
using System;
using System.IO;
using PelteTor.Common;

namespace PelteTor.Logger
{
    /// <summary>
    /// 日志: 每条一行, 带时间, 写到控制台和根目录下的 Log/ 文件
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        public static void Info(string msg)
        {
            // "INFO " is padded to five characters to line up with "ERROR".
            Write("INFO ", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public static void Error(Exception ex)
        {
            // A null exception logs an empty message. Otherwise ToString includes the type,
            // message and stack trace.
            Write("ERROR", ex == null ? "" : ex.ToString());
        }

        private static void Write(string level, string msg)
        {
            try
            {
                // The timestamp is taken before the lock, so under contention file order can
                // differ slightly from timestamp order.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + msg;
                lock (_lock)
                {
                    Console.WriteLine(line);
                    string dir = Path.Combine(mConfig.GetRootPath(), "Log");
                    // The directory is resolved on every write, so a root changed through
                    // SetRootPath takes effect on the next line.
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
            }
            catch
            {
                // 日志不可抛出异常
            }
        }
    }
}
