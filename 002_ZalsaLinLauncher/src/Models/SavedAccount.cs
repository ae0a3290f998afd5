/*
 * Account entry kept in LauncherConfig.SavedAccounts. It holds a display name, an optional type
 * and three role flags, all freely settable.
 */
namespace ZalsaLin.Launcher.Models
{
    public class SavedAccount
    {
        public string DisplayName { get; set; } = string.Empty;

        public string? AccountType { get; set; }

        public bool IsAdmin { get; set; }

        public bool IsGm { get; set; }

        public bool IsAccounting { get; set; }
    }
}
