/*
 * Three outcomes of a launcher manifest load. A default-initialized value reads as Loaded.
 */
namespace ZalsaLin.Launcher.Models
{
    public enum LauncherAppManifestLoadStatus
    {
        Loaded,
        Unreachable,
        NotConfigured
    }
}
