using System;
using System.IO;
using System.Linq;

namespace MasterService
{
    /// <summary>
    /// Log class with 2 separate directories:
    /// - thread: Normal INFO logs
    /// - errors: ERROR logs only
    /// 
    /// Rate limiting: an identical error is suppressed for 30 seconds.
    /// </summary>
    public static class Log
    {
        private static string _env = null;
        private static string _threadDir = null;
        private static string _errorsDir = null;

        // Rate limiting for errors
        private static string _lastErrorMessage = "";
        private static int _suppressedCount = 0;
        private static DateTime _lastErrorTime = DateTime.MinValue;
        private static readonly object _rateLimitLock = new object();
        private static readonly object _writeLock = new object();
        private const int RateLimitSeconds = 30;

        // Cleanup throttle — only run once per day
        private static DateTime _lastCleanup = DateTime.MinValue;

        /// <summary>
        /// Runs once, on first use, and creates the folders for the configured environment. Without
        /// the Environment setting it uses "dev".
        /// </summary>
        private static void Init()
        {
            if (_env == null)
            {
                // _env is set last: another thread that sees it set finds the folders set too.
                string env = System.Configuration.ConfigurationManager.AppSettings["Environment"] ?? "dev";
                _threadDir = @"C:\log\" + env + @"\MasterService\thread";
                _errorsDir = @"C:\log\" + env + @"\MasterService\errors";

                if (!Directory.Exists(_threadDir)) Directory.CreateDirectory(_threadDir);
                if (!Directory.Exists(_errorsDir)) Directory.CreateDirectory(_errorsDir);
                _env = env;
            }
        }

        public static void Info(string text)
        {
            Init();
            WriteLog(_threadDir, text);
        }

        public static void Warn(string text)
        {
            Init();
            WriteLog(_threadDir, "WARN: " + text);
        }

        public static void Error(string text)
        {
            Init();
            WriteRateLimited(_errorsDir, text);
        }

        public static void Error(string text, Exception ex)
        {
            Init();
            WriteRateLimited(_errorsDir, text + ": " + ex.Message);
        }

        private static void WriteRateLimited(string dir, string text)
        {
            lock (_rateLimitLock)
            {
                bool isSameError = (text == _lastErrorMessage);
                TimeSpan elapsed = DateTime.Now - _lastErrorTime;

                // If same error within rate limit window, suppress
                if (isSameError && elapsed.TotalSeconds < RateLimitSeconds)
                {
                    _suppressedCount++;
                    return;
                }

                // If different error OR enough time passed, write
                // First, report any suppressed errors from previous session
                if (_suppressedCount > 0)
                {
                    WriteLog(dir, $"  above error repeated {_suppressedCount} more times (suppressed for {RateLimitSeconds}s)");
                    _suppressedCount = 0;
                }

                _lastErrorMessage = text;
                _lastErrorTime = DateTime.Now;
            }

            // Written outside the lock. Two errors written at the same moment may land in either
            // order.
            WriteLog(dir, text);
        }

        private static void WriteLog(string dir, string text)
        {
            try
            {
                string datePart = DateTime.Now.ToString("yyyy-MM-dd");
                string timeNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string logFile = dir + @"\" + datePart + ".txt";

                // One write at a time: the file can't be opened for appending twice at once.
                lock (_writeLock)
                    File.AppendAllText(logFile, "[" + timeNow + "] " + text + Environment.NewLine);

                // Runs after every write, but the throttle inside CleanupOldFiles lets it work
                // only once every 24 hours.
                CleanupOldFiles(10);
            }
            catch { /* Silently fail to prevent log loops */ }
        }

        private static void CleanupOldFiles(int keepDays)
        {
            try
            {
                // The throttle time is shared by both folders, so each run cleans both. The first
                // write after start always triggers a cleanup.
                if ((DateTime.Now - _lastCleanup).TotalHours < 24) return;
                _lastCleanup = DateTime.Now;

                // yyyy-MM-dd names sort by date, so sorting by name newest first keeps the 10 most
                // recent files of each folder and deletes the rest.
                var files = new[] { _threadDir, _errorsDir }.SelectMany(folder => Directory.GetFiles(folder, "*.txt")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.Name)
                    .Skip(keepDays))
                    .ToList();

                foreach (var file in files)
                {
                    file.Delete();
                }
            }
            catch { /* Silently fail */ }
        }
    }
}
