using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ZalsaLin.Launcher.Models;

namespace ZalsaLin.Launcher.Services;

public class ConfigService
{
    private const string ConfigFileName = "launcher_config.json";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public string ConfigFilePath { get; }

    public ConfigService(string? configDirectory = null)
    {
        var directory = configDirectory ?? ResolveDefaultConfigDirectory();
        ConfigFilePath = Path.Combine(directory, ConfigFileName);
    }

    internal static string ResolveDefaultConfigDirectory()
    {
        var baseDir = AppContext.BaseDirectory;
        // Four levels up from the build output under bin/<Config>/<TFM>/ reaches the source tree
        // during development.
        var repoRoot = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));
        var isBuildOutput = Path.GetFileName(Path.GetFullPath(Path.Combine(baseDir, "..", ".."))) == "bin";
        // An installed build, or a climb that hits a drive root, keeps its settings under local
        // application data instead of an unrelated folder above the install.
        if (!isBuildOutput || Path.GetPathRoot(repoRoot) == repoRoot)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaLinOfSpace",
                "Launcher");
        }

        return repoRoot;
    }

    public LauncherConfig Load()
    {
        // The first run writes defaults to disk so the file exists for later edits; a failed write
        // throws here.
        if (!File.Exists(ConfigFilePath))
        {
            var config = CreateDefault();
            Save(config);
            return config;
        }

        try
        {
            var json = File.ReadAllText(ConfigFilePath);
            var config = JsonSerializer.Deserialize<LauncherConfig>(json, SerializerOptions);
            return config ?? CreateDefault();
        }
        catch (Exception)
        {
            return CreateDefault();
        }
    }

    public void Save(LauncherConfig config)
    {
        var directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(config, SerializerOptions);
        File.WriteAllText(ConfigFilePath, json);
    }

    /// <summary>
    /// Each call builds a new instance with its own account list, so callers can change it without
    /// affecting other defaults.
    /// </summary>
    public static LauncherConfig CreateDefault()
    {
        return new LauncherConfig
        {
            Channel = "alpha",
            SelectedServer = "live",
            ServerHost = "play.game-server.example",
            ServerPort = 7777,
            TestServerHost = "",
            TestServerPort = 7777,
            GameExecutablePath = string.Empty,
            SelectedAccountId = null,
            DefaultAccountId = null,
            LauncherVersion = "0.1.0",
            ClientVersion = "0.0.0-alpha",
            SavedAccounts = new List<SavedAccount>(),
            DisplayMode = "windowed",
            ResolutionWidth = 1600,
            ResolutionHeight = 900,
            VsyncEnabled = true,
            FpsLimit = 60,
            UiScale = 100,
            GraphicsQuality = "high",
            ShadowQuality = "medium",
            EffectsQuality = "high",
            ParticleQuality = "medium",
            MasterVolume = 100,
            MusicVolume = 70,
            SfxVolume = 80,
            UiVolume = 80,
            CloseLauncherOnGameStart = false,
            CheckUpdatesOnStart = true,
        };
    }
}
