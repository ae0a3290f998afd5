/*
 * Result of checking a saved gateway session. Status is Valid, Invalid or Unreachable, and the
 * remaining init-only properties carry account details. An instance created without setting Status
 * reads as Valid.
 */
namespace ZalsaLin.Launcher.Models
{
    public class GatewaySessionValidationResult
    {
        public GatewaySessionStatus Status { get; init; }

        public string? PortraitKey { get; init; }

        public bool IsBanned { get; init; }

        public bool IsWhitelisted { get; init; }

        public bool IsPremium { get; init; }

        public string? AccountType { get; init; }

        public bool IsAdmin { get; init; }

        public bool IsGm { get; init; }

        public bool IsAccounting { get; init; }
    }
}
