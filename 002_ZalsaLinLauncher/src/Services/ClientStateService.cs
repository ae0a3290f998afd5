using System.IO;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services;

public class ClientStateService
{
    public ClientStateResult CheckClientState(LauncherConfig config)
    {
        if (!IsClientExecutablePresent(config.GameExecutablePath))
        {
            return new ClientStateResult
            {
                IsClientPresent = false,
                StatusText = "Spielclient fehlt.",
                NextStepText = "Client-Download noch erforderlich.",
            };
        }

        return new ClientStateResult
        {
            IsClientPresent = true,
            StatusText = "Spielclient gefunden.",
            NextStepText = string.Empty,
        };
    }

    /// <summary>
    /// Returns false instead of throwing on malformed paths, so an invalid configured path reads as
    /// a missing client.
    /// </summary>
    private static bool IsClientExecutablePresent(string gameExecutablePath)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(gameExecutablePath)
                && File.Exists(gameExecutablePath);
        }
        catch
        {
            return false;
        }
    }
}
