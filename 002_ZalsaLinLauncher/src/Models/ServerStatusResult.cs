/*
 * Server state plus an optional player count, with init-only properties.
 */
namespace ZalsaLin.Launcher.Models
{
    public class ServerStatusResult
    {
        public ServerStatus Status { get; init; }

        public int? PlayersOnline { get; init; }

        /// <summary>
        /// Offline and Checking are single shared instances whose PlayersOnline stays null.
        /// Init-only properties keep them from being changed after creation. Online builds a new
        /// object on each call.
        /// </summary>
        public static readonly ServerStatusResult Offline = new() { Status = ServerStatus.Offline };

        public static readonly ServerStatusResult Checking = new() { Status = ServerStatus.Checking };

        public static ServerStatusResult Online(int? playersOnline) =>
            new() { Status = ServerStatus.Online, PlayersOnline = playersOnline };
    }
}
