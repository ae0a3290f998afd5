/*
 * Pairs a load status with the launcher manifest; the factory methods set Manifest only with
 * Loaded. CheckForUpdateAsync maps Unreachable to Unreachable and any other status without a
 * manifest to NotConfigured.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherAppManifestLoadResult
    {
        public LauncherAppManifestLoadStatus Status { get; init; }

        public LauncherAppManifest? Manifest { get; init; }

        public static LauncherAppManifestLoadResult Loaded(LauncherAppManifest manifest) =>
            new() { Status = LauncherAppManifestLoadStatus.Loaded, Manifest = manifest };

        public static LauncherAppManifestLoadResult Unreachable() =>
            new() { Status = LauncherAppManifestLoadStatus.Unreachable, Manifest = null };

        public static LauncherAppManifestLoadResult NotConfigured() =>
            new() { Status = LauncherAppManifestLoadStatus.NotConfigured, Manifest = null };
    }
}
