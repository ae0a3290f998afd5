/*
 * Reports whether a game client is present, with status text and a suggested next step.
 */
namespace ZalsaLin.Launcher.Models
{
    public class ClientStateResult
    {
        public bool IsClientPresent { get; init; }

        public string StatusText { get; init; } = string.Empty;

        public string NextStepText { get; init; } = string.Empty;
    }
}
