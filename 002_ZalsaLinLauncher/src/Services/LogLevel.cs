/*
 * Three severities, ordered Info < Warn < Error by their underlying values 0, 1 and 2.
 */
namespace ZalsaLin.Launcher.Services
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }
}
