/*
 * Mutable settings object shared by the launcher, covering server choice, game path, saved
 * accounts, and graphics, audio and startup options. SettingsWindow edits a subset of these fields
 * in place on the caller's instance. A fresh instance has every string empty, every number zero
 * and every flag false. The two account ids are the only properties that start null.
 */
namespace ZalsaLin.Launcher.Models
{
    public class LauncherConfig
    {
        public string Channel { get; set; } = string.Empty;

        public string SelectedServer { get; set; } = string.Empty;

        public string ServerHost { get; set; } = string.Empty;

        public int ServerPort { get; set; }

        public string TestServerHost { get; set; } = string.Empty;

        public int TestServerPort { get; set; }

        public string GameExecutablePath { get; set; } = string.Empty;

        public string? SelectedAccountId { get; set; }

        public string? DefaultAccountId { get; set; }

        public string LauncherVersion { get; set; } = string.Empty;

        public string ClientVersion { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list, so callers can add entries without a null check. The public
        /// setter can still replace it with null.
        /// </summary>
        public List<SavedAccount> SavedAccounts { get; set; } = new();

        public string DisplayMode { get; set; } = string.Empty;

        public int ResolutionWidth { get; set; }

        public int ResolutionHeight { get; set; }

        public bool VsyncEnabled { get; set; }

        /// <summary>
        /// SettingsWindow stores any whole number typed here, including 0 and negative values. That
        /// window applies no range check to this field or to the other numeric fields it edits.
        /// </summary>
        public int FpsLimit { get; set; }

        public int MonitorIndex { get; set; }

        public int UiScale { get; set; }

        public string GraphicsQuality { get; set; } = string.Empty;

        public string ShadowQuality { get; set; } = string.Empty;

        public string EffectsQuality { get; set; } = string.Empty;

        public string ParticleQuality { get; set; } = string.Empty;

        public int MasterVolume { get; set; }

        public int MusicVolume { get; set; }

        public int SfxVolume { get; set; }

        public int UiVolume { get; set; }

        public bool CloseLauncherOnGameStart { get; set; }

        public bool CheckUpdatesOnStart { get; set; }

        public bool MuteStartupSound { get; set; }
    }
}
