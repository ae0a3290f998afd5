/*
 * Loads small avatar images by portrait key, first from a PortraitCache folder beside the
 * executable, otherwise from a remote folder chosen by the key, then caches the download. Images
 * are decoded 48 pixels wide and frozen, so any thread may use them. Failures return null instead
 * of throwing.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace ZalsaLin.Launcher.Services
{
    public class PortraitService
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

        private static readonly string CacheDir = Path.Combine(AppContext.BaseDirectory, "PortraitCache");

        private const string PortraitBaseUrl = "https://patch.gamehost.example/portraits";

        /// <summary>
        /// Returns null for a blank key, a missing cache file, or a file that fails to decode;
        /// OnLoad reads the file fully during EndInit, so it isn't held open afterwards.
        /// </summary>
        public BitmapImage? GetCachedPortrait(string? portraitKey)
        {
            if (string.IsNullOrWhiteSpace(portraitKey)) return null;

            var path = GetCachePath(portraitKey);

            if (!File.Exists(path)) return null;

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.DecodePixelWidth = 48;
                bmp.EndInit();
                bmp.Freeze();

                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A cache hit skips the network entirely; a cache file that fails to decode returns null
        /// there and is downloaded again and overwritten here.
        /// </summary>
        public async Task<BitmapImage?> LoadPortraitAsync(string? portraitKey)
        {
            if (string.IsNullOrWhiteSpace(portraitKey)) return null;

            var cached = GetCachedPortrait(portraitKey);
            if (cached is not null) return cached;

            try
            {
                // portraitKey ist z.B. "female_pointed" oder "male_short".
                // Ordner-Präfix aus dem Key ableiten statt Dateinamen zu raten.
                var folder = portraitKey.StartsWith("female", StringComparison.OrdinalIgnoreCase)
                    ? "female" : "male";

                // Any key not starting with 'female' in any case, such as 'Warrior', is looked up
                // in the male folder; the key also becomes the file name.
                var url = $"{PortraitBaseUrl}/{folder}/{portraitKey}.png";
                var bytes = await Http.GetByteArrayAsync(url);

                try
                {
                    // With no cache file written, the next call downloads the image again.
                    Directory.CreateDirectory(CacheDir);
                    await File.WriteAllBytesAsync(GetCachePath(portraitKey), bytes);
                }
                catch
                {
                    // Ohne Cache-Datei wird das geladene Bild trotzdem angezeigt.
                }

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // With OnLoad the bytes are decoded at EndInit, so the MemoryStream is not needed
                // afterwards.
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.DecodePixelWidth = 48;
                bmp.EndInit();
                bmp.Freeze();

                return bmp;
            }
            catch
            {
                return null;
            }
        }

        private static string GetCachePath(string portraitKey) =>
            Path.Combine(CacheDir, portraitKey + ".png");
    }
}
