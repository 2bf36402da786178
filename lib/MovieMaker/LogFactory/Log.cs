/*
 * Defines the log levels, the ILog contract and FileLogger, which appends each entry as a
 * timestamped line to a file per day. Writes are serialized through a lock.
 */
using System;
using System.IO;
using MovieMaker.Common.Utls;

namespace MovieMaker.LogFactory
{
    public enum LogType
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}

namespace MovieMaker.LogFactory.ITF
{
    public interface ILog
    {
        void Log(LogType type, string message, Exception ex = null);
    }
}

namespace MovieMaker.LogFactory
{
    /// <summary>
    /// Writes one line per entry to a daily file under the cache's Logs folder.
    /// </summary>
    public class FileLogger : ITF.ILog
    {
        /// <summary>
        /// The lock belongs to each instance, so two FileLoggers on the same folder do not
        /// serialize against each other.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly string m_folder;

        public FileLogger() : this(Path.Combine(PathUtils.CachePath, "Logs"))
        {
        }

        public FileLogger(string folder)
        {
            m_folder = folder;
        }

        public void Log(LogType type, string message, Exception ex = null)
        {
            // An exception's full text, including any stack trace, follows the message on a new
            // line. The line is built before the lock is taken.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}{4}", DateTime.Now, type, message,
                ex == null ? "" : Environment.NewLine, ex);
            lock (m_lock)
            {
                try
                {
                    // The folder is recreated on every call if needed, so the logger survives the
                    // folder being deleted while the program runs.
                    Directory.CreateDirectory(m_folder);
                    // The file name is the date as year, month and day digits plus .log, so
                    // entries from one day share a file.
                    File.AppendAllText(Path.Combine(m_folder, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log that can't be written must not stop the program.
                }
            }
        }
    }
}
