using System;
using System.IO;

namespace GalneRa.Tools
{
    /// <summary>
    /// Appends time-stamped lines to &lt;CommonApplicationData&gt;/GalneRa/logs/yyyy-MM-dd.log, the
    /// file S3DirectUploader uploads. Each line opens the file shared, so it stays readable.
    /// </summary>
    public class LoggerService : ILoggerService
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// The folder of the daily log files, which S3DirectUploader reads too.
        /// </summary>
        public static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalneRa", "logs");

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(Exception ex, string message = null) => Write("ERROR", $"{message} {ex}");
        public void Fatal(string message) => Write("FATAL", message);
        public void Fatal(Exception ex, string message = null) => Write("FATAL", $"{message} {ex}");

        private void Write(string level, string message)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(LogFolder);
                using var stream = new FileStream(Path.Combine(LogFolder, DateTime.Today.ToString("yyyy-MM-dd") + ".log"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var writer = new StreamWriter(stream);
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
        }
    }
}
