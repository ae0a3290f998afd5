/*
 * Outcome of a gateway login: success and status text, plus session id, portrait key (the key
 * PortraitService loads images by), account type, and ban, whitelist, premium, admin, GM and
 * accounting flags.
 */
namespace ZalsaLin.Launcher.Models
{
    public class GatewayLoginResult
    {
        public bool Success { get; init; }

        public string? SessionId { get; init; }

        public string? PortraitKey { get; init; }

        public bool IsBanned { get; init; }

        public bool IsWhitelisted { get; init; }

        public bool IsPremium { get; init; }

        public string? AccountType { get; init; }

        public bool IsAdmin { get; init; }

        public bool IsGm { get; init; }

        public bool IsAccounting { get; init; }

        public string StatusText { get; init; } = string.Empty;
    }
}
