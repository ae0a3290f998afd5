/*
 * Verifies the local launcher installation against a JSON manifest kept in a manifest subfolder of
 * the launcher root. LoadManifest reads and deserializes that file, and CheckManifestAndFiles
 * checks each listed file and folds the outcomes into a FileCheckResult for display. The root is
 * fixed at construction and used both to find the manifest and to resolve file paths, which must
 * stay inside it. A missing manifest, IO errors and bad files become result values.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services
{
    public class ManifestService
    {
        private const string ManifestFileName = "launcher_manifest.json";

        /// <summary>
        /// camelCase names with case-insensitive matching, so 'version' and 'Version' bind to the
        /// same property.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        private readonly string _manifestFilePath;
        private readonly string _launcherRootDirectory;

        /// <summary>
        /// A null root triggers the detection below; a given root is used exactly as passed,
        /// including as the containment prefix in CheckSingleFile.
        /// </summary>
        public ManifestService(string? launcherRootDirectory = null)
        {
            _launcherRootDirectory = launcherRootDirectory ?? ResolveDefaultLauncherRootDirectory();
            _manifestFilePath = Path.Combine(_launcherRootDirectory, "manifest", ManifestFileName);
        }

        /// <summary>
        /// Prefers the executable's directory when its manifest subfolder holds the file; otherwise
        /// it falls back to four levels above it without checking there, so a wrong guess shows up
        /// as LoadManifest returning null.
        /// </summary>
        private static string ResolveDefaultLauncherRootDirectory()
        {
            // Gebaute Installation: manifest/-Unterordner liegt direkt neben der EXE.
            var baseDir = AppContext.BaseDirectory;
            if (File.Exists(Path.Combine(baseDir, "manifest", ManifestFileName)))
            {
                return baseDir;
            }

            // Dev/Test-Lauf unter bin/<Config>/net8.0-windows/ - Manifest liegt am Launcher-Projektroot.
            return Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));
        }

        /// <summary>
        /// Returns null for a missing file, blank content, unreadable or malformed JSON, and for a
        /// JSON literal null.
        /// </summary>
        public LauncherManifest? LoadManifest()
        {
            try
            {
                if (!File.Exists(_manifestFilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(_manifestFilePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                return JsonSerializer.Deserialize<LauncherManifest>(json, SerializerOptions);
            }
            catch
            {
                // Kaputt oder fehlend: keine Ausnahme werfen; der Aufrufer unterscheidet nicht zwischen beiden Fällen.
                return null;
            }
        }

        /// <summary>
        /// Three outcomes: no manifest, an invalid manifest, or a full check. Only the full check
        /// sets AreFilesChecked and the counts, and IsReady holds only when no file was missing or
        /// invalid.
        /// </summary>
        public FileCheckResult CheckManifestAndFiles()
        {
            LauncherManifest? manifest;
            try
            {
                manifest = LoadManifest();
            }
            catch
            {
                manifest = null;
            }

            if (manifest is null)
            {
                return new FileCheckResult
                {
                    IsManifestAvailable = false,
                    IsManifestValid = false,
                    AreFilesChecked = false,
                    IsReady = false,
                    ManifestStatusText = "Manifest: nicht verfügbar",
                    FilesStatusText = "Dateien: Prüfung ausstehend"
                };
            }

            // A manifest with no files counts as invalid, so an empty list can never report ready.
            if (string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files.Count == 0)
            {
                return new FileCheckResult
                {
                    IsManifestAvailable = true,
                    IsManifestValid = false,
                    AreFilesChecked = false,
                    IsReady = false,
                    ManifestStatusText = "Manifest: ungültig",
                    FilesStatusText = "Dateien: Prüfung ausstehend"
                };
            }

            var missingCount = 0;
            var invalidCount = 0;

            // Every file is checked even after a failure so both counts are complete; a file
            // listed twice is checked and counted twice.
            foreach (var file in manifest.Files)
            {
                var outcome = CheckSingleFile(file);
                if (outcome == SingleFileCheckOutcome.Missing)
                {
                    missingCount++;
                }
                else if (outcome == SingleFileCheckOutcome.Invalid)
                {
                    invalidCount++;
                }
            }

            var hasMissing = missingCount > 0;
            var hasInvalid = invalidCount > 0;
            var isReady = !hasMissing && !hasInvalid;

            return new FileCheckResult
            {
                IsManifestAvailable = true,
                IsManifestValid = true,
                AreFilesChecked = true,
                HasMissingFiles = hasMissing,
                HasInvalidFiles = hasInvalid,
                IsReady = isReady,
                ManifestStatusText = "Manifest: geladen",
                FilesStatusText = isReady ? "Dateien: geprüft" : "Dateien: fehlen oder ungültig",
                MissingFileCount = missingCount,
                InvalidFileCount = invalidCount
            };
        }

        private enum SingleFileCheckOutcome
        {
            Ok,
            Missing,
            Invalid
        }

        /// <summary>
        /// Checks in order of cost: containment, existence, size, then SHA-256 over the whole file;
        /// the first failing step decides, and only a file absent at a contained path counts as
        /// Missing.
        /// </summary>
        private SingleFileCheckOutcome CheckSingleFile(LauncherManifestFile file)
        {
            try
            {
                // Example with root C:\L: 'Data/data.it4' resolves to C:\L\Data\data.it4 and
                // passes, while '../x' resolves to C:\x and fails; an absolute manifest path
                // replaces the root in Path.Combine and is caught the same way.
                var fullPath = Path.GetFullPath(Path.Combine(_launcherRootDirectory, file.Path));
                // The trailing separator makes a sibling like C:\L2\file fail against root C:\L;
                // the comparison is ordinal, so letter case must match.
                var rootPrefix = _launcherRootDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(rootPrefix, StringComparison.Ordinal))
                {
                    // Pfad liegt außerhalb - gilt als ungültig (Manifest-Pfad-Traversal-Schutz).
                    return SingleFileCheckOutcome.Invalid;
                }

                if (!File.Exists(fullPath))
                {
                    return SingleFileCheckOutcome.Missing;
                }

                // Size is compared before hashing, so a truncated or padded file fails without
                // being read in full.
                if (new FileInfo(fullPath).Length != file.Size)
                {
                    return SingleFileCheckOutcome.Invalid;
                }

                using var stream = File.OpenRead(fullPath);
                var hashBytes = SHA256.HashData(stream);
                var hash = Convert.ToHexString(hashBytes);
                // Convert.ToHexString yields uppercase; ignoring case accepts lowercase hex in the
                // manifest.
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return SingleFileCheckOutcome.Invalid;
                }

                return SingleFileCheckOutcome.Ok;
            }
            catch
            {
                // IO-/Berechtigungsfehler o.ä.: Datei gilt als ungültig, ohne dass der Launcher abstürzt.
                return SingleFileCheckOutcome.Invalid;
            }
        }
    }
}
