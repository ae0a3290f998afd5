/*
 * Describes one launcher package: version, package URL, byte size and SHA-256 text. Each string is
 * empty rather than null when unset.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherAppManifest
    {
        public string Version { get; set; } = string.Empty;

        public string PackageUrl { get; set; } = string.Empty;

        public long Size { get; set; }

        public string Sha256 { get; set; } = string.Empty;
    }
}
