/*
 * Download outcome; ZipPath points to the verified temporary package on success.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherUpdateDownloadResult
    {
        public bool Success { get; init; }

        public string StatusText { get; init; } = string.Empty;

        public string? ZipPath { get; init; }
    }
}
