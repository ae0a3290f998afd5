/*
 * Server state for display. A default-initialized value reads as Checking.
 */
namespace ZalsaLin.Launcher.Models
{
    public enum ServerStatus
    {
        Checking,
        Online,
        Offline
    }
}
