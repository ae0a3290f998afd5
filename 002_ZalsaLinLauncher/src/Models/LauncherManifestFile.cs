/*
 * One manifest entry: a path, a byte size and SHA-256 text. The strings are empty when unset.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherManifestFile
    {
        public string Path { get; set; } = string.Empty;

        public long Size { get; set; }

        public string Sha256 { get; set; } = string.Empty;
    }
}
