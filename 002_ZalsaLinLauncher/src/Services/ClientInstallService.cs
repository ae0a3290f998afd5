using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services;

/// <summary>
/// Checks installed client files against the patch manifest and downloads the missing or damaged
/// ones into the install directory.
/// </summary>
public class ClientInstallService
{
    private readonly ClientManifestService _manifestService;
    private readonly DownloadService _downloadService;
    private readonly string _clientInstallDirectory;

    public ClientInstallService(
        ClientManifestService? manifestService = null,
        DownloadService? downloadService = null,
        string? clientInstallDirectory = null)
    {
        _manifestService = manifestService ?? new ClientManifestService();
        _downloadService = downloadService ?? new DownloadService();
        _clientInstallDirectory = clientInstallDirectory ?? ResolveDefaultClientInstallDirectory();
    }

    public string ClientInstallDirectory => _clientInstallDirectory;

    private static string ResolveDefaultClientInstallDirectory()
    {
        return Path.Combine(AppContext.BaseDirectory, "Client");
    }

    public async Task<FileCheckResult> CheckClientFilesAsync(
        CancellationToken cancellationToken = default)
    {
        var loadResult = await LoadManifestSafelyAsync(cancellationToken);
        if (loadResult.Status != ClientManifestLoadStatus.Loaded || loadResult.Manifest is null)
        {
            return ManifestUnavailableResult(loadResult.Status);
        }

        var manifest = loadResult.Manifest;
        var (missingCount, invalidCount) = CountFileIssues(manifest);
        var isReady = missingCount == 0 && invalidCount == 0;

        return new FileCheckResult
        {
            IsManifestAvailable = true,
            IsManifestValid = true,
            AreFilesChecked = true,
            HasMissingFiles = missingCount > 0,
            HasInvalidFiles = invalidCount > 0,
            IsReady = isReady,
            ManifestStatusText = "Client-Manifest: geladen",
            FilesStatusText = isReady
                ? "Client-Dateien geprüft."
                : "Dateien fehlen oder ungültig.",
            MissingFileCount = missingCount,
            InvalidFileCount = invalidCount,
        };
    }

    public async Task<ClientInstallResult> InstallOrUpdateAsync(
        IProgress<ClientDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var loadResult = await LoadManifestSafelyAsync(cancellationToken);
        if (loadResult.Status != ClientManifestLoadStatus.Loaded || loadResult.Manifest is null)
        {
            return new ClientInstallResult
            {
                Success = false,
                StatusText = InstallUnavailableText(loadResult.Status),
            };
        }

        var manifest = loadResult.Manifest;

        try
        {
            Directory.CreateDirectory(_clientInstallDirectory);
        }
        catch
        {
            return new ClientInstallResult
            {
                Success = false,
                StatusText = "Client-Download fehlgeschlagen.",
            };
        }

        var filesToDownload = new List<(ClientManifestFile File, string Destination)>();
        foreach (var file in manifest.Files)
        {
            var outcome = CheckSingleFile(file, out var destination);
            // One unsafe entry stops the install before any byte is written, so nothing is
            // downloaded from a partly rejected manifest.
            if (outcome == FileCheckOutcome.Unsafe || destination is null)
            {
                return new ClientInstallResult
                {
                    Success = false,
                    StatusText = "Client-Download fehlgeschlagen.",
                };
            }

            if (outcome != FileCheckOutcome.Ok)
            {
                filesToDownload.Add((file, destination));
            }
        }

        var total = filesToDownload.Count;
        // With nothing to download the loop below is skipped, but the final verification still
        // runs.
        if (total == 0)
        {
            progress?.Report(new ClientDownloadProgress
            {
                StatusText = "Client-Dateien bereits aktuell.",
            });
        }

        // Negative sizes count as zero so the percentage never moves backwards; e.g. sizes 300 and
        // -1 give a total of 300.
        var allBytesTotal = filesToDownload.Sum(f => Math.Max(f.File.Size, 0L));
        var allBytesDownloaded = 0L;
        var overallStart = DateTime.UtcNow;

        for (var fileIndex = 0; fileIndex < total; fileIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (file, destination) = filesToDownload[fileIndex];
            var fileName = Path.GetFileName(file.Path);
            var fileTotal = Math.Max(file.Size, 0L);
            // Bytes from finished files are fixed here so the callback can add only the current
            // file's progress.
            var fileBytesAtStart = allBytesDownloaded;

            progress?.Report(new ClientDownloadProgress
            {
                CurrentFileIndex = fileIndex + 1,
                TotalFiles = total,
                PercentComplete = allBytesTotal > 0
                    ? (int)((allBytesDownloaded) * 100L / allBytesTotal)
                    : 0,
                StatusText = fileName ?? "",
                CurrentFileName = fileName,
                BytesDownloaded = allBytesDownloaded,
                TotalBytes = allBytesTotal,
            });

            var sourcePath = ResolveSourceLocation(manifest, file);
            var success = await _downloadService.DownloadFileAsync(
                sourcePath,
                destination,
                cancellationToken,
                (bytesRead, bytesTotal) =>
                {
                    var overallBytesSoFar = fileBytesAtStart + bytesRead;
                    var elapsed = (DateTime.UtcNow - overallStart).TotalSeconds;
                    // Speed is averaged over the whole run; the first 0.1 s reports 0 to avoid
                    // huge values from a tiny divisor. E.g. 5,000,000 bytes after 2 s gives
                    // 2,500,000 B/s.
                    var speed = elapsed > 0.1
                        ? overallBytesSoFar / elapsed
                        : 0.0;
                    progress?.Report(new ClientDownloadProgress
                    {
                        CurrentFileIndex = fileIndex + 1,
                        TotalFiles = total,
                        PercentComplete = allBytesTotal > 0
                            ? (int)(overallBytesSoFar * 100L / allBytesTotal)
                            : 0,
                        StatusText = fileName ?? "",
                        CurrentFileName = fileName,
                        BytesDownloaded = overallBytesSoFar,
                        TotalBytes = allBytesTotal,
                        SpeedBytesPerSecond = speed,
                    });
                });

            if (!success)
            {
                return new ClientInstallResult
                {
                    Success = false,
                    StatusText = "Client-Download fehlgeschlagen.",
                };
            }

            // Advances by the manifest size, not the bytes actually received, so the next file's
            // percentage starts from the expected total.
            allBytesDownloaded = fileBytesAtStart + fileTotal;
        }

        progress?.Report(new ClientDownloadProgress
        {
            StatusText = "Prüfung läuft...",
        });

        // Re-checks every file after download, so a server serving wrong content fails here rather
        // than being reported as installed.
        var (missingCount, invalidCount) = CountFileIssues(manifest);
        if (missingCount > 0 || invalidCount > 0)
        {
            return new ClientInstallResult
            {
                Success = false,
                StatusText = "Dateien fehlen oder ungültig.",
            };
        }

        // The executable is only located, not hashed; Size -1 and an empty hash would otherwise
        // always fail the content check.
        var executableOutcome = CheckSingleFile(
            new ClientManifestFile { Path = manifest.MainExecutablePath, Size = -1, Sha256 = "" },
            out var executablePath,
            skipContentCheck: true);

        return new ClientInstallResult
        {
            Success = true,
            StatusText = "Client-Dateien geprüft.",
            MainExecutablePath = executableOutcome == FileCheckOutcome.Ok ? executablePath : null,
            InstalledVersion = manifest.Version,
        };
    }

    /// <summary>
    /// Turns any exception from the manifest service, including cancellation, into Unreachable so
    /// callers only branch on status.
    /// </summary>
    private async Task<ClientManifestLoadResult> LoadManifestSafelyAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            return await _manifestService.LoadManifestAsync(cancellationToken);
        }
        catch
        {
            return ClientManifestLoadResult.Unreachable();
        }
    }

    private static FileCheckResult ManifestUnavailableResult(ClientManifestLoadStatus status)
    {
        return new FileCheckResult
        {
            IsManifestAvailable = false,
            IsManifestValid = false,
            AreFilesChecked = false,
            IsReady = false,
            ManifestStatusText = status == ClientManifestLoadStatus.Unreachable
                ? "Client-Manifest: nicht erreichbar"
                : "Client-Manifest: nicht konfiguriert",
            FilesStatusText = status == ClientManifestLoadStatus.Unreachable
                ? "Client-Download nicht erreichbar."
                : "Client-Download noch nicht konfiguriert.",
        };
    }

    private static string InstallUnavailableText(ClientManifestLoadStatus status)
    {
        return status == ClientManifestLoadStatus.Unreachable
            ? "Client-Download nicht erreichbar."
            : "Client-Download noch nicht konfiguriert.";
    }

    private (int missing, int invalid) CountFileIssues(ClientManifest manifest)
    {
        var missingCount = 0;
        var invalidCount = 0;

        foreach (var file in manifest.Files)
        {
            var outcome = CheckSingleFile(file, out _);
            switch (outcome)
            {
                case FileCheckOutcome.Missing:
                    missingCount++;
                    break;
                // Unsafe paths are counted as invalid here, while the install path aborts on them.
                case FileCheckOutcome.Invalid or FileCheckOutcome.Unsafe:
                    invalidCount++;
                    break;
            }
        }

        return (missingCount, invalidCount);
    }

    private FileCheckOutcome CheckSingleFile(
        ClientManifestFile file,
        out string? destinationPath,
        bool skipContentCheck = false)
    {
        destinationPath = null;

        try
        {
            if (string.IsNullOrWhiteSpace(file.Path))
            {
                return FileCheckOutcome.Unsafe;
            }

            // GetFullPath collapses ".." segments, so a manifest path like "../x" resolves outside
            // the install directory and fails the prefix test below.
            var fullPath = Path.GetFullPath(Path.Combine(_clientInstallDirectory, file.Path));
            // The trailing separator keeps a sibling such as "Client2" from passing as inside
            // "Client"; the comparison is ordinal, so casing must match exactly.
            var basePrefix = _clientInstallDirectory.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            // Any path escaping the install directory is Unsafe, which aborts the whole install
            // rather than skipping one file.
            if (!fullPath.StartsWith(basePrefix, StringComparison.Ordinal))
            {
                return FileCheckOutcome.Unsafe;
            }

            destinationPath = fullPath;

            if (skipContentCheck)
            {
                return File.Exists(fullPath) ? FileCheckOutcome.Ok : FileCheckOutcome.Missing;
            }

            if (!File.Exists(fullPath))
            {
                return FileCheckOutcome.Missing;
            }

            // A size mismatch short-circuits before hashing; a manifest Size of -1 or another
            // negative value never matches, so such entries always count as Invalid.
            if (new FileInfo(fullPath).Length != file.Size)
            {
                return FileCheckOutcome.Invalid;
            }

            // The file is hashed as a stream, so files larger than one byte array can be checked.
            using var stream = File.OpenRead(fullPath);
            var hashBytes = SHA256.HashData(stream);
            var computedHash = Convert.ToHexString(hashBytes);
            // Hex case is ignored because Convert.ToHexString yields uppercase while the manifest
            // may list lowercase.
            if (!string.Equals(computedHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return FileCheckOutcome.Invalid;
            }

            return FileCheckOutcome.Ok;
        }
        catch
        {
            return FileCheckOutcome.Invalid;
        }
    }

    private string ResolveSourceLocation(ClientManifest manifest, ClientManifestFile file)
    {
        if (manifest.BaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || manifest.BaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // HTTP sources join with "/" as given; other values are treated as a folder relative
            // to the local manifest directory.
            return manifest.BaseUrl.TrimEnd('/') + "/" + file.Path;
        }

        if (_manifestService.ManifestDirectory is null)
        {
            // An empty source is passed on to the download, which is then expected to fail and
            // abort the install.
            return string.Empty;
        }

        return Path.GetFullPath(Path.Combine(
            _manifestService.ManifestDirectory,
            manifest.BaseUrl,
            file.Path));
    }

    private enum FileCheckOutcome
    {
        Ok,
        Missing,
        Invalid,
        Unsafe,
    }
}
