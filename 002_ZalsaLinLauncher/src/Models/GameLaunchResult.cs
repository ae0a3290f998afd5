/*
 * Says whether the game may be launched, plus text to show.
 */
namespace ZalsaLin.Launcher.Models
{
    public class GameLaunchResult
    {
        public bool CanLaunch { get; init; }

        public string StatusText { get; init; } = string.Empty;
    }
}
