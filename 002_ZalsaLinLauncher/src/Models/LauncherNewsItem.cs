/*
 * News entry with three init-only strings, each empty rather than null when not set.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherNewsItem
    {
        public string Category { get; init; } = string.Empty;

        public string Title { get; init; } = string.Empty;

        public string Subtitle { get; init; } = string.Empty;
    }
}
