/*
 * Appends timestamped, level-tagged lines to a single log file, opening and closing it on each
 * write, and can read back or delete the whole file. File errors during writing and deleting are
 * swallowed, and reading returns null instead of throwing.
 */
using System.IO;

namespace ZalsaLin.Launcher.Services
{
    public class LogService
    {
        private const string LogFileName = "launcher.log";

        public string LogFilePath { get; }

        /// <summary>
        /// A null directory means a logs folder under the default config directory; only the path
        /// is computed here, and the folder is created on the first write.
        /// </summary>
        public LogService(string? logDirectory = null)
        {
            var directory = logDirectory ?? ResolveDefaultLogDirectory();
            LogFilePath = Path.Combine(directory, LogFileName);
        }

        private static string ResolveDefaultLogDirectory()
        {
            // logs/ liegt neben den Einstellungen: bei Dev-Läufen (bin/<Config>/net8.0-windows/) im
            // Launcher-Root, bei einer Installation unter den lokalen Anwendungsdaten.
            return Path.Combine(ConfigService.ResolveDefaultConfigDirectory(), "logs");
        }

        public void Log(LogLevel level, string message)
        {
            try
            {
                // The directory is checked on every write, so logging resumes even if the folder
                // is removed while the launcher runs.
                var directory = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Local time to the second; for LogLevel.Warn a line looks like '[<timestamp>]
                // [WARN] message'.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var line = $"[{timestamp}] [{level.ToString().ToUpperInvariant()}] {message}";

                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch
            {
                // Logging darf den Launcher nie wegen Dateisystemproblemen abstürzen lassen.
            }
        }

        public void Info(string message) => Log(LogLevel.Info, message);

        public void Warn(string message) => Log(LogLevel.Warn, message);

        public void Error(string message) => Log(LogLevel.Error, message);

        /// <summary>
        /// Returns null both when no log exists and when reading fails; an existing empty file
        /// gives an empty string.
        /// </summary>
        public string? ReadAll()
        {
            try
            {
                return File.Exists(LogFilePath) ? File.ReadAllText(LogFilePath) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removing the file is enough, since the next Log call recreates it.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    File.Delete(LogFilePath);
                }
            }
            catch
            {
                // Fehler beim Löschen des Logs sind nicht kritisch.
            }
        }
    }
}
