/*
 * Reports whether the game server accepts TCP connections on the configured host and port and, if
 * so, adds the online player count from an HTTP JSON endpoint. The port probe waits two seconds
 * and the count request three, so a check takes about five seconds at most. Errors in either part
 * are caught, giving Offline or a null count.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services
{
    public class ServerStatusService
    {
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan PlayerCountTimeout = TimeSpan.FromSeconds(3);

        private static readonly HttpClient HttpClient = new()
        {
            Timeout = PlayerCountTimeout
        };

        private const string OnlinePlayersUrl = "https://api.gamehost.example/api/online-players";

        private readonly string _onlinePlayersUrl;

        public ServerStatusService(string onlinePlayersUrl = OnlinePlayersUrl) => _onlinePlayersUrl = onlinePlayersUrl;

        public async Task<ServerStatusResult> CheckAsync(LauncherConfig config)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                var connectTask = client.ConnectAsync(config.ServerHost, config.ServerPort);
                // If the delay wins, the attempt is abandoned and the client disposed on return; a
                // refused connection completes connectTask early but leaves Connected false, so
                // both end as Offline.
                var completed = await Task.WhenAny(connectTask, Task.Delay(ConnectTimeout));

                // The count is fetched only after a successful connect; a null count still reports
                // Online.
                return completed == connectTask && client.Connected
                    ? ServerStatusResult.Online(await FetchPlayersOnlineSafelyAsync())
                    : ServerStatusResult.Offline;
            }
            catch
            {
                // Dieser öffentliche Launcher-Pfad bleibt bewusst ohne Exception: Porterreichbarkeit ist rein diagnostisch.
                return ServerStatusResult.Offline;
            }
        }

        private async Task<int?> FetchPlayersOnlineSafelyAsync()
        {
            // Anzahl ist rein informativ. Jeder Fehlschlag fällt still auf null zurück,
            // damit der OFFLINE-Pfad der Statusprüfung unberührt bleibt.
            try
            {
                using var response = await HttpClient.GetAsync(_onlinePlayersUrl);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                // A non-success status, blank body or malformed JSON all end as null, never as
                // Offline.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<OnlinePlayersResponse>(json, SerializerOptions);
                return parsed?.OnlinePlayers;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Declared after its use, which is fine: static fields are initialized before any instance
        /// method runs.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private sealed class OnlinePlayersResponse
        {
            // Die API liefert den Wert in Snake-Case.
            [JsonPropertyName("online_players")]
            public int? OnlinePlayers { get; set; }
        }
    }
}
