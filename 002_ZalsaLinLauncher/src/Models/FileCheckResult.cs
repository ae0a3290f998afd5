/*
 * Result of the local manifest and file check; ManifestService leaves AreFilesChecked false and
 * the counts at zero when the manifest is missing or invalid, and sets IsReady only with no
 * missing or invalid files.
 */
namespace ZalsaLin.Launcher.Models
{
    public class FileCheckResult
    {
        public bool IsManifestAvailable { get; init; }

        public bool IsManifestValid { get; init; }

        public bool AreFilesChecked { get; init; }

        public bool HasMissingFiles { get; init; }

        public bool HasInvalidFiles { get; init; }

        public bool IsReady { get; init; }

        public int MissingFileCount { get; init; }

        public int InvalidFileCount { get; init; }

        public string ManifestStatusText { get; init; } = string.Empty;

        public string FilesStatusText { get; init; } = string.Empty;
    }
}
