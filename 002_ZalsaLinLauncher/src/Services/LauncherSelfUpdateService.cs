/*
 * Checks a remote launcher manifest for a newer version, downloads the package to a temporary zip
 * while reporting progress, verifies its size and SHA-256, and starts a separate updater
 * executable with that zip. The calls go in order: CheckForUpdateAsync yields a manifest when the
 * remote version is newer, DownloadAndVerifyUpdateAsync turns it into a verified zip path, and
 * TryLaunchUpdater passes both to the updater process together with this process's id and
 * executable path. Failures inside the check, download and launch steps are caught and returned as
 * status values or false. One static HttpClient serves all instances.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services
{
    public class LauncherSelfUpdateService
    {
        /// <summary>
        /// One client for all instances and calls; the five-minute timeout leaves room for a large
        /// package.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        private readonly LauncherAppManifestService _manifestService;
        private readonly string _currentVersion;
        private readonly string _launcherInstallDirectory;

        /// <summary>
        /// Every argument is optional: a null manifest service uses the built-in manifest URL, a
        /// null version uses the compiled-in version string, and a null directory uses the
        /// executable's base directory, which is also where the updater is looked for.
        /// </summary>
        public LauncherSelfUpdateService(
            LauncherAppManifestService? manifestService = null,
            string? currentVersion = null,
            string? launcherInstallDirectory = null)
        {
            _manifestService = manifestService
                ?? new LauncherAppManifestService("https://patch.gamehost.example/launcher/manifest.json");
            _currentVersion = currentVersion ?? "0.1.54-alpha";
            _launcherInstallDirectory = launcherInstallDirectory
                ?? AppContext.BaseDirectory;
        }

        /// <summary>
        /// Maps the manifest load to an update status: Unreachable stays Unreachable, any other
        /// non-Loaded status or a missing manifest becomes NotConfigured, and any exception,
        /// including cancellation, also becomes Unreachable.
        /// </summary>
        public async Task<LauncherUpdateCheckResult> CheckForUpdateAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await _manifestService.LoadManifestAsync(cancellationToken);

                if (result.Status == LauncherAppManifestLoadStatus.Unreachable)
                {
                    return new LauncherUpdateCheckResult { Status = LauncherUpdateStatus.Unreachable };
                }

                if (result.Status != LauncherAppManifestLoadStatus.Loaded || result.Manifest is null)
                {
                    return new LauncherUpdateCheckResult { Status = LauncherUpdateStatus.NotConfigured };
                }

                var manifest = result.Manifest;

                // Prüfung läuft nur Richtung Upgrade; gleiche oder ältere Remote-Version verhindert
                // bewusste Downgrades nicht, beendet den Prüfpfad aber ohne Download.
                if (!IsNewerVersion(manifest.Version, _currentVersion))
                {
                    return new LauncherUpdateCheckResult { Status = LauncherUpdateStatus.UpToDate };
                }

                // Only this path carries the manifest, which DownloadAndVerifyUpdateAsync and
                // TryLaunchUpdater need next.
                return new LauncherUpdateCheckResult
                {
                    Status = LauncherUpdateStatus.UpdateAvailable,
                    Manifest = manifest
                };
            }
            catch
            {
                return new LauncherUpdateCheckResult { Status = LauncherUpdateStatus.Unreachable };
            }
        }

        /// <summary>
        /// Downloads the package to a fresh temp zip, then checks size and SHA-256 against the
        /// manifest. On success the caller owns the zip and passes it to TryLaunchUpdater; on any
        /// failure the temp file is deleted and the result carries only the generic failure text.
        /// </summary>
        public async Task<LauncherUpdateDownloadResult> DownloadAndVerifyUpdateAsync(
            LauncherAppManifest manifest,
            IProgress<ClientDownloadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (!manifest.PackageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !manifest.PackageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return new LauncherUpdateDownloadResult
                {
                    Success = false,
                    StatusText = "Launcher-Update fehlgeschlagen."
                };
            }

            // A new GUID in N format (32 hex digits, no hyphens) gives each attempt its own file
            // in the user's temp directory, so repeated downloads don't collide.
            var tempZipPath = Path.Combine(
                Path.GetTempPath(),
                $"ZalsaLinLauncherUpdate-{Guid.NewGuid():N}.zip");

            try
            {
                // Reports 0% before the request, so the step shows even when no Content-Length
                // arrives and the loop never reports.
                progress?.Report(new ClientDownloadProgress
                {
                    CurrentFileIndex = 1,
                    TotalFiles = 1,
                    PercentComplete = 0,
                    StatusText = "Launcher-Update wird geladen..."
                });

                var downloaded = await DownloadWithProgressAsync(
                    manifest.PackageUrl,
                    tempZipPath,
                    progress,
                    cancellationToken);

                if (!downloaded)
                {
                    DeleteQuietly(tempZipPath);
                    return new LauncherUpdateDownloadResult
                    {
                        Success = false,
                        StatusText = "Launcher-Update fehlgeschlagen."
                    };
                }

                // 100% appears only here, after the whole body is written; the loop stops at 99,
                // so a full bar means the bytes are in and verification is starting.
                progress?.Report(new ClientDownloadProgress
                {
                    CurrentFileIndex = 1,
                    TotalFiles = 1,
                    PercentComplete = 100,
                    StatusText = "Prüfung läuft..."
                });

                // Size and hash both come from the manifest, so this proves only that the file
                // matches what the manifest lists.
                var verified = VerifyDownload(tempZipPath, manifest.Size, manifest.Sha256);
                if (!verified)
                {
                    DeleteQuietly(tempZipPath);
                    return new LauncherUpdateDownloadResult
                    {
                        Success = false,
                        StatusText = "Launcher-Update fehlgeschlagen."
                    };
                }

                return new LauncherUpdateDownloadResult
                {
                    Success = true,
                    StatusText = "Launcher-Update geprüft.",
                    ZipPath = tempZipPath
                };
            }
            catch
            {
                // Any exception, including cancellation, deletes the partial file and ends as a
                // plain failure.
                DeleteQuietly(tempZipPath);
                return new LauncherUpdateDownloadResult
                {
                    Success = false,
                    StatusText = "Launcher-Update fehlgeschlagen."
                };
            }
        }

        /// <summary>
        /// Only tests that the updater file exists where TryLaunchUpdater will look; it neither
        /// starts nor validates it.
        /// </summary>
        public bool IsUpdaterHelperAvailable()
        {
            return File.Exists(ResolveUpdaterExePath());
        }

        private string ResolveUpdaterExePath()
        {
            return Path.Combine(
                _launcherInstallDirectory,
                "Updater",
                "ZalsaLin.Launcher.Updater.exe");
        }

        /// <summary>
        /// Returns true as soon as the updater process starts, without waiting for it; false when
        /// the updater is missing, the current executable path is unknown, or starting throws.
        /// </summary>
        public bool TryLaunchUpdater(string zipPath, LauncherAppManifest manifest)
        {
            try
            {
                var updaterExe = ResolveUpdaterExePath();
                if (!File.Exists(updaterExe))
                {
                    return false;
                }

                // The executable path is passed as the program to restart; without it the attempt
                // stops here.
                var restartExe = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(restartExe))
                {
                    return false;
                }

                // Argumente (positional): LauncherDir ZipPath RestartExe ParentPid ExpectedSha ExpectedSize.
                // Updater darf trotz Launcher-Prüfung SHA/Size nochmal prüfen.
                var startInfo = new ProcessStartInfo
                {
                    FileName = updaterExe,
                    UseShellExecute = false
                };
                // ArgumentList quotes each entry separately, so paths with spaces arrive as single
                // arguments; the order must match what the updater reads by position.
                startInfo.ArgumentList.Add(_launcherInstallDirectory);
                startInfo.ArgumentList.Add(zipPath);
                startInfo.ArgumentList.Add(restartExe);
                startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
                startInfo.ArgumentList.Add(manifest.Sha256);
                startInfo.ArgumentList.Add(manifest.Size.ToString());

                Process.Start(startInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Streams the body to disk chunk by chunk instead of buffering it all, reporting progress
        /// after each chunk. Returns false on a non-success status or any exception, leaving
        /// deletion of a partial file to the caller.
        /// </summary>
        private static async Task<bool> DownloadWithProgressAsync(
            string url,
            string destinationPath,
            IProgress<ClientDownloadProgress>? progress,
            CancellationToken cancellationToken)
        {
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is read as a stream
                // while it downloads.
                using var response = await HttpClient.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                // Content-Length may be absent; then the loop reports no progress at all.
                var totalBytes = response.Content.Headers.ContentLength;

                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // File.Create overwrites an existing file; the using declarations close it when
                // the method returns, so the caller can delete it afterwards.
                using var fileStream = File.Create(destinationPath);

                // 81,920 bytes per read, the default buffer of Stream.CopyTo and below the large
                // object heap threshold.
                var buffer = new byte[81920];
                long totalRead = 0;
                var downloadStart = DateTime.UtcNow;

                int read;
                while ((read = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    totalRead += read;

                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        // Example: 5,000,000 of 10,000,000 bytes gives 50; the final chunk gives
                        // 100 but is held at 99 until verification reports 100.
                        var percent = (int)Math.Min(99, totalRead * 100 / totalBytes.Value);
                        var elapsed = (DateTime.UtcNow - downloadStart).TotalSeconds;
                        // Average speed since the start; within the first 0.1 s it reports 0 to
                        // avoid huge values from a tiny divisor. For example, 4,000,000 bytes
                        // after 2 s gives 2,000,000 B/s.
                        var speed = elapsed > 0.1 ? totalRead / elapsed : 0;

                        progress?.Report(new ClientDownloadProgress
                        {
                            CurrentFileIndex = 1,
                            TotalFiles = 1,
                            PercentComplete = percent,
                            StatusText = "Launcher-Update wird geladen...",
                            CurrentFileName = "ZalsaLinLauncher.zip",
                            BytesDownloaded = totalRead,
                            TotalBytes = totalBytes.Value,
                            SpeedBytesPerSecond = speed
                        });
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The length is compared first, so a wrong-size file fails without hashing; the hash
        /// covers the whole file and is compared as hex ignoring case, because Convert.ToHexString
        /// yields uppercase and the manifest may use lowercase.
        /// </summary>
        private static bool VerifyDownload(string filePath, long expectedSize, string expectedSha256)
        {
            try
            {
                if (new FileInfo(filePath).Length != expectedSize)
                {
                    return false;
                }

                using var stream = File.OpenRead(filePath);
                var hash = System.Security.Cryptography.SHA256.HashData(stream);
                var hex = Convert.ToHexString(hash);
                return string.Equals(hex, expectedSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                // Runs on every failure path; a file that can't be deleted is simply left in the
                // temp directory.
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // Best-Effort; Temp-Bereinigung ist nicht fatal.
            }
        }

        /// <summary>
        /// True only when both strings parse and the remote core version is strictly greater; an
        /// unparsable version on either side counts as not newer, so CheckForUpdateAsync reports
        /// UpToDate.
        /// </summary>
        private static bool IsNewerVersion(string remoteVersion, string localVersion)
        {
            var remote = ParseVersionCore(remoteVersion);
            var local = ParseVersionCore(localVersion);

            if (remote is null || local is null)
            {
                return false;
            }

            // Version compares part by part and treats a missing part as lower than 0, so '1.2.0'
            // counts as newer than '1.2'.
            return remote > local;
        }

        private static Version? ParseVersionCore(string raw)
        {
            // Strippt Prerelease/Build-Suffixe ('-alpha', '+exp.sha...'), parst Major.Minor.Build.
            var coreVersion = raw.Split('-', '+')[0].Trim();
            // Example: the default '0.1.54-alpha' becomes 0.1.54, so a remote '0.1.55' is newer
            // while '0.1.54' or '0.1.54-beta' is equal and not newer. Version.TryParse needs two
            // to four numeric parts, so a bare '1' yields null.
            return Version.TryParse(coreVersion, out var version) ? version : null;
        }
    }
}
