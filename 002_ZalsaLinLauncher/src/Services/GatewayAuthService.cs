/*
 * Calls the account API with JSON POST requests for three actions: logging in with a username and
 * password, validating a stored session, and asking for launch approval. Each request sends the
 * launcher device ID. All three go through PostJsonAsync, which throws on non-success status, and
 * ReadJsonRootAsync. Fields are read with lenient helpers that turn missing or wrong-typed values
 * into null or false. Server codes become user-facing status texts, and exceptions become
 * unreachable results. Only LoginAsync lets a caller-requested cancellation escape.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services;

/// <summary>
/// Verbindet den Launcher-Login mit der Spielserver-Session.
/// </summary>
public class GatewayAuthService
{
    /// <summary>
    /// This 5-second timeout applies to every request through the shared client.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5);
    private static readonly HttpClient Http = new()
    {
        Timeout = ResponseTimeout
    };

    private readonly string _apiBaseUrl;

    /// <summary>
    /// Paths are appended to the base by plain string concatenation, so a base ending in a slash
    /// yields a double slash.
    /// </summary>
    public GatewayAuthService(string apiBaseUrl = LauncherApiBaseUrl)
    {
        _apiBaseUrl = apiBaseUrl;
    }

    public async Task<GatewayLoginResult> LoginAsync(
        LauncherConfig config,
        string username,
        string password,
        string launcherDeviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // With default serializer options, the anonymous object keeps its member names, so
            // username and password are sent as written and the device ID is sent as device_id.
            using var response = await PostJsonAsync("/api/launcher/game-login", new
            {
                username,
                password,
                device_id = launcherDeviceId
            }, cancellationToken);
            var root = await ReadJsonRootAsync(response, cancellationToken);

            // ok must be JSON true; any other value is treated as a refusal and mapped through the
            // code field.
            if (!JsonBool(root, "ok"))
            {
                return new GatewayLoginResult
                {
                    Success = false,
                    StatusText = MapLoginBlockReason(JsonString(root, "code"))
                };
            }

            // A response with ok true but no session still counts as a failed login.
            var sessionId = JsonString(root, "session");
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return new GatewayLoginResult
                {
                    Success = false,
                    StatusText = "Login fehlgeschlagen."
                };
            }

            // Flags that are missing from the response default to false, and missing strings
            // default to null.
            return new GatewayLoginResult
            {
                Success = true,
                SessionId = sessionId,
                PortraitKey = JsonString(root, "portrait"),
                IsBanned = JsonBool(root, "banned"),
                IsWhitelisted = JsonBool(root, "whitelisted"),
                IsPremium = JsonBool(root, "premium"),
                AccountType = JsonString(root, "account_type"),
                IsAdmin = JsonBool(root, "admin"),
                IsGm = JsonBool(root, "gm"),
                IsAccounting = JsonBool(root, "accounting"),
                StatusText = "Login erfolgreich."
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The exception is rethrown only when the caller's token caused it. A timeout from the
            // HttpClient does not match this filter and reaches the generic catch, so it is
            // reported as unreachable.
            throw;
        }
        catch
        {
            return new GatewayLoginResult
            {
                Success = false,
                StatusText = "Server nicht erreichbar."
            };
        }
    }

    /// <summary>
    /// Has three outcomes: Valid, Invalid when the server answers without ok true, and Unreachable
    /// for any exception. A non-2xx status, invalid JSON and cancellation all count as exceptions,
    /// so an HTTP error status yields Unreachable, not Invalid.
    /// </summary>
    public async Task<GatewaySessionValidationResult> ValidateSessionAsync(
        LauncherConfig config,
        string sessionId,
        string launcherDeviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await PostJsonAsync("/api/launcher/game-session-validate", new
            {
                session = sessionId,
                device_id = launcherDeviceId
            }, cancellationToken);
            var root = await ReadJsonRootAsync(response, cancellationToken);

            if (!JsonBool(root, "ok"))
            {
                return new GatewaySessionValidationResult
                {
                    Status = GatewaySessionStatus.Invalid
                };
            }

            return new GatewaySessionValidationResult
            {
                Status = GatewaySessionStatus.Valid,
                PortraitKey = JsonString(root, "portrait"),
                IsBanned = JsonBool(root, "banned"),
                IsWhitelisted = JsonBool(root, "whitelisted"),
                IsPremium = JsonBool(root, "premium"),
                AccountType = JsonString(root, "account_type"),
                IsAdmin = JsonBool(root, "admin"),
                IsGm = JsonBool(root, "gm"),
                IsAccounting = JsonBool(root, "accounting")
            };
        }
        catch
        {
            return new GatewaySessionValidationResult
            {
                Status = GatewaySessionStatus.Unreachable
            };
        }
    }

    /// <summary>
    /// Requests the server-side alpha/premium/device gate immediately before
    /// launching the client.
    /// </summary>
    public async Task<GameLaunchApprovalResult> RequestLaunchAsync(
        LauncherConfig config,
        string sessionId,
        string launcherDeviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await PostJsonAsync("/api/launcher/game-start-session", new
            {
                session = sessionId,
                device_id = launcherDeviceId
            }, cancellationToken);

            var root = await ReadJsonRootAsync(response, cancellationToken);
            if (JsonBool(root, "ok"))
            {
                return new GameLaunchApprovalResult
                {
                    Success = true,
                    StatusText = "Start erlaubt.",
                    AccountType = JsonString(root, "account_type")
                };
            }

            // A refusal's text is built from the code and any active-session counts in the
            // response.
            return new GameLaunchApprovalResult
            {
                Success = false,
                StatusText = MapLaunchBlockReason(root)
            };
        }
        catch
        {
            return new GameLaunchApprovalResult
            {
                Success = false,
                StatusText = "Server nicht erreichbar."
            };
        }
    }

    /// <summary>
    /// Explizite HTTPS-URL fuer den Account-Dienst.
    /// </summary>
    internal const string LauncherApiBaseUrl = "https://api.privolio.example";

    /// <summary>
    /// Serializes the payload, posts it and throws on a non-2xx status. The request content is
    /// disposed here, and callers dispose the returned response with using.
    /// </summary>
    private async Task<HttpResponseMessage> PostJsonAsync(
        string path,
        object payload,
        CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await Http.PostAsync(_apiBaseUrl + path, content, cancellationToken);
        response.EnsureSuccessStatusCode();
        return response;
    }

    /// <summary>
    /// Clone copies the element out of the document, which is disposed when the method ends.
    /// Without the copy, the returned element would point into freed memory. Invalid JSON throws,
    /// and callers catch that.
    /// </summary>
    internal static async Task<JsonElement> ReadJsonRootAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// An unknown or null code falls through to the generic login failure text.
    /// </summary>
    private static string MapLoginBlockReason(string? code)
    {
        return code switch
        {
            "INVALID_CREDENTIALS" => "Zugangsdaten ungültig.",
            "LAUNCH_DEVICE_REQUIRED" => "Launcher-Geraet konnte nicht bestaetigt werden.",
            _ => "Login fehlgeschlagen."
        };
    }

    private static string MapLaunchBlockReason(JsonElement root)
    {
        // A missing code becomes empty and so hits the default branch. The active counts are
        // appended for the limit, mixed-session and default cases only.
        var code = JsonString(root, "code") ?? string.Empty;
        var activeText = FormatActiveSessions(root);
        return code switch
        {
            "ALPHA_LIMIT_REACHED" => "Du hast bereits 2 Alpha-Accounts aktiv." + activeText,
            "MIXED_SESSION_BLOCKED" => "Premium- und Alpha-Accounts koennen nicht gleichzeitig auf diesem Geraet gestartet werden." + activeText,
            "LAUNCH_DEVICE_REQUIRED" => "Launcher-Geraet konnte nicht bestaetigt werden.",
            "ACCOUNT_ALREADY_LOGGED_IN" => "Dieser Account ist bereits aktiv.",
            "SESSION_INVALID" => "Session abgelaufen. Bitte neu einloggen.",
            _ => "Start blockiert." + activeText
        };
    }

    /// <summary>
    /// For example, alpha_active 1 with premium_active missing gives " Aktiv: 1 Alpha / 0
    /// Premium.". When both counts are missing, the result is empty.
    /// </summary>
    private static string FormatActiveSessions(JsonElement root)
    {
        var alpha = JsonInt(root, "alpha_active");
        var premium = JsonInt(root, "premium_active");
        if (!alpha.HasValue && !premium.HasValue)
        {
            return string.Empty;
        }

        return $" Aktiv: {alpha ?? 0} Alpha / {premium ?? 0} Premium.";
    }

    /// <summary>
    /// Non-string values are returned as text, for example the number 42 becomes "42". Only a
    /// missing property or JSON null gives null.
    /// </summary>
    private static string? JsonString(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ToString();
    }

    internal static bool JsonBool(JsonElement root, string property)
    {
        // Only a JSON literal true counts; the string "true" or the number 1 reads as false.
        return root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;
    }

    private static int? JsonInt(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value))
        {
            return null;
        }

        // Returns null for a non-number or for a number that does not fit in an int.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;
    }
}
