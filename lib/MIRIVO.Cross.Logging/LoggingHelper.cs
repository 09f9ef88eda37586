using System;
using System.IO;

namespace MIRIVO.Cross.Logging
{
    /// <summary>
    /// Appends one line a message to the log file under the user's local application data folder.
    /// </summary>
    public static class LoggingHelper
    {
        private static readonly object _lock = new object();

        private static readonly string _logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIRIVO", "Logs");

        public static void Log(string message, LoggingLevel level)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(_logFolder);
                    File.AppendAllText(Path.Combine(_logFolder, "MIRIVO.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging never throws to its caller.
            }
        }
    }
}
