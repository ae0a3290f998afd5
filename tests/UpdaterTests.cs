/*
 * Runs the updater helper as a separate dotnet process with six arguments: install folder, zip,
 * launcher to restart, process id to wait for, expected hash and expected size. The tests check
 * that a good zip is applied while protected paths stay untouched, the zip is deleted and the
 * launcher restarted. A zip with a wrong hash, a wrong size or an escaping entry leaves the
 * install unchanged. The last test also checks that the launcher build output ships a ready
 * manifest and a runnable updater.
 */
using System.Diagnostics;
using System.IO.Compression;
using ZalsaLin.Launcher.Services;
using static ZalsaLin.Launcher.Tests.TestSupport;

namespace ZalsaLin.Launcher.Tests;

public class UpdaterTests
{
    /// <summary>
    /// The updater assembly is expected next to the test assembly.
    /// </summary>
    private static readonly string UpdaterDll = Path.Combine(AppContext.BaseDirectory, "ZalsaLin.Launcher.Updater.dll");

    private static async Task<int> RunUpdaterAsync(string updaterDll, params string[] args)
    {
        // Standard output is read to the end before waiting, so the child cannot stall on a full
        // pipe.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(updaterDll);
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    /// <summary>
    /// Returns the id of a process that has already exited, so the updater need not wait for it.
    /// </summary>
    private static string EndedProcessId()
    {
        using var process = Process.Start("true")!;
        process.WaitForExit();
        return process.Id.ToString();
    }

    private static string WriteZip(TempDir dir, params (string Name, string Content)[] entries)
    {
        var zipPath = Path.Combine(dir.Path, "update.zip");
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
        return zipPath;
    }

    [Fact]
    public async Task AppliesTheZipExceptProtectedEntries_DeletesIt_AndRestartsTheLauncher()
    {
        using var dir = new TempDir();
        var install = Path.Combine(dir.Path, "install");
        // Each of these paths is overwritten by an entry in the zip, yet all must still read
        // "kept" afterwards.
        string[] protectedFiles = ["client/game.bin", "updater/helper.txt", "credential.dat", "logs/launcher.log", "launcher_config.json"];
        dir.Write("install/ZalsaLinLauncher.dll", "old");
        foreach (var file in protectedFiles) dir.Write("install/" + file, "kept");
        var zip = WriteZip(dir, protectedFiles.Select(f => (f, "replaced"))
            .Append(("ZalsaLinLauncher.dll", "new")).Append(("manifest/launcher_manifest.json", "added")).ToArray());
        var record = Path.Combine(dir.Path, "restarted.txt");
        var launcher = RecordingScript(dir, "install/launcher.sh", record);

        var exitCode = await RunUpdaterAsync(UpdaterDll, install, zip, launcher, EndedProcessId(), Sha256Of(zip), new FileInfo(zip).Length.ToString());

        Assert.Equal(0, exitCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "ZalsaLinLauncher.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(install, "manifest/launcher_manifest.json")));
        Assert.All(protectedFiles, f => Assert.Equal("kept", File.ReadAllText(Path.Combine(install, f))));
        Assert.False(File.Exists(zip));
        Assert.Contains("ran", await WaitForRecordAsync(record));
    }

    [Theory]
    [InlineData("wrong hash")]
    [InlineData("wrong size")]
    [InlineData("entry escapes")]
    public async Task RefusedZipLeavesTheInstallAsItWas(string fault)
    {
        using var dir = new TempDir();
        var install = Path.Combine(dir.Path, "install");
        dir.Write("install/ZalsaLinLauncher.dll", "old");
        // The escaping zip also holds a valid launcher entry. Because the launcher must stay
        // "old", the whole archive has to be checked before anything is extracted.
        var zip = fault == "entry escapes"
            ? WriteZip(dir, ("ZalsaLinLauncher.dll", "new"), ("../escaped.txt", "evil"))
            : WriteZip(dir, ("ZalsaLinLauncher.dll", "new"));
        var size = new FileInfo(zip).Length + (fault == "wrong size" ? 1 : 0);
        var hash = fault == "wrong hash" ? new string('0', 64) : Sha256Of(zip);

        var exitCode = await RunUpdaterAsync(UpdaterDll, install, zip, Path.Combine(dir.Path, "missing-launcher"), EndedProcessId(), hash, size.ToString());

        // Even a refused zip ends with exit code 0. Only missing arguments give 1.
        Assert.Equal(0, exitCode);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "ZalsaLinLauncher.dll")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "escaped.txt")));
    }

    [Fact]
    public async Task FewerThanSixArgumentsExitWithOne()
    {
        Assert.Equal(1, await RunUpdaterAsync(UpdaterDll, "install", "update.zip", "launcher", "1", "hash"));
    }

    [Fact]
    public async Task LauncherBuildShipsAReadyLauncherManifestAndTheUpdater()
    {
        // The configuration name, such as Debug, is the folder above the test output. It is reused
        // to find the launcher's build output in the sibling project.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var launcherOutput = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "002_ZalsaLinLauncher", "src", "bin", configuration, "net8.0-windows"));

        Assert.True(new ManifestService(launcherOutput).CheckManifestAndFiles().IsReady);
        // Running the shipped updater with no arguments must give exit code 1, showing it starts
        // and checks its arguments.
        Assert.Equal(1, await RunUpdaterAsync(Path.Combine(launcherOutput, "Updater", "ZalsaLin.Launcher.Updater.dll")));
    }
}
