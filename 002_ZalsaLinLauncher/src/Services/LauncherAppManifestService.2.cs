using System.Net.Http;
using System.Text.Json;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services
{
    public class LauncherAppManifestService
    {
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly string _manifestUrl;

        public LauncherAppManifestService(string manifestUrl) => _manifestUrl = manifestUrl;

        public async Task<LauncherAppManifestLoadResult> LoadManifestAsync(
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(_manifestUrl))
            {
                return LauncherAppManifestLoadResult.NotConfigured();
            }

            if (!_manifestUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !_manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return LauncherAppManifestLoadResult.NotConfigured();
            }

            try
            {
                var json = await HttpClient.GetStringAsync(_manifestUrl, cancellationToken);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return LauncherAppManifestLoadResult.NotConfigured();
                }

                var manifest = JsonSerializer.Deserialize<LauncherAppManifest>(json, SerializerOptions);
                return manifest is not null
                    ? LauncherAppManifestLoadResult.Loaded(manifest)
                    : LauncherAppManifestLoadResult.NotConfigured();
            }
            catch
            {
                return LauncherAppManifestLoadResult.Unreachable();
            }
        }
    }
}
