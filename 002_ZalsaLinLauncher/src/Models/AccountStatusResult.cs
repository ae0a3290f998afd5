/*
 * Answer of AccountStatusService.CheckAsync. When Ok is false, the three flags stay false.
 */
namespace ZalsaLin.Launcher.Models
{
    public class AccountStatusResult
    {
        public bool Ok { get; init; }

        public bool IsBanned { get; init; }

        public bool IsWhitelisted { get; init; }

        public bool WhitelistRequired { get; init; }
    }
}
