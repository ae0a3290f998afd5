/*
 * A version plus the files it covers. The file list is empty rather than null when new.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherManifest
    {
        public string Version { get; set; } = string.Empty;

        public List<LauncherManifestFile> Files { get; set; } = new();
    }
}
