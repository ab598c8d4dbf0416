/*
 * Writes the library's log lines. GetLogger returns a logger for a type, and every level method of
 * that logger goes to Write. Write builds one line from the time, thread id, level, logger name,
 * message and any exception, then appends it to the log file under a lock. The logs folder is
 * created again on each write, so deleting it between writes is harmless. When the file cannot be
 * written, the line goes to standard error instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Hands out loggers that append timestamped lines ("time [thread] LEVEL logger - message") to
    /// TouchpointAnalyticsClient.log in the library's logs folder.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Orders appends from threads of this process only. It does not coordinate with other
        /// processes that write the same file.
        /// </summary>
        private static readonly object FileLock = new object();

        public static string LogFilePath
        {
            get { return Path.Combine(TouchpointAnalyticsClientConstants.LogsFolder, "TouchpointAnalyticsClient.log"); }
        }

        public static ILog GetLogger(Type type)
        {
            // Each call makes a new logger. A logger holds only the type's full name, so two
            // loggers for the same type write identical lines.
            return new FileLogger(type.FullName);
        }

        internal static void Write(string level, string logger, object message, Exception exception)
        {
            // The level is padded to five characters on the left, so "INFO" becomes "INFO " and
            // columns line up. An exception follows the message after one space; with no
            // exception, the line ends at the message.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-5} {3} - {4}{5}{6}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, logger, message,
                exception == null ? "" : " ", exception);
            try
            {
                lock (FileLock)
                {
                    Directory.CreateDirectory(TouchpointAnalyticsClientConstants.LogsFolder);
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // Only IO and access errors fall back to stderr. Any other exception from the
                // write reaches the caller.
                Console.Error.WriteLine(line);
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine(line);
            }
        }

        private sealed class FileLogger : ILog
        {
            private readonly string _name;

            public FileLogger(string name)
            {
                _name = name;
            }

            public void Debug(object message, Exception exception = null) { Write("DEBUG", _name, message, exception); }
            /// <summary>
            /// Uses the current culture. A format string whose placeholders do not match args
            /// throws before anything is written.
            /// </summary>
            public void DebugFormat(string format, params object[] args) { Write("DEBUG", _name, string.Format(format, args), null); }
            public void Info(object message, Exception exception = null) { Write("INFO", _name, message, exception); }
            public void InfoFormat(string format, params object[] args) { Write("INFO", _name, string.Format(format, args), null); }
            public void Warn(object message, Exception exception = null) { Write("WARN", _name, message, exception); }
            public void WarnFormat(string format, params object[] args) { Write("WARN", _name, string.Format(format, args), null); }
            public void Error(object message, Exception exception = null) { Write("ERROR", _name, message, exception); }
            public void ErrorFormat(string format, params object[] args) { Write("ERROR", _name, string.Format(format, args), null); }
        }
    }
}
