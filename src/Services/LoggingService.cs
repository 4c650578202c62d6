/*
 * Writes log lines to one file in the program's base folder through a single shared instance.
 * Every public method funnels into Write, which builds the line and appends it under a lock; a
 * failed write is dropped without a word to the caller.
 */
using System;
using System.IO;

namespace Styx.Token.UserManager.Services
{
    /// <summary>
    /// Appends one line a message (time, level, text and the exception's text) to one log file
    /// beside the program.
    /// </summary>
    public class LoggingService
    {
        private static readonly LoggingService _instance = new LoggingService();
        private static readonly object _lock = new object();

        private readonly string _logPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Styx.Token.UserManager.log");

        private LoggingService()
        {
        }

        public static LoggingService Instance => _instance;

        public void LogInfo(string message) => Write("INFO", message, null);

        public void LogWarning(string message) => Write("WARN", message, null);

        public void LogError(string message) => Write("ERROR", message, null);

        public void LogError(string message, Exception ex) => Write("ERROR", message, ex);

        private void Write(string level, string message, Exception ex)
        {
            // The time is local and has milliseconds; an exception is added after a bar as its
            // full ToString text, so one entry can span several lines.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}"
                + (ex == null ? "" : " | " + ex) + Environment.NewLine;
            // The lock is static and covers only the threads of this process.
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(_logPath, line);
                }
                catch (Exception)
                {
                    // Logging never stops the caller's work.
                }
            }
        }
    }
}
