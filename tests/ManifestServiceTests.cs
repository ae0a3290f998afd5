/*
 * Checks ManifestService.CheckManifestAndFiles, which reads manifest/launcher_manifest.json under
 * a root folder and compares each listed file's size and SHA-256 with the disk. CheckWith rewrites
 * the manifest before every check, so one service instance sees each variant in turn. The cases
 * separate missing files, invalid files, an empty manifest and a file too large to hash from one
 * byte array.
 */
using System.Text.Json;
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;
using static ZalsaLin.Launcher.Tests.TestSupport;

namespace ZalsaLin.Launcher.Tests;

public class ManifestServiceTests
{
    [Fact]
    public void LauncherFiles_AreReadyWhenTheyMatch_AndEachFaultIsReported()
    {
        using var dir = new TempDir();
        var launcher = dir.Write("ZalsaLinLauncher.dll", "launcher");
        var service = new ManifestService(dir.Path);
        FileCheckResult CheckWith(string version, params LauncherManifestFile[] files)
        {
            dir.Write("manifest/launcher_manifest.json",
                JsonSerializer.Serialize(new LauncherManifest { Version = version, Files = files.ToList() }, Json));
            return service.CheckManifestAndFiles();
        }
        // The hash is lowercased while other tests use Sha256Of's uppercase output, so the
        // comparison must ignore case.
        var good = new LauncherManifestFile { Path = "ZalsaLinLauncher.dll", Size = 8, Sha256 = Sha256Of(launcher).ToLowerInvariant() };

        Assert.False(service.CheckManifestAndFiles().IsManifestAvailable);

        var ready = CheckWith("0.1.54-alpha", good);
        Assert.True(ready.IsReady);
        Assert.Equal("Manifest: geladen", ready.ManifestStatusText);

        // An extra listed file that is absent counts as missing, not invalid.
        var missing = CheckWith("0.1.54-alpha", good, new LauncherManifestFile { Path = "Updater/x.dll", Size = 1, Sha256 = "00" });
        Assert.Equal((1, 0, false), (missing.MissingFileCount, missing.InvalidFileCount, missing.IsReady));

        var wrongHash = CheckWith("0.1.54-alpha", new LauncherManifestFile { Path = good.Path, Size = 8, Sha256 = new string('0', 64) });
        Assert.Equal((0, 1, false), (wrongHash.MissingFileCount, wrongHash.InvalidFileCount, wrongHash.IsReady));

        // An entry whose path leaves the root counts as invalid rather than missing.
        var outside = CheckWith("0.1.54-alpha", good, new LauncherManifestFile { Path = "../outside.dll", Size = 1, Sha256 = "00" });
        Assert.Equal((0, 1, false), (outside.MissingFileCount, outside.InvalidFileCount, outside.IsReady));

        // A manifest with no files is present but not valid.
        var invalid = CheckWith("0.1.54-alpha");
        Assert.Equal((true, false, "Manifest: ungültig"), (invalid.IsManifestAvailable, invalid.IsManifestValid, invalid.ManifestStatusText));

        // The 2 GiB sparse file cannot fit in one byte array, so passing here needs a streamed
        // hash.
        var (size, sha256) = LargeZeroFile(dir, "data/large.pak");
        Assert.True(CheckWith("0.1.54-alpha", good, new LauncherManifestFile { Path = "data/large.pak", Size = size, Sha256 = sha256 }).IsReady);
    }
}
