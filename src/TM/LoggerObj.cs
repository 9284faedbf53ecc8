using System;
using System.IO;
using System.Threading;

namespace TM.LoggerClass
{
    /// <summary>
    /// Appends time-stamped lines to %APPDATA%\Telemessage\DalvoNix.log. Safe to call from any
    /// thread; a log that cannot be written never stops the caller.
    /// </summary>
    public static class LoggerObj
    {
        private static readonly object _lock = new object();
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telemessage", "DalvoNix.log");

        public static void debug(string msg) { Write("DEBUG", msg); }
        public static void info(string msg) { Write("INFO", msg); }
        public static void user(string msg) { Write("USER", msg); }
        public static void warn(string msg) { Write("WARN", msg); }
        public static void error(string msg) { Write("ERROR", msg); }
        public static void error(Exception ex) { Write("ERROR", ex.ToString()); }
        public static void error(string msg, Exception ex) { Write("ERROR", msg + ": " + ex); }

        private static void Write(string level, string msg)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-5} {3}{4}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, msg, Environment.NewLine);
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    // Shared for writing: a worker thread aborted while it writes (the compose
                    // window's threads are) must not lock the log for everybody else.
                    using (StreamWriter w = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                        w.Write(line);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
