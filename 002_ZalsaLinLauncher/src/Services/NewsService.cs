/*
 * Fetches news from an HTTP JSON endpoint and turns up to three titled items into LauncherNewsItem
 * cards. The response must be an object with 'ok' true and an 'items' property; otherwise the list
 * is empty.
 */
using System.Net.Http;
using System.Text.Json;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services
{
    public class NewsService
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

        private const string NewsApiUrl = "https://api.gamehost.example/api/news";
        private const int MaxCards = 3;

        private readonly string _newsApiUrl;

        public NewsService(string newsApiUrl = NewsApiUrl) => _newsApiUrl = newsApiUrl;

        public async Task<List<LauncherNewsItem>> LoadNewsAsync()
        {
            // Nothing is caught here: network errors, the eight-second timeout, malformed JSON, a
            // non-boolean 'ok' or non-array 'items' reach the caller as exceptions.
            var json = await Http.GetStringAsync(_newsApiUrl);
            if (string.IsNullOrWhiteSpace(json)) return [];

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return [];

            if (!root.TryGetProperty("items", out var itemsEl)) return [];

            var list = new List<LauncherNewsItem>();
            foreach (var item in itemsEl.EnumerateArray())
            {
                // Label defaults to UPDATE and the 'date' text becomes Subtitle. Items without a
                // title are skipped and don't count toward the limit, so titles '', A, B, C, D
                // give A, B, C.
                var label    = item.TryGetProperty("label", out var l) ? l.GetString() ?? "UPDATE" : "UPDATE";
                var title    = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                var subtitle = item.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";

                if (string.IsNullOrWhiteSpace(title)) continue;

                list.Add(new LauncherNewsItem { Category = label, Title = title, Subtitle = subtitle });

                if (list.Count >= MaxCards) break;
            }

            return list;
        }
    }
}
