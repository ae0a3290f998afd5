/*
 * xUnit tests for ClientInstallService. The client manifest comes either from a local patch folder
 * or over HTTP from a GamePortalStub. WritePatch writes two real files and a manifest giving their
 * true sizes and SHA-256 values. It can also add fake entries that cannot match any file. The
 * tests cover counting missing and damaged files, installing with progress reports, repairing a
 * damaged file, a manifest path that leaves the install folder, and an unreachable manifest
 * server.
 */
using System.Text.Json;
using ZalsaLin.Launcher.Models;
using ZalsaLin.Launcher.Services;
using static ZalsaLin.Launcher.Tests.TestSupport;

namespace ZalsaLin.Launcher.Tests;

public class ClientInstallTests
{
    /// <summary>Writes the client files under patch/files and a manifest for them beside it.</summary>
    private static void WritePatch(TempDir dir, string manifestPath, string baseUrl, params string[] extraPaths)
    {
        // The path returned by dir.Write is used below to read the real size and hash for the
        // manifest entry.
        var exe = dir.Write("patch/files/Game.exe", "game executable");
        var data = dir.Write("patch/files/Data/data.bin", new string('d', 5000));
        var manifest = new ClientManifest
        {
            Version = "0.2.0-alpha",
            BaseUrl = baseUrl,
            MainExecutablePath = "Game.exe",
            Files = [.. new[] { ("Game.exe", exe), ("Data/data.bin", data) }
                .Select(f => new ClientManifestFile { Path = f.Item1, Size = new FileInfo(f.Item2).Length, Sha256 = Sha256Of(f.Item2) })
                .Concat(extraPaths.Select(p => new ClientManifestFile { Path = p, Size = 1, Sha256 = "00" }))]
        };
        dir.Write(manifestPath, JsonSerializer.Serialize(manifest, Json));
    }

    [Fact]
    public async Task LocalManifest_CountsMissing_InstallsWithProgress_AndRepairsADamagedFile()
    {
        using var dir = new TempDir();
        // The manifest URL is empty and the patch folder is given instead. The base "files" is
        // relative, and the test expects the files to come from patch/files without any
        // DownloadService.
        WritePatch(dir, "patch/launcher_client_manifest.json", "files");
        var clientDir = Path.Combine(dir.Path, "Client");
        var install = new ClientInstallService(new ClientManifestService("", Path.Combine(dir.Path, "patch")), null, clientDir);

        var before = await install.CheckClientFilesAsync();
        // Before the first install both files are missing, so the check has run but the client is
        // not ready.
        Assert.Equal((true, 2, false), (before.AreFilesChecked, before.MissingFileCount, before.IsReady));

        var progress = new ListProgress<ClientDownloadProgress>();
        var result = await install.InstallOrUpdateAsync(progress);
        Assert.True(result.Success, result.StatusText);
        Assert.Equal(Path.Combine(clientDir, "Game.exe"), result.MainExecutablePath);
        Assert.Equal("0.2.0-alpha", result.InstalledVersion);
        // Progress names only the file name, "data.bin" and not "Data/data.bin", with index 2 of 2
        // for the second file.
        Assert.Contains(progress.Reports, p => p.CurrentFileIndex == 2 && p.TotalFiles == 2 && p.CurrentFileName == "data.bin");
        Assert.Equal("Prüfung läuft...", progress.Reports[^1].StatusText);
        Assert.True((await install.CheckClientFilesAsync()).IsReady);

        // The file still exists but its hash no longer matches, so it counts as invalid rather
        // than missing.
        File.WriteAllText(Path.Combine(clientDir, "Data", "data.bin"), "damaged");
        var damaged = await install.CheckClientFilesAsync();
        Assert.Equal((0, 1, false), (damaged.MissingFileCount, damaged.InvalidFileCount, damaged.IsReady));
        Assert.True((await install.InstallOrUpdateAsync()).Success);
        Assert.True((await install.CheckClientFilesAsync()).IsReady);

        // The large file is written straight into the client folder. Once the manifest lists its
        // real size and hash, the check must report ready without any download.
        var (size, sha256) = LargeZeroFile(dir, "Client/Data/large.pak");
        var manifestPath = Path.Combine(dir.Path, "patch", "launcher_client_manifest.json");
        var manifest = JsonSerializer.Deserialize<ClientManifest>(File.ReadAllText(manifestPath), Json)!;
        manifest.Files.Add(new ClientManifestFile { Path = "Data/large.pak", Size = size, Sha256 = sha256 });
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, Json));
        Assert.True((await install.CheckClientFilesAsync()).IsReady);
    }

    [Fact]
    public async Task ManifestPathOutsideTheInstallFolderAbortsBeforeAnyDownload()
    {
        using var dir = new TempDir();
        // "../outside.bin" resolves outside Client. The missing Game.exe below shows that the
        // install stopped before copying even the first file.
        WritePatch(dir, "patch/launcher_client_manifest.json", "files", "../outside.bin");
        var clientDir = Path.Combine(dir.Path, "Client");
        var install = new ClientInstallService(new ClientManifestService("", Path.Combine(dir.Path, "patch")), null, clientDir);

        var result = await install.InstallOrUpdateAsync();

        Assert.Equal((false, "Client-Download fehlgeschlagen."), (result.Success, result.StatusText));
        Assert.False(File.Exists(Path.Combine(clientDir, "Game.exe")));
    }

    [Fact]
    public async Task RemoteManifest_InstallsOverHttp_AndADownServerIsUnreachable()
    {
        using var dir = new TempDir();
        // The stub serves unknown GET paths from its folder. Here /client/manifest.json maps to
        // patch/client/manifest.json, and /files/Game.exe maps to patch/files/Game.exe.
        using var portal = StartPortal(Path.Combine(dir.Path, "patch"));
        WritePatch(dir, "patch/client/manifest.json", portal.BaseUrl + "/files");
        var clientDir = Path.Combine(dir.Path, "Client");
        var install = new ClientInstallService(new ClientManifestService(portal.BaseUrl + "/client/manifest.json"), new DownloadService(), clientDir);

        var result = await install.InstallOrUpdateAsync();
        Assert.True(result.Success, result.StatusText);
        Assert.True((await install.CheckClientFilesAsync()).IsReady);

        // No server listens at DownUrl. The check must report the manifest as unavailable, and the
        // install must fail with the unreachable text.
        var down = new ClientInstallService(new ClientManifestService(DownUrl() + "/client/manifest.json"), null, clientDir);
        var check = await down.CheckClientFilesAsync();
        Assert.Equal((false, "Client-Manifest: nicht erreichbar"), (check.IsManifestAvailable, check.ManifestStatusText));
        Assert.Equal("Client-Download nicht erreichbar.", (await down.InstallOrUpdateAsync()).StatusText);
    }
}
