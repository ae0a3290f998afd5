/*
 * Three outcomes of a session check. A default-initialized value reads as Valid, not Invalid.
 */
namespace ZalsaLin.Launcher.Models
{
    public enum GatewaySessionStatus
    {
        Valid,
        Invalid,
        Unreachable
    }
}
