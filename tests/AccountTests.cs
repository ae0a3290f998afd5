/*
 * xUnit tests that drive GatewayAuthService, CredentialService and AccountStatusService. The
 * services run against a GamePortalStub or against a temporary folder. StartPortal, TempDir,
 * Device and DownUrl come through the static import of TestSupport. DownUrl serves as an address
 * where nothing answers. Each test covers the success path first and then each failure path.
 */
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;
using static ZalsaLin.Launcher.Tests.TestSupport;

namespace ZalsaLin.Launcher.Tests;

public class AccountTests
{
    [Fact]
    public async Task Login_GivesSessionAndFlags_OrTheGermanReason()
    {
        using var dir = new TempDir();
        using var portal = StartPortal(dir.Path);
        var gateway = new GatewayAuthService(portal.BaseUrl);
        var config = ConfigService.CreateDefault();

        // Alice's expected portrait, type and flags come from the accounts StartPortal gives the
        // stub. The stub's login answer carries all of them along with the new session id.
        var login = await gateway.LoginAsync(config, "Alice", "secret", Device);
        Assert.True(login.Success);
        Assert.False(string.IsNullOrWhiteSpace(login.SessionId));
        Assert.Equal(("female_pointed", "ALPHA", true, true, false), (login.PortraitKey, login.AccountType, login.IsAdmin, login.IsWhitelisted, login.IsBanned));

        // A wrong password makes the stub answer with code INVALID_CREDENTIALS, which the gateway
        // is expected to show as this German text.
        Assert.Equal("Zugangsdaten ungültig.", (await gateway.LoginAsync(config, "Alice", "wrong", Device)).StatusText);
        // The stub checks the device id before the credentials, so an empty device fails even with
        // the right password.
        Assert.Equal("Launcher-Geraet konnte nicht bestaetigt werden.", (await gateway.LoginAsync(config, "Alice", "secret", "")).StatusText);
        Assert.Equal("Server nicht erreichbar.", (await new GatewayAuthService(DownUrl()).LoginAsync(config, "Alice", "secret", Device)).StatusText);
    }

    [Fact]
    public void CredentialStore_SavesReplacesUpdatesAndRemovesAccounts()
    {
        using var dir = new TempDir();
        var store = new CredentialService(dir.Path);

        // " Alice " and "alice" must resolve to one entry. The second save is expected to keep the
        // first portrait, take the new name spelling and drop IsAdmin. It must also leave the type
        // at ALPHA, since "vip" is not kept.
        Assert.True(store.SaveSession(" Alice ", "session-1", "female_pointed", accountType: "alpha", isAdmin: true));
        Assert.True(store.SaveSession("alice", "session-2", accountType: "vip"));
        // An empty session id saves the account without a session, so Bob must not appear in
        // LoadSessionEntriesForValidation below.
        Assert.True(store.SaveSession("Bob", ""));
        // The session id must not be readable as plain text in the store file.
        Assert.DoesNotContain("session-2", File.ReadAllText(store.StoreFilePath));

        var accounts = store.LoadCredentialMetadataList();
        Assert.Equal(["alice", "Bob"], accounts.Select(a => a.DisplayName));
        Assert.Equal(("female_pointed", "ALPHA", false, true), (accounts[0].PortraitKey, accounts[0].AccountType, accounts[0].IsAdmin, accounts[0].HasSession));
        var session = Assert.Single(store.LoadSessionEntriesForValidation());
        Assert.Equal(("alice", "session-2"), (session.DisplayName, session.SessionId));

        // The lookup is case-insensitive, so "ALICE" updates "alice". A null portrait leaves the
        // stored one in place, and "premium" is expected back as "PREMIUM".
        store.UpdateAccountInfo("ALICE", null, isBanned: true, isWhitelisted: false, accountType: "premium");
        // Updating an unknown name must not add an entry, hence the count of 2 below.
        store.UpdateAccountInfo("Nobody", "x", isBanned: true, isWhitelisted: true);
        var alice = store.LoadCredentialMetadataList()[0];
        Assert.Equal(("female_pointed", true, false, "PREMIUM"), (alice.PortraitKey, alice.IsBanned, alice.IsWhitelisted, alice.AccountType));
        Assert.Equal(2, store.LoadCredentialMetadataList().Count);

        // Removing the last account is expected to delete the store file itself.
        store.ClearCredential("Alice");
        Assert.Equal("Bob", Assert.Single(store.LoadCredentialMetadataList()).DisplayName);
        store.ClearCredential("Bob");
        Assert.False(File.Exists(store.StoreFilePath));
    }

    [Fact]
    public async Task SessionValidation_IsValidInvalidOrUnreachable()
    {
        using var dir = new TempDir();
        using var portal = StartPortal(dir.Path);
        var gateway = new GatewayAuthService(portal.BaseUrl);
        var config = ConfigService.CreateDefault();
        // Validation needs a live stub session, so the test logs in first.
        var session = (await gateway.LoginAsync(config, "Alice", "secret", Device)).SessionId!;

        var valid = await gateway.ValidateSessionAsync(config, session, Device);
        Assert.Equal((GatewaySessionStatus.Valid, "female_pointed", "ALPHA", true), (valid.Status, valid.PortraitKey, valid.AccountType, valid.IsAdmin));
        Assert.Equal(GatewaySessionStatus.Invalid, (await gateway.ValidateSessionAsync(config, "unknown", Device)).Status);
        // The stub ties each session to the device id it was created with, so another device gets
        // Invalid.
        Assert.Equal(GatewaySessionStatus.Invalid, (await gateway.ValidateSessionAsync(config, session, "nd-another-device-0000")).Status);
        Assert.Equal(GatewaySessionStatus.Unreachable, (await new GatewayAuthService(DownUrl()).ValidateSessionAsync(config, session, Device)).Status);
    }

    [Fact]
    public async Task AccountStatus_GivesTheFlags_OrOkFalseWhenTheCallFails()
    {
        using var dir = new TempDir();
        using var portal = StartPortal(dir.Path);
        var service = new AccountStatusService(portal.BaseUrl);

        var bob = await service.CheckAsync("Bob");
        Assert.Equal((true, true, false, true), (bob.Ok, bob.IsBanned, bob.IsWhitelisted, bob.WhitelistRequired));
        var alice = await service.CheckAsync("Alice");
        Assert.Equal((true, false, true, false), (alice.Ok, alice.IsBanned, alice.IsWhitelisted, alice.WhitelistRequired));
        // The stub answers ok = false for an unknown name, and the down URL makes the call fail.
        // Both must end as Ok = false.
        Assert.False((await service.CheckAsync("Nobody")).Ok);
        Assert.False((await new AccountStatusService(DownUrl()).CheckAsync("Bob")).Ok);
    }
}
