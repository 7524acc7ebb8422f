/*
 * Appends timestamped lines to log.lgt in the program folder through one StreamWriter, opened the
 * first time the instance is requested. record and shutdown share logLock. Each record flushes at
 * once, so lines survive a sudden Environment.Exit.
 */
using System;
using System.IO;

namespace WordCount
{
    /// <summary>
    /// 日志类（简化版）：
    /// - 单例模式
    /// - 加锁写入
    /// - 写入程序目录下的 log.lgt 文件
    /// </summary>
    public class Log
    {
        private static Log instance;
        private StreamWriter sw;
        private object logLock;  // 写入锁

        public enum LEVEL
        {
            ERROR,
            WARNING,
            INFO
        }

        public static Log getInstance()
        {
            if (instance == null)
            {
                instance = new Log();
            }
            return instance;
        }

        private Log()
        {
            logLock = new object();
            // 写入程序目录下的 log.lgt（追加）
            sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "log.lgt", true);
        }

        /// <summary>
        /// After this call the writer is closed but sw is not cleared, so any later record call
        /// writes to a closed writer.
        /// </summary>
        public void shutdown()
        {
            if (sw != null)
            {
                lock (logLock)
                {
                    sw.Flush();
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Null or empty messages are dropped. Each line holds DateTime.Now in the current culture
        /// format, the level name and the message.
        /// </summary>
        public void record(string message, LEVEL level)
        {
            if (message != null && !message.Equals("") && sw != null)
            {
                lock (logLock)
                {
                    sw.WriteLine(DateTime.Now.ToString() + " " + level.ToString() + " " + message);
                    sw.Flush();
                }
            }
        }

        public void report(bool isLastWill)
        {
        }
    }
}
