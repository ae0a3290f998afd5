/*
 * Three outcomes of a client manifest load. A default-initialized value reads as Loaded.
 */
namespace ZalsaLin.Launcher.Models
{
    public enum ClientManifestLoadStatus
    {
        Loaded,
        Unreachable,
        NotConfigured
    }
}
