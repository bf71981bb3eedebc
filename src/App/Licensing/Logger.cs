using System;
using System.IO;

namespace App.Licensing
{
    /// <summary>
    /// Appends "time level message exception" lines to a daily log file under the user's local
    /// application data (LORVATOR/Logs). I/O errors are swallowed so logging never breaks a caller.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// One lock for all writers in this process, so concurrent lines are not interleaved in the
        /// daily file.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static void LogInfo(string message) => Write("INFO", message, null);

        public static void LogWarning(string message) => Write("WARN", message, null);

        public static void LogError(string message) => Write("ERROR", message, null);

        public static void LogDebug(string message) => Write("DEBUG", message, null);

        public static void Log(string message) => Write("INFO", message, null);

        public static void Log(string message, Exception exception) => Write("ERROR", message, exception);

        public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

        public static void Warning(string message, Exception exception) => Write("WARN", message, exception);

        private static void Write(string level, string message, Exception exception)
        {
            // Any failure, including creating the folder, is dropped silently; the only effect is
            // a lost line.
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVATOR", "Logs");
                Directory.CreateDirectory(folder);
                // TrimEnd drops the trailing space left when there is no exception. One file per
                // local day, named ModelExplorer-yyyyMMdd.log.
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message} {exception}".TrimEnd() + Environment.NewLine;
                lock (SyncRoot)
                {
                    File.AppendAllText(Path.Combine(folder, $"ModelExplorer-{DateTime.Now:yyyyMMdd}.log"), line);
                }
            }
            catch
            {
            }
        }
    }
}
