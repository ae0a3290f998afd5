/*
 * Gives the launcher a stable device identifier stored as plain text in a file under the per-user
 * local application data folder. A valid stored ID is reused; otherwise an ID made of "nd-" and 32
 * hex characters from a new GUID is written and returned. If anything throws, an "nd-volatile-" ID
 * is returned without being saved, so it differs on every such call.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ZalsaLin.Launcher.Services;

public static partial class LauncherDeviceService
{
    private const string DeviceFileName = "device.id";

    public static string GetOrCreateDeviceId()
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrivoLio",
                "Launcher");
            var path = Path.Combine(root, DeviceFileName);

            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // Content of the wrong length or with disallowed characters is ignored, and the
                // file is overwritten with a new ID.
                if (IsValidDeviceId(existing))
                {
                    return existing;
                }
            }

            Directory.CreateDirectory(root);
            var deviceId = "nd-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(path, deviceId);
            return deviceId;
        }
        catch
        {
            return "nd-volatile-" + Guid.NewGuid().ToString("N");
        }
    }

    private static bool IsValidDeviceId(string value)
    {
        // Accepts 16 to 128 characters drawn from letters, digits, underscore, dot and hyphen. A
        // generated ID is 35 characters ("nd-" plus 32 hex digits), so it passes.
        return value.Length is >= 16 and <= 128
               && DeviceIdPattern().IsMatch(value);
    }

    [GeneratedRegex("^[A-Za-z0-9_.-]+$")]
    private static partial Regex DeviceIdPattern();
}
