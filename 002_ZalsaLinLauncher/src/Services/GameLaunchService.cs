/*
 * Decides whether the game may start and then starts it. CheckReadiness runs a fixed sequence of
 * checks and returns the status text of the first one that fails. TryLaunch takes that result,
 * checks the session ID and the executable path again, and starts the client process. It passes
 * the session, the device ID and the display, audio and quality settings from the config as
 * command-line arguments. A failure in Process.Start becomes a failed result plus an error log
 * entry.
 */
using System.IO;
using System.Diagnostics;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services;

public class GameLaunchService
{
    /// <summary>
    /// The order of the checks decides which message the user sees when several fail. For example,
    /// with a client update pending and no login, the update message wins because it is checked
    /// first. The manifest and client-state services are queried anew on every call.
    /// </summary>
    public GameLaunchResult CheckReadiness(
        LauncherConfig config,
        bool isLauncherUpToDate,
        bool isServerOnline,
        FileCheckResult? clientFileCheck,
        bool isClientUpdateAvailable,
        bool hasValidatedSession,
        ManifestService manifestService,
        ClientStateService clientStateService,
        bool isAccountBanned = false,
        bool isAccountWhitelisted = true)
    {
        if (!isLauncherUpToDate)
            return Blocked("Launcher-Update erforderlich.");

        if (!isServerOnline)
            return Blocked("Server nicht erreichbar.");

        if (!manifestService.CheckManifestAndFiles().IsReady)
            return Blocked("Spieldateien noch nicht bereit.");

        if (!clientStateService.CheckClientState(config).IsClientPresent)
            return Blocked("Spielclient nicht gefunden.");

        if (isClientUpdateAvailable)
            return Blocked("Client-Update erforderlich.");

        // A null file check result is treated the same as a check that has not finished.
        if (clientFileCheck is null || !clientFileCheck.AreFilesChecked)
            return Blocked("Spieldateien werden noch geprüft.");

        if (!clientFileCheck.IsReady)
            return Blocked("Spieldateien müssen repariert werden.");

        if (!hasValidatedSession)
            return Blocked("Login erforderlich.");

        if (isAccountBanned)
            return Blocked("Account gesperrt.");

        if (!isAccountWhitelisted)
            return Blocked("Account nicht freigegeben.");

        return new GameLaunchResult
        {
            CanLaunch = true,
            StatusText = "Bereit zum Start."
        };
    }

    public GameLaunchAttemptResult TryLaunch(
        GameLaunchResult readiness,
        LauncherConfig config,
        string sessionId,
        string launcherDeviceId,
        LogService logService)
    {
        // This entry is logged before any check, so it appears for blocked attempts too.
        logService.Info("Spielstart geprüft");

        // A blocked readiness result is passed on with its status text unchanged.
        if (!readiness.CanLaunch)
        {
            logService.Info("Spielstart blockiert");
            return new GameLaunchAttemptResult
            {
                Success = false,
                StatusText = readiness.StatusText
            };
        }

        // The session string is checked here on its own, separately from the hasValidatedSession
        // flag used during readiness.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            logService.Info("Spielstart blockiert");
            return new GameLaunchAttemptResult
            {
                Success = false,
                StatusText = "Login erforderlich."
            };
        }

        // The executable is checked again at launch time, since it may have moved after the
        // readiness check.
        if (string.IsNullOrWhiteSpace(config.GameExecutablePath) || !GameExecutableExists(config.GameExecutablePath))
        {
            logService.Info("Spielstart blockiert");
            return new GameLaunchAttemptResult
            {
                Success = false,
                StatusText = "Spielclient nicht gefunden."
            };
        }

        try
        {
            // ArgumentList passes each item as a separate argument, so values containing spaces
            // stay whole. The list starts with a bare "--". Numbers are formatted with ToString()
            // in the current culture, and the resolution is joined as width x height, for example
            // 1920x1080.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = config.GameExecutablePath,
                UseShellExecute = false,
                ArgumentList =
                {
                    "--",
                    "--session-id",
                    sessionId,
                    "--launcher-device-id",
                    launcherDeviceId,
                    "--display-mode",
                    config.DisplayMode,
                    "--resolution",
                    $"{config.ResolutionWidth}x{config.ResolutionHeight}",
                    "--vsync",
                    config.VsyncEnabled ? "on" : "off",
                    "--fps-limit",
                    config.FpsLimit.ToString(),
                    "--monitor",
                    config.MonitorIndex.ToString(),
                    "--ui-scale",
                    config.UiScale.ToString(),
                    "--master-volume",
                    config.MasterVolume.ToString(),
                    "--music-volume",
                    config.MusicVolume.ToString(),
                    "--sfx-volume",
                    config.SfxVolume.ToString(),
                    "--ui-volume",
                    config.UiVolume.ToString(),
                    "--graphics-quality",
                    config.GraphicsQuality,
                    "--shadow-quality",
                    config.ShadowQuality,
                    "--effects-quality",
                    config.EffectsQuality,
                    "--particle-quality",
                    config.ParticleQuality
                }
            });

            logService.Info("Spielclient gestartet");
            return new GameLaunchAttemptResult
            {
                Success = true,
                StatusText = "Spiel wird gestartet...",
                GameProcess = process
            };
        }
        catch
        {
            logService.Error("Spielstart fehlgeschlagen");
            return new GameLaunchAttemptResult
            {
                Success = false,
                StatusText = "Spielstart fehlgeschlagen."
            };
        }
    }

    /// <summary>
    /// Any exception during the existence check counts as a missing executable.
    /// </summary>
    private static bool GameExecutableExists(string gameExecutablePath)
    {
        try
        {
            return File.Exists(gameExecutablePath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the non-launchable result used by every failing check in CheckReadiness.
    /// </summary>
    private static GameLaunchResult Blocked(string statusText)
    {
        return new GameLaunchResult
        {
            CanLaunch = false,
            StatusText = statusText
        };
    }
}
