/*
 * Snapshot of download progress, set once through init-only properties; the self-update download
 * caps PercentComplete at 99 until verification reports 100.
 */
namespace ZalsaLin.Launcher.Models
{
    public class ClientDownloadProgress
    {
        public int CurrentFileIndex { get; init; }

        public int TotalFiles { get; init; }

        public int PercentComplete { get; init; }

        public string StatusText { get; init; } = string.Empty;

        public string CurrentFileName { get; init; } = string.Empty;

        public long BytesDownloaded { get; init; }

        public long TotalBytes { get; init; }

        public double SpeedBytesPerSecond { get; init; }
    }
}
