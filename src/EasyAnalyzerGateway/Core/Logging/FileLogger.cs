/*
 * Appends timestamped lines to one log file per calendar day and deletes old log files on request.
 */
using System;
using System.IO;
using System.Text;

namespace EasyAnalyzerGateway.Core.Logging
{
    /// <summary>
    /// Лог программы: один файл в день (yyyy-MM-dd.log) в папке логов.
    /// </summary>
    public class FileLogger
    {
        private readonly string _logDirectory;
        private readonly object _lock = new object();

        public FileLogger(string logDirectory)
        {
            _logDirectory = logDirectory;
            Directory.CreateDirectory(_logDirectory);
        }

        public void Log(string message)
        {
            var now = DateTime.Now;
            // The lock serializes appends from different threads through this instance. The file
            // name and the timestamp come from the same moment, so an entry always lands in its
            // own day's file.
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(_logDirectory, now.ToString("yyyy-MM-dd") + ".log"),
                    now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Удаляет файлы логов старше retentionDays дней; 0 — без автоочистки.
        /// </summary>
        public void DeleteOldLogs(int retentionDays)
        {
            // Zero or negative retention disables cleanup entirely.
            if (retentionDays <= 0)
                return;

            var threshold = DateTime.Now.AddDays(-retentionDays);
            foreach (var file in Directory.GetFiles(_logDirectory, "*.log"))
            {
                // Age comes from the last write time, not the file name. With 5 days, a file last
                // written 10 days ago is deleted and today's log stays.
                if (File.GetLastWriteTime(file) < threshold)
                    File.Delete(file);
            }
        }
    }
}
