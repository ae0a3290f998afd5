/*
 * Downloads and parses the launcher self-update manifest. It returns NotConfigured, Unreachable
 * for any HTTP, empty-body, parse or completeness failure, or Loaded with the manifest. All
 * instances share one HttpClient with a 15-second timeout.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services;

/// <summary>
/// Loads the launcher self-update manifest from its HTTPS patch origin.
/// </summary>
public class LauncherAppManifestService
{
    public const string ProductionManifestUrl =
        "https://patch.privolio.example/launcher/manifest.json";

    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private static readonly JsonSerializerOptions SerializerOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    private readonly string _manifestUrl;

    public LauncherAppManifestService(string manifestUrl = ProductionManifestUrl)
    {
        _manifestUrl = manifestUrl;
    }

    public async Task<LauncherAppManifestLoadResult> LoadManifestAsync(
        CancellationToken cancellationToken = default)
    {
        // A blank or non-HTTP(S) URL is reported as not configured, separately from network failures.
        if (string.IsNullOrWhiteSpace(_manifestUrl)
            || (!_manifestUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !_manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppManifestLoadResult.NotConfigured();

        try
        {
            // A non-success status does not throw here and is mapped to Unreachable. Cancellation
            // and timeouts reach the catch and become Unreachable as well.
            using var response = await HttpClient.GetAsync(_manifestUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return LauncherAppManifestLoadResult.Unreachable();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
                return LauncherAppManifestLoadResult.Unreachable();

            // Uses camelCase names, matched case-insensitively, so "packageUrl" and "PackageURL"
            // both bind to PackageUrl.
            var manifest = JsonSerializer.Deserialize<LauncherAppManifest>(json, SerializerOptions);
            return IsUsable(manifest)
                ? LauncherAppManifestLoadResult.Loaded(manifest!)
                : LauncherAppManifestLoadResult.Unreachable();
        }
        catch
        {
            return LauncherAppManifestLoadResult.Unreachable();
        }
    }

    /// <summary>
    /// Requires a version, a package URL, a positive size and a SHA-256 string; the hash text is
    /// not checked for format here. A manifest with size 0 therefore reports Unreachable, not
    /// Loaded. The null check here also backs the manifest! passed to Loaded.
    /// </summary>
    private static bool IsUsable(LauncherAppManifest? manifest)
    {
        return manifest is not null
               && !string.IsNullOrWhiteSpace(manifest.Version)
               && !string.IsNullOrWhiteSpace(manifest.PackageUrl)
               && manifest.Size > 0
               && !string.IsNullOrWhiteSpace(manifest.Sha256);
    }
}
