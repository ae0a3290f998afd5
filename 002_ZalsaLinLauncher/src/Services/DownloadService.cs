/*
 * Fetches a file either by streaming an HTTP(S) URL or by copying a local path. It writes to a
 * ".tmp" file beside the destination first and moves it into place only once the copy is complete.
 * All calls share one HttpClient with a 120-second timeout. Every failure, including cancellation,
 * returns false after trying to delete the temporary file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalsaLin.Launcher.Services;

public class DownloadService
{
    /// <summary>
    /// A static client is reused by every instance and call.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(120)
    };

    public async Task<bool> DownloadFileAsync(
        string source,
        string destinationPath,
        CancellationToken cancellationToken = default,
        Action<long, long>? onProgress = null)
    {
        var tempPath = destinationPath + ".tmp";

        try
        {
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (IsHttpUrl(source))
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks below rather than buffered whole.
                using var response = await HttpClient.GetAsync(
                    source,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                response.EnsureSuccessStatusCode();

                // The total is -1 when the server sends no Content-Length, and onProgress receives
                // that -1 unchanged, so callers must handle an unknown total.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var fileStream = File.Create(tempPath);

                var buffer = new byte[81920];
                var downloaded = 0L;
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    downloaded += bytesRead;
                    // Progress reports the running byte count after each chunk of up to 81920
                    // bytes.
                    onProgress?.Invoke(downloaded, totalBytes);
                }
            }
            else
            {
                // Any source without an http or https prefix is treated as a local path. A missing
                // file returns false before any temp file is created.
                if (!File.Exists(source))
                {
                    return false;
                }

                File.Copy(source, tempPath, overwrite: true);
            }

            // The destination is replaced only at this point, after the full content is in the
            // temp file.
            File.Move(tempPath, destinationPath, overwrite: true);
            return true;
        }
        catch
        {
            // Removes a partial temp file; errors during this cleanup are ignored.
            TryDeleteFile(tempPath);
            return false;
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static bool IsHttpUrl(string source)
    {
        return source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }
}
