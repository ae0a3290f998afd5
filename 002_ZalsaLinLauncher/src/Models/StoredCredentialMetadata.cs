/*
 * Read-only snapshot of one saved account as the credential store lists it. In the tests, the
 * store reports account types in upper case, for example "premium" comes back as "PREMIUM". It
 * also keeps an earlier portrait when an update passes null.
 */
namespace ZalsaLin.Launcher.Models
{
    public class StoredCredentialMetadata
    {
        public bool Exists { get; init; }

        public DateTime CreatedUtc { get; init; }

        public string DisplayName { get; init; } = string.Empty;

        public bool HasSession { get; init; }

        public string? PortraitKey { get; init; }

        public bool IsBanned { get; init; }

        public bool IsWhitelisted { get; init; }

        public string? AccountType { get; init; }

        public bool IsAdmin { get; init; }

        public bool IsGm { get; init; }

        public bool IsAccounting { get; init; }
    }
}
