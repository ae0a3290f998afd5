// Stand-in for the game portal's servers, which can't be had here: the account gateway and the
// account-status API (GatewayAuthService, AccountStatusService), the news and online-player API
// (NewsService, ServerStatusService), the patch server (client manifest and files, launcher manifest
// and zip, portraits: any other GET is served from a folder) and the game server's TCP port.
// Tests start it on 127.0.0.1 with their own accounts, news items and folder; sessions live in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ZalsaLin.Launcher.Stubs;

public sealed class GamePortalStub : IDisposable
{
    public sealed record Account(
        string Name,
        string Password,
        string AccountType = "ALPHA",
        string? Portrait = null,
        bool Banned = false,
        bool Whitelisted = true,
        bool WhitelistRequired = false,
        bool Admin = false,
        bool Gm = false,
        bool Accounting = false);

    public sealed record NewsItem(string? Label, string? Title, string? Date);

    private sealed class Session
    {
        public required Account Account { get; init; }
        public required string DeviceId { get; init; }
        public bool Started { get; set; }
    }

    private readonly List<Account> _accounts;
    private readonly List<NewsItem> _news;
    private readonly string _fileRoot;
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly HttpListener _http = new();
    private readonly TcpListener _gameServer = new(IPAddress.Loopback, 0);

    public string BaseUrl { get; }

    public int GamePort { get; }

    public GamePortalStub(IEnumerable<Account> accounts, IEnumerable<NewsItem> news, string fileRoot)
    {
        _accounts = accounts.ToList();
        _news = news.ToList();
        _fileRoot = fileRoot;

        _gameServer.Start();
        GamePort = ((IPEndPoint)_gameServer.LocalEndpoint).Port;
        _ = AcceptGameClientsAsync();

        BaseUrl = $"http://127.0.0.1:{FreeLoopbackPort()}";
        _http.Prefixes.Add(BaseUrl + "/");
        _http.Start();
        _ = ServeAsync();
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on at the moment of the call.</summary>
    public static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptGameClientsAsync()
    {
        try
        {
            while (true)
            {
                (await _gameServer.AcceptTcpClientAsync()).Dispose();
            }
        }
        catch
        {
            // Listener stopped.
        }
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync();
            }
            catch
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        try
        {
            using var body = request.HttpMethod == "POST" ? JsonDocument.Parse(request.InputStream) : null;
            object? answer;
            lock (_sessions)
            {
                answer = (request.HttpMethod, request.Url!.AbsolutePath) switch
                {
                    ("POST", "/api/launcher/game-login") => Login(body!.RootElement),
                    ("POST", "/api/launcher/game-session-validate") => Validate(body!.RootElement),
                    ("POST", "/api/launcher/game-start-session") => StartSession(body!.RootElement),
                    ("GET", "/api/launcher/account-status") => AccountStatus(request.QueryString["username"]),
                    ("GET", "/api/news") => new { ok = true, items = _news.Select(n => new { label = n.Label, title = n.Title, date = n.Date }) },
                    ("GET", "/api/online-players") => new { online_players = _sessions.Values.Count(s => s.Started) },
                    _ => null
                };
            }

            if (answer is not null)
            {
                Reply(context, 200, JsonSerializer.SerializeToUtf8Bytes(answer));
                return;
            }

            var file = Path.Combine(_fileRoot, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
            if (request.HttpMethod == "GET" && File.Exists(file))
            {
                Reply(context, 200, File.ReadAllBytes(file));
            }
            else
            {
                Reply(context, 404, "{}"u8.ToArray());
            }
        }
        catch
        {
            Reply(context, 500, "{}"u8.ToArray());
        }
    }

    private object AccountStatus(string? username)
    {
        var account = FindAccount(username);
        return account is null
            ? new { ok = false }
            : new { ok = true, banned = account.Banned, whitelisted = account.Whitelisted, whitelist_required = account.WhitelistRequired };
    }

    private object Login(JsonElement request)
    {
        var deviceId = Text(request, "device_id");
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return new { ok = false, code = "LAUNCH_DEVICE_REQUIRED" };
        }

        var account = FindAccount(Text(request, "username"));
        if (account is null || account.Password != Text(request, "password"))
        {
            return new { ok = false, code = "INVALID_CREDENTIALS" };
        }

        var sessionId = Guid.NewGuid().ToString("N");
        _sessions[sessionId] = new Session { Account = account, DeviceId = deviceId };
        return AccountAnswer(account, sessionId);
    }

    private object Validate(JsonElement request)
    {
        return _sessions.TryGetValue(Text(request, "session") ?? string.Empty, out var session)
               && session.DeviceId == Text(request, "device_id")
            ? AccountAnswer(session.Account, null)
            : new { ok = false };
    }

    private object StartSession(JsonElement request)
    {
        if (!_sessions.TryGetValue(Text(request, "session") ?? string.Empty, out var session))
        {
            return new { ok = false, code = "SESSION_INVALID" };
        }

        if (_sessions.Values.Any(s => s.Started && s.Account == session.Account))
        {
            return new { ok = false, code = "ACCOUNT_ALREADY_LOGGED_IN" };
        }

        var onDevice = _sessions.Values.Where(s => s.Started && s.DeviceId == session.DeviceId).ToList();
        var alphaActive = onDevice.Count(s => s.Account.AccountType == "ALPHA");
        if (session.Account.AccountType == "ALPHA" && alphaActive >= 2)
        {
            return new
            {
                ok = false,
                code = "ALPHA_LIMIT_REACHED",
                alpha_active = alphaActive,
                premium_active = onDevice.Count(s => s.Account.AccountType == "PREMIUM")
            };
        }

        session.Started = true;
        return new { ok = true, account_type = session.Account.AccountType };
    }

    private static object AccountAnswer(Account account, string? sessionId) => new
    {
        ok = true,
        session = sessionId,
        portrait = account.Portrait,
        account_type = account.AccountType,
        banned = account.Banned,
        whitelisted = account.Whitelisted,
        admin = account.Admin,
        gm = account.Gm,
        accounting = account.Accounting
    };

    private Account? FindAccount(string? name) =>
        _accounts.FirstOrDefault(a => string.Equals(a.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string? Text(JsonElement request, string property) =>
        request.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static void Reply(HttpListenerContext context, int status, byte[] body)
    {
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
        catch
        {
            // The client went away.
        }
    }

    public void Dispose()
    {
        _http.Close();
        _gameServer.Stop();
    }
}
