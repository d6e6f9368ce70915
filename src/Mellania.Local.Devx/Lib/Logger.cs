/*
 * Appends timestamped, level-tagged lines to a log file named by the local date, in a localdev
 * folder under Workstation.MoboPath that is created on first use. Every write goes through one
 * lock, which also guards the cached file path and day.
 */
using System;
using System.IO;

namespace Mellania.Local.Devx
{
    public class Logger
    {
        /// <summary>
        /// Lazy defers finding and creating the folder until the first write, and does it once.
        /// </summary>
        private static Lazy<string> _logDirectory = new Lazy<string>(() => GetMoboLogPath());
        private static string _logFile = null;
        private static int? _logDay;
        private static object _lock = new object();

        #region Public Methods
        public static void Debug(string message)
        {
            WriteLog($"[DEBUG] {message}");
        }

        public static void Info(string message)
        {
            WriteLog($"[INFO] {message}");
        }

        public static void Warn(string message)
        {
            WriteLog($"[WARN] {message}");
        }

        public static void Error(string message)
        {
            WriteLog($"[ERROR] {message}");
        }

        public static void ErrorException(string message, Exception ex)
        {
            WriteLog($"[ERROR] {message}.  {ex}");
        }
        #endregion

        #region Helpers
        public static void WriteLog(string logString)
        {
            lock (_lock)
            {
                File.AppendAllText(GetLogFilePath(), $"{DateTime.Now} - {logString}{Environment.NewLine}");
            }
        }

        private static string GetLogFilePath()
        {
            // The path is rebuilt when the day of the month differs from the cached one, so writes
            // after midnight go to a new file.
            if (_logFile == null || (DateTime.Now.Day != _logDay))
            {
                _logFile = Path.Combine(_logDirectory.Value, DateTime.Now.ToString("MM-dd-yyyy") + ".log");
                _logDay = DateTime.Now.Day;
            }

            return _logFile;
        }

        private static string GetMoboLogPath()
        {
            string logPath = Path.Combine(Workstation.MoboPath, "logs", "localdev");
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            return logPath;
        }
        #endregion
    }
}
