/*
 * Tests ServerStatusService and NewsService against the portal stub. Server status combines a
 * connection to the configured game host and port with the player count served over HTTP. News is
 * filtered and capped before it is returned.
 */
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;
using ZalsaLin.Launcher.Stubs;
using static ZalsaLin.Launcher.Tests.TestSupport;

namespace ZalsaLin.Launcher.Tests;

public class ServerStatusAndNewsTests
{
    [Fact]
    public async Task ServerStatus_IsOnlineWithThePlayerCount_AndOfflineWhenNothingListens()
    {
        using var dir = new TempDir();
        using var portal = StartPortal(dir.Path);
        var gateway = new GatewayAuthService(portal.BaseUrl);
        var config = ConfigService.CreateDefault();
        // Logging in and requesting a launch makes Alice active, so the stub reports one player
        // online.
        var session = (await gateway.LoginAsync(config, "Alice", "secret", Device)).SessionId!;
        await gateway.RequestLaunchAsync(config, session, Device);
        config.ServerHost = "127.0.0.1";
        config.ServerPort = portal.GamePort;
        var service = new ServerStatusService(portal.BaseUrl + "/api/online-players");

        var online = await service.CheckAsync(config);
        Assert.Equal((ServerStatus.Online, 1), (online.Status, online.PlayersOnline));

        // A free loopback port has no listener, so the status must be Offline.
        config.ServerPort = GamePortalStub.FreeLoopbackPort();
        Assert.Equal(ServerStatus.Offline, (await service.CheckAsync(config)).Status);
    }

    [Fact]
    public async Task News_GivesAtMostThreeTitledItems_AndNoneForOkFalse()
    {
        using var dir = new TempDir();
        // The second item has no title and is expected to be dropped. Of the four titled ones only
        // the first three are kept.
        using var portal = StartPortal(dir.Path,
            new GamePortalStub.NewsItem("PATCH", "Patch 0.2", "12.12.2026"),
            new GamePortalStub.NewsItem("EVENT", null, "13.12.2026"),
            new GamePortalStub.NewsItem(null, "Wartung", null),
            new GamePortalStub.NewsItem("EVENT", "Winterevent", "14.12.2026"),
            new GamePortalStub.NewsItem("EVENT", "Viertes", "15.12.2026"));
        // With "ok" false the items are ignored and the list is empty.
        dir.Write("news-off.json", """{ "ok": false, "items": [ { "title": "Verborgen" } ] }""");

        var news = await new NewsService(portal.BaseUrl + "/api/news").LoadNewsAsync();

        Assert.Equal(["Patch 0.2", "Wartung", "Winterevent"], news.Select(n => n.Title));
        Assert.Equal(("PATCH", "12.12.2026"), (news[0].Category, news[0].Subtitle));
        // A missing category becomes "UPDATE" and a missing date becomes an empty subtitle.
        Assert.Equal(("UPDATE", ""), (news[1].Category, news[1].Subtitle));
        Assert.Empty(await new NewsService(portal.BaseUrl + "/news-off.json").LoadNewsAsync());
    }
}
