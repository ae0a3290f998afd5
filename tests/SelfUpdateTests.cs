/*
 * Drives LauncherSelfUpdateService through version comparison, package download with size and hash
 * checks, and starting the updater helper. The portal stub serves files from the TempDir, so a
 * manifest or zip written there is fetched over HTTP. Failed downloads must leave no temp zip
 * behind. A successful one hands the zip path to the caller, who deletes it.
 */
using System.Text.Json;
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;
using static ZalsaLin.Launcher.Tests.TestSupport;

namespace ZalsaLin.Launcher.Tests;

public class SelfUpdateTests
{
    /// <summary>
    /// The installed version is fixed at 0.1.54-alpha for every test.
    /// </summary>
    private static LauncherSelfUpdateService ServiceFor(string manifestUrl, string? installDir = null) =>
        new(new LauncherAppManifestService(manifestUrl), "0.1.54-alpha", installDir);

    /// <summary>
    /// Equal versions and an older remote stay up to date. "0.1.9" is older than "0.1.54" only when
    /// parts compare as numbers (9 &lt; 54); as plain strings it would sort higher.
    /// </summary>
    [Theory]
    [InlineData("0.2.0-alpha", LauncherUpdateStatus.UpdateAvailable)]
    [InlineData("0.1.54-alpha", LauncherUpdateStatus.UpToDate)]
    [InlineData("0.1.9", LauncherUpdateStatus.UpToDate)]
    public async Task RemoteVersionDecidesWhetherAnUpdateIsOffered(string remoteVersion, LauncherUpdateStatus expected)
    {
        using var dir = new TempDir();
        using var portal = StartPortal(dir.Path);
        dir.Write("launcher/manifest.json", JsonSerializer.Serialize(new LauncherAppManifest
        {
            Version = remoteVersion, PackageUrl = portal.BaseUrl + "/launcher/launcher.zip", Size = 10, Sha256 = "AB"
        }, Json));

        var result = await ServiceFor(portal.BaseUrl + "/launcher/manifest.json").CheckForUpdateAsync();

        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public async Task DownServerIsUnreachable_AndANonHttpUrlIsNotConfigured()
    {
        // A closed port gives Unreachable, while a non-HTTP scheme is rejected as NotConfigured.
        Assert.Equal(LauncherUpdateStatus.Unreachable, (await ServiceFor(DownUrl() + "/launcher/manifest.json").CheckForUpdateAsync()).Status);
        Assert.Equal(LauncherUpdateStatus.NotConfigured, (await ServiceFor("ftp://patch.example/manifest.json").CheckForUpdateAsync()).Status);
    }

    [Fact]
    public async Task DownloadGivesAVerifiedZip_AndLeavesNoFileWhenSizeOrHashDiffer()
    {
        using var dir = new TempDir();
        using var portal = StartPortal(dir.Path);
        var zip = dir.Write("launcher/launcher.zip", "zip bytes of the new launcher");
        var manifest = new LauncherAppManifest
        {
            Version = "0.2.0-alpha", PackageUrl = portal.BaseUrl + "/launcher/launcher.zip", Size = new FileInfo(zip).Length, Sha256 = Sha256Of(zip)
        };
        var service = ServiceFor(portal.BaseUrl + "/launcher/manifest.json");
        // Temp zips matching the download pattern are counted before and after, so a refused
        // download must delete its file.
        int LeftOverZips() => Directory.GetFiles(Path.GetTempPath(), "ZalsaLinLauncherUpdate-*.zip").Length;
        var zipsBefore = LeftOverZips();

        var wrongSize = await service.DownloadAndVerifyUpdateAsync(new LauncherAppManifest
        {
            Version = manifest.Version, PackageUrl = manifest.PackageUrl, Size = manifest.Size + 1, Sha256 = manifest.Sha256
        });
        var wrongHash = await service.DownloadAndVerifyUpdateAsync(new LauncherAppManifest
        {
            Version = manifest.Version, PackageUrl = manifest.PackageUrl, Size = manifest.Size, Sha256 = new string('0', 64)
        });
        // Both refusals report failure, a status text and no ZipPath.
        Assert.Equal((false, "Launcher-Update fehlgeschlagen."), (wrongSize.Success, wrongSize.StatusText));
        Assert.Equal((false, null), (wrongHash.Success, wrongHash.ZipPath));
        Assert.Equal(zipsBefore, LeftOverZips());

        // ListProgress stores reports on the calling thread, so the final report exists as soon as
        // the await returns.
        var progress = new ListProgress<ClientDownloadProgress>();
        var result = await service.DownloadAndVerifyUpdateAsync(manifest, progress);
        try
        {
            Assert.True(result.Success, result.StatusText);
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(result.ZipPath!));
            Assert.Equal(100, progress.Reports[^1].PercentComplete);
        }
        finally
        {
            // A verified zip stays on disk for the caller, so the test removes it itself.
            File.Delete(result.ZipPath!);
        }
    }

    [Fact]
    public async Task UpdaterHelperIsStartedWithItsSixArguments()
    {
        using var dir = new TempDir();
        var install = Path.Combine(dir.Path, "install");
        // The empty manifest URL is never fetched here. The install folder does not exist yet, so
        // the helper is not found.
        var service = ServiceFor("", install);
        var manifest = new LauncherAppManifest { Version = "0.2.0-alpha", Size = 42, Sha256 = "ABCD" };
        Assert.False(service.IsUpdaterHelperAvailable());
        Assert.False(service.TryLaunchUpdater("/tmp/update.zip", manifest));

        var record = Path.Combine(dir.Path, "updater-args.txt");
        // The helper is looked up at Updater/ZalsaLin.Launcher.Updater.exe inside the install
        // folder.
        RecordingScript(dir, "install/Updater/ZalsaLin.Launcher.Updater.exe", record);
        Assert.True(service.IsUpdaterHelperAvailable());
        Assert.True(service.TryLaunchUpdater("/tmp/update.zip", manifest));

        // The expected order is install folder, zip, path of the running launcher, its process id,
        // expected hash, expected size, then the script's "ran" marker.
        Assert.Equal(
            [install, "/tmp/update.zip", Environment.ProcessPath!, Environment.ProcessId.ToString(), "ABCD", "42", "ran"],
            await WaitForRecordAsync(record));
    }
}
