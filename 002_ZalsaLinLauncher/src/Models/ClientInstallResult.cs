/*
 * Outcome of a client installation: success flag, display text, and optional executable path and
 * installed version.
 */
namespace ZalsaLin.Launcher.Models
{
    public class ClientInstallResult
    {
        public bool Success { get; init; }

        public string StatusText { get; init; } = string.Empty;

        public string? MainExecutablePath { get; init; }

        public string? InstalledVersion { get; init; }
    }
}
