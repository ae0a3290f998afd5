/*
 * Outcome of starting the game, holding the started game Process, if any, plus status text.
 */
using System.Diagnostics;

namespace ZalsaLin.Launcher.Models
{
    public class GameLaunchAttemptResult
    {
        public bool Success { get; init; }

        public Process? GameProcess { get; init; }

        public string StatusText { get; init; } = string.Empty;
    }
}
