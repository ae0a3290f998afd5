/*
 * Asks the launcher API's account-status endpoint about one user name and turns the JSON answer
 * into an AccountStatusResult. The base URL defaults to GatewayAuthService.LauncherApiBaseUrl and
 * can be replaced, as the tests do with a local portal. Every failure ends as Ok = false with all
 * flags false: a network error, the timeout, a non-success status, a parse error or cancellation.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services;

/// <summary>
/// Fragt Sperr- und Whitelist-Status eines gespeicherten Accounts beim Account-Dienst ab.
/// </summary>
public class AccountStatusService
{
    /// <summary>
    /// One client is shared by all instances. A server that does not answer within 5 seconds makes
    /// the call throw, and that becomes Ok = false below.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    private readonly string _apiBaseUrl;

    public AccountStatusService(string apiBaseUrl = GatewayAuthService.LauncherApiBaseUrl)
    {
        _apiBaseUrl = apiBaseUrl;
    }

    public async Task<AccountStatusResult> CheckAsync(
        string username,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The name is escaped for the query, so "a b&c" is sent as "a%20b%26c" instead of
            // splitting the query at the ampersand.
            using var response = await Http.GetAsync(
                _apiBaseUrl + "/api/launcher/account-status?username=" + Uri.EscapeDataString(username),
                cancellationToken);
            // A non-2xx status throws here and ends in the catch below.
            response.EnsureSuccessStatusCode();
            var root = await GatewayAuthService.ReadJsonRootAsync(response, cancellationToken);

            // Only a JSON true for "ok" counts as an answer; anything else leaves the caller's
            // stored flags in place.
            if (!GatewayAuthService.JsonBool(root, "ok"))
            {
                return new AccountStatusResult { Ok = false };
            }

            return new AccountStatusResult
            {
                Ok = true,
                IsBanned = GatewayAuthService.JsonBool(root, "banned"),
                IsWhitelisted = GatewayAuthService.JsonBool(root, "whitelisted"),
                WhitelistRequired = GatewayAuthService.JsonBool(root, "whitelist_required")
            };
        }
        catch
        {
            // The bare catch also swallows an OperationCanceledException from the caller's token,
            // so cancelling returns Ok = false instead of throwing.
            return new AccountStatusResult { Ok = false };
        }
    }
}
