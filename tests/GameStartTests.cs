/*
 * Covers the path from readiness check to process start. GameLaunchService.CheckReadiness ranks
 * ten blocking conditions, GatewayAuthService.RequestLaunchAsync asks the stubbed portal for
 * approval, and TryLaunch starts the client only when handed a result that allows it. The
 * readiness test makes every gate before a chosen index pass and all later ones fail, so the
 * reported text shows which gate wins. The other tests run against a GamePortalStub and a shell
 * script that records the arguments it receives.
 */
using System.Text.Json;
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;
using static ZalsaLin.Launcher.Tests.TestSupport;

namespace ZalsaLin.Launcher.Tests;

public class GameStartTests
{
    [Fact]
    public void Readiness_ReportsTheFirstFailingGateInOrder_AndCanLaunchWhenAllPass()
    {
        using var dir = new TempDir();
        // The content is 8 bytes, matching Size = 8 in the manifest entry, so readyManifest checks
        // as ready.
        var launcher = dir.Write("launcher/ZalsaLinLauncher.dll", "launcher");
        dir.Write("launcher/manifest/launcher_manifest.json", JsonSerializer.Serialize(new LauncherManifest
        {
            Version = "0.1.54-alpha",
            Files = [new LauncherManifestFile { Path = "ZalsaLinLauncher.dll", Size = 8, Sha256 = Sha256Of(launcher) }]
        }, Json));
        var readyManifest = new ManifestService(Path.Combine(dir.Path, "launcher"));
        // Points at a folder with no manifest, which makes gate 2 fail.
        var missingManifest = new ManifestService(Path.Combine(dir.Path, "nowhere"));
        var gameExe = dir.Write("Client/Game.exe", "game");
        // The array order is the priority CheckReadiness must keep: entry i is expected when gates
        // 0 to i-1 pass and gate i fails.
        string[] gates =
        [
            "Launcher-Update erforderlich.", "Server nicht erreichbar.", "Spieldateien noch nicht bereit.",
            "Spielclient nicht gefunden.", "Client-Update erforderlich.", "Spieldateien werden noch geprüft.",
            "Spieldateien müssen repariert werden.", "Login erforderlich.", "Account gesperrt.", "Account nicht freigegeben."
        ];

        // Example: first = 3 lets gates 0 to 2 pass but points at missing.exe, expecting
        // "Spielclient nicht gefunden.". Gates 4 to 9 also fail there, so the earliest failure
        // must be the one reported.
        GameLaunchResult CheckFailingFrom(int first)
        {
            bool Passes(int gate) => gate < first;
            var config = ConfigService.CreateDefault();
            config.GameExecutablePath = Passes(3) ? gameExe : Path.Combine(dir.Path, "Client", "missing.exe");
            // Failing gate 5 passes null, meaning no file check has run yet. Failing gate 6 gives
            // a finished check that is not ready. Gates 4 and 8 are negated because their argument
            // is true when it blocks.
            FileCheckResult? fileCheck = Passes(5) ? new FileCheckResult { AreFilesChecked = true, IsReady = Passes(6) } : null;
            return new GameLaunchService().CheckReadiness(
                config, Passes(0), Passes(1), fileCheck, !Passes(4), Passes(7),
                Passes(2) ? readyManifest : missingManifest, new ClientStateService(),
                isAccountBanned: !Passes(8), isAccountWhitelisted: Passes(9));
        }

        for (var gate = 0; gate < gates.Length; gate++)
        {
            Assert.Equal((false, gates[gate]), (CheckFailingFrom(gate).CanLaunch, CheckFailingFrom(gate).StatusText));
        }
        // first = 10 lets every gate pass.
        Assert.Equal((true, "Bereit zum Start."), (CheckFailingFrom(gates.Length).CanLaunch, CheckFailingFrom(gates.Length).StatusText));
    }

    [Fact]
    public async Task LaunchRequest_IsApprovedOnce_AndRefusalsMapToGermanTexts()
    {
        using var dir = new TempDir();
        using var portal = StartPortal(dir.Path);
        var gateway = new GatewayAuthService(portal.BaseUrl);
        var config = ConfigService.CreateDefault();
        // The null-forgiving SessionId assumes each login succeeds, including Bob, who is marked
        // banned in the stub.
        async Task<string> LoginAsync(string name, string password) =>
            (await gateway.LoginAsync(config, name, password, Device)).SessionId!;
        var alice = await LoginAsync("Alice", "secret");
        var carol = await LoginAsync("Carol", "pw-carol");
        var bob = await LoginAsync("Bob", "pw-bob");

        // Alice's first request is approved as ALPHA. A second request on the same session is
        // refused as already active.
        var approved = await gateway.RequestLaunchAsync(config, alice, Device);
        Assert.Equal((true, "ALPHA"), (approved.Success, approved.AccountType));
        Assert.Equal("Dieser Account ist bereits aktiv.", (await gateway.RequestLaunchAsync(config, alice, Device)).StatusText);
        Assert.Equal("Session abgelaufen. Bitte neu einloggen.", (await gateway.RequestLaunchAsync(config, "unknown", Device)).StatusText);
        Assert.True((await gateway.RequestLaunchAsync(config, carol, Device)).Success);
        // With Alice and Carol active, two ALPHA slots are taken, and Bob's request is expected to
        // fail with the limit text showing 2 Alpha and 0 Premium.
        Assert.Equal("Du hast bereits 2 Alpha-Accounts aktiv. Aktiv: 2 Alpha / 0 Premium.",
            (await gateway.RequestLaunchAsync(config, bob, Device)).StatusText);
        Assert.Equal("Server nicht erreichbar.", (await new GatewayAuthService(DownUrl()).RequestLaunchAsync(config, bob, Device)).StatusText);
    }

    [Fact]
    public async Task TryLaunch_StartsTheClientWithSessionDeviceAndSettings_OnlyWhenReady()
    {
        using var dir = new TempDir();
        var record = Path.Combine(dir.Path, "client-args.txt");
        var config = ConfigService.CreateDefault();
        config.GameExecutablePath = RecordingScript(dir, "Client/Game.exe", record);
        config.DisplayMode = "fullscreen";
        var log = new LogService(dir.Path);
        var service = new GameLaunchService();

        // CanLaunch defaults to false here, so TryLaunch must fail, return the readiness
        // StatusText unchanged and start nothing.
        var blocked = service.TryLaunch(new GameLaunchResult { StatusText = "Login erforderlich." }, config, "session-1", Device, log);
        Assert.Equal((false, "Login erforderlich."), (blocked.Success, blocked.StatusText));

        var started = service.TryLaunch(new GameLaunchResult { CanLaunch = true }, config, "session-1", Device, log);
        Assert.True(started.Success, started.StatusText);
        var args = await WaitForRecordAsync(record);
        // Arguments start with a "--" separator, then session, device, display mode and the
        // default 1600x900 resolution. The middle is not checked. The last two are particle
        // quality and the script's own "ran" marker.
        Assert.Equal(["--", "--session-id", "session-1", "--launcher-device-id", Device, "--display-mode", "fullscreen", "--resolution", "1600x900"], args.Take(9));
        Assert.Equal(["--particle-quality", "medium", "ran"], args.TakeLast(3));
        Assert.Contains("Spielclient gestartet", log.ReadAll());
    }
}
