/*
 * Exercises three launcher services against a throwaway folder: configuration loading and saving,
 * the level-tagged log, and the per-machine device id. Each test builds its service on a TempDir
 * path, so nothing reaches the real user profile. The device test redirects XDG_DATA_HOME while it
 * runs and restores it afterwards.
 */
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;

namespace ZalsaLin.Launcher.Tests;

public class ConfigLogAndDeviceTests
{
    [Fact]
    public void Config_FirstLoadWritesDefaults_SavedChangesLoadAgain_BrokenFileLoadsDefaults()
    {
        using var dir = new TempDir();
        var service = new ConfigService(dir.Path);

        // On an empty folder the first Load must both return defaults and write them to disk. The
        // assertion on the raw text also pins the camelCase property name.
        var config = service.Load();
        Assert.True(File.Exists(service.ConfigFilePath));
        Assert.Contains("\"selectedServer\": \"live\"", File.ReadAllText(service.ConfigFilePath));
        Assert.Equal(7777, config.ServerPort);

        config.SelectedServer = "test";
        config.TestServerHost = "127.0.0.1";
        config.SavedAccounts.Add(new SavedAccount { DisplayName = "Alice", AccountType = "ALPHA" });
        service.Save(config);
        // A fresh ConfigService instance shows that the values come back from the file and not
        // from state held by the first instance.
        var loaded = new ConfigService(dir.Path).Load();
        Assert.Equal("test", loaded.SelectedServer);
        Assert.Equal("127.0.0.1", loaded.TestServerHost);
        Assert.Equal("Alice", Assert.Single(loaded.SavedAccounts).DisplayName);

        // Corrupt JSON must not throw. Load falls back to defaults, so SelectedServer reads "live"
        // again.
        File.WriteAllText(service.ConfigFilePath, "{ broken");
        Assert.Equal("live", service.Load().SelectedServer);
    }

    [Fact]
    public void Log_WritesLinesWithTheirLevel_ReadsThemBack_AndClears()
    {
        using var dir = new TempDir();
        var log = new LogService(Path.Combine(dir.Path, "logs"));

        log.Info("Launcher gestartet");
        log.Warn("Langsam");
        log.Error("Fehlgeschlagen");
        // ReadAll can return null, as the end of the test shows, hence the null-forgiving
        // operator. EndsWith allows any prefix before "[LEVEL] message".
        var lines = log.ReadAll()!.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Collection(lines,
            line => Assert.EndsWith("[INFO] Launcher gestartet", line),
            line => Assert.EndsWith("[WARN] Langsam", line),
            line => Assert.EndsWith("[ERROR] Fehlgeschlagen", line));

        log.Clear();
        // After Clear, ReadAll gives null rather than an empty string.
        Assert.Null(log.ReadAll());
    }

    [Fact]
    public void DeviceId_IsValidAndStaysTheSame()
    {
        using var dir = new TempDir();
        // The old value is kept so finally can restore it; a null restores the variable to unset.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        try
        {
            var first = LauncherDeviceService.GetOrCreateDeviceId();
            // Id format is "nd-" plus 32 lowercase hex digits. A second call returns the same id,
            // and the file under XDG_DATA_HOME holds exactly that text with nothing appended.
            Assert.Matches("^nd-[0-9a-f]{32}$", first);
            Assert.Equal(first, LauncherDeviceService.GetOrCreateDeviceId());
            Assert.Equal(first, File.ReadAllText(Path.Combine(dir.Path, "PrivoLio", "Launcher", "device.id")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
