/*
 * Display name and session id pair handed out for session validation.
 */
namespace ZalsaLin.Launcher.Models
{
    public class StoredSessionEntry
    {
        public string DisplayName { get; init; } = string.Empty;

        public string SessionId { get; init; } = string.Empty;
    }
}
