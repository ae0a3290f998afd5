/*
 * Pairs a load status with the client manifest; the factory methods set Manifest only together
 * with Loaded and leave it null for Unreachable and NotConfigured, so callers can tell a network
 * failure from missing configuration.
 */
namespace ZalsaLin.Launcher.Models
{
    public class ClientManifestLoadResult
    {
        public ClientManifestLoadStatus Status { get; init; }

        public ClientManifest? Manifest { get; init; }

        public static ClientManifestLoadResult Loaded(ClientManifest manifest) =>
            new() { Status = ClientManifestLoadStatus.Loaded, Manifest = manifest };

        public static ClientManifestLoadResult Unreachable() =>
            new() { Status = ClientManifestLoadStatus.Unreachable, Manifest = null };

        public static ClientManifestLoadResult NotConfigured() =>
            new() { Status = ClientManifestLoadStatus.NotConfigured, Manifest = null };
    }
}
