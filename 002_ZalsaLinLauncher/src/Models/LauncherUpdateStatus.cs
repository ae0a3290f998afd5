namespace ZalsaLin.Launcher.Models
{
    /// <summary>
    /// Four outcomes of a launcher update check. A default-initialized value reads as UpToDate.
    /// </summary>
    public enum LauncherUpdateStatus
    {
        UpToDate,
        UpdateAvailable,
        Unreachable,
        NotConfigured
    }
}
