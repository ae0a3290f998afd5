/*
 * Update check outcome; LauncherSelfUpdateService sets Manifest only when an update is available.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherUpdateCheckResult
    {
        public LauncherUpdateStatus Status { get; init; }

        public LauncherAppManifest? Manifest { get; init; }
    }
}
