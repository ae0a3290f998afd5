using System.Security.Cryptography;
using System.Text.Json;
using ZalsaLin.Launcher.Stubs;

namespace ZalsaLin.Launcher.Tests;

/// <summary>A temporary folder that is removed with everything in it.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zalsalin-test-").FullName;

    public string Write(string relativePath, string content)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Collects progress reports on the reporting thread, unlike Progress&lt;T&gt;.</summary>
public sealed class ListProgress<T> : IProgress<T>
{
    public List<T> Reports { get; } = new();

    public void Report(T value)
    {
        lock (Reports) Reports.Add(value);
    }
}

public static class TestSupport
{
    public const string Device = "nd-0123456789abcdef0123456789abcdef";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Sha256Of(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Writes a sparse file of 2 GiB zeros, too large for one byte array; gives its size and SHA-256.</summary>
    public static (long Size, string Sha256) LargeZeroFile(TempDir dir, string relativePath)
    {
        using (var stream = File.OpenWrite(dir.Write(relativePath, ""))) stream.SetLength(1L << 31);
        return (1L << 31, "a7c744c13cc101ed66c29f672f92455547889cc586ce6d44fe76ae824958ea51");
    }

    /// <summary>A URL on this machine where nothing listens, for a server that is down.</summary>
    public static string DownUrl() => $"http://127.0.0.1:{GamePortalStub.FreeLoopbackPort()}";

    /// <summary>An executable shell script that appends its arguments, one a line, to a record file.</summary>
    public static string RecordingScript(TempDir dir, string relativePath, string recordPath)
    {
        var script = dir.Write(relativePath, $"#!/bin/sh\nfor a in \"$@\"; do echo \"$a\" >> '{recordPath}'; done\necho ran >> '{recordPath}'\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    public static async Task<string[]> WaitForRecordAsync(string recordPath)
    {
        for (var i = 0; i < 100 && !(File.Exists(recordPath) && File.ReadAllText(recordPath).Contains("ran")); i++)
            await Task.Delay(100);
        return File.Exists(recordPath) ? File.ReadAllLines(recordPath) : [];
    }

    public static GamePortalStub StartPortal(string fileRoot, params GamePortalStub.NewsItem[] news) => new(
        [
            new("Alice", "secret", "ALPHA", "female_pointed", Admin: true),
            new("Bob", "pw-bob", "ALPHA", Banned: true, Whitelisted: false, WhitelistRequired: true),
            new("Carol", "pw-carol", "ALPHA"),
            new("Dora", "pw-dora", "PREMIUM")
        ],
        news,
        fileRoot);
}
