/*
 * Outcome of asking for launch approval, with status text and optional account type.
 */
namespace ZalsaLin.Launcher.Models
{
    public class GameLaunchApprovalResult
    {
        public bool Success { get; init; }

        public string StatusText { get; init; } = string.Empty;

        public string? AccountType { get; init; }
    }
}
