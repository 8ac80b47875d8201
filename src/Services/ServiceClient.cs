/*
 * Talks to a local background service over a named pipe, one JSON request and one JSON reply per
 * connection, and turns the replies into view models and result values. Each request method
 * serializes an object with a "type" field and passes it to SendRequestAsync. SendRequestAsync
 * opens a fresh connection through ConnectWithRecoveryAsync, exchanges the message and disposes
 * the connection. If a quick first connect fails, the client tries to launch the service
 * executable and keeps retrying until a deadline. Replies are judged by their "ok" field, and most
 * operations reduce to that boolean.
 */
using DownloadManager.UI.Models;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace DownloadManager.UI.Services;

public sealed class ServiceClient
{
    private const string PipeName = "DownloadManagerV2";
    /// <summary>
    /// Time budget in milliseconds for the retry loop that follows a launch attempt.
    /// </summary>
    private const int ConnectTimeoutMs = 5_000;
    /// <summary>
    /// The first attempt is kept short so that a running service answers at once and a missing one
    /// leads quickly to a launch attempt.
    /// </summary>
    private const int FastConnectTimeoutMs = 400;

    /// <summary>
    /// Starts the service process only if none with its name is running; every failure is
    /// swallowed, so callers get no signal.
    /// </summary>
    public static void EnsureServiceStarted()
    {
        TryStartServiceExecutable();
    }

    public async Task<IReadOnlyList<DownloadItemViewModel>> ListDownloadsAsync()
    {
        // The whole reply is parsed here; a reply that is not JSON throws JsonException to the
        // caller.
        using var document = JsonDocument.Parse(await SendRequestAsync("{\"type\":\"list_downloads\"}"));
        // A missing or false "ok", or a missing "downloads" property, yields an empty list instead
        // of an error.
        if (!document.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()
            || !document.RootElement.TryGetProperty("downloads", out var downloads))
        {
            return Array.Empty<DownloadItemViewModel>();
        }

        var items = new List<DownloadItemViewModel>();
        foreach (var element in downloads.EnumerateArray())
        {
            // The id, url, fileName, outputPath, status, downloadedBytes and totalBytes fields are
            // read with GetProperty and throw if absent. Optional fields fall back to speed 0, one
            // connection, finalize counters 0, not a torrent, and no segments. SafeResume stays
            // null unless the JSON holds a real boolean. SupportsRanges is null unless
            // "rangeSupportKnown" is true and "supportsRanges" is present.
            items.Add(new DownloadItemViewModel
            {
                Id = element.GetProperty("id").GetString() ?? string.Empty,
                SafeResume = element.TryGetProperty("safeResume", out var safeResume)
                    && safeResume.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? safeResume.GetBoolean()
                    : null,
                Url = element.GetProperty("url").GetString() ?? string.Empty,
                FileName = element.GetProperty("fileName").GetString() ?? string.Empty,
                OutputPath = element.GetProperty("outputPath").GetString() ?? string.Empty,
                Status = element.GetProperty("status").GetString() ?? string.Empty,
                FailureReason = element.TryGetProperty("failureReason", out var failureReason) ? failureReason.GetString() ?? string.Empty : string.Empty,
                DownloadedBytes = element.GetProperty("downloadedBytes").GetInt64(),
                TotalBytes = element.GetProperty("totalBytes").GetInt64(),
                SpeedBytesPerSecond = element.TryGetProperty("speedBytesPerSecond", out var speed)
                    ? speed.GetInt64()
                    : 0,
                ConnectionCount = element.TryGetProperty("connectionCount", out var connectionCount)
                    ? connectionCount.GetInt32()
                    : 1,
                SupportsRanges = element.TryGetProperty("rangeSupportKnown", out var rangeSupportKnown) && rangeSupportKnown.GetBoolean()
                    && element.TryGetProperty("supportsRanges", out var supportsRanges)
                    ? supportsRanges.GetBoolean()
                    : null,
                FinalizeDone = element.TryGetProperty("finalizeDone", out var finalizeDone) ? finalizeDone.GetInt64() : 0,
                FinalizeTotal = element.TryGetProperty("finalizeTotal", out var finalizeTotal) ? finalizeTotal.GetInt64() : 0,
                IsTorrent = element.TryGetProperty("isTorrent", out var isTorrent) && isTorrent.GetBoolean(),
                Segments = element.TryGetProperty("segments", out var segments)
                    ? segments.EnumerateArray().Select(segment => new DownloadSegmentViewModel
                    {
                        Index = segment.TryGetProperty("index", out var index) ? index.GetInt32() : 0,
                        Start = segment.TryGetProperty("start", out var start) ? start.GetInt64() : 0,
                        End = segment.TryGetProperty("end", out var end) ? end.GetInt64() : 0,
                        DownloadedBytes = segment.TryGetProperty("downloadedBytes", out var segmentDownloaded)
                            ? segmentDownloaded.GetInt64()
                            : 0
                    }).ToList()
                    : []
            });
        }

        return items;
    }

    public async Task<EnqueueDownloadResult> EnqueueDownloadAsync(
        string url,
        string outputPath,
        string fileName,
        string? expectedChecksum,
        int connectionCount = 16,
        bool startImmediately = true)
    {
        // The algorithm is sent as SHA256 only when a checksum is given; a blank checksum sends an
        // empty algorithm name, and a null checksum is serialized as null.
        var request = JsonSerializer.Serialize(new
        {
            type = "enqueue_download",
            url,
            outputPath,
            fileName,
            connectionCount,
            startImmediately,
            hashAlgorithm = string.IsNullOrWhiteSpace(expectedChecksum) ? "" : "SHA256",
            expectedChecksum
        });

        using var document = JsonDocument.Parse(await SendRequestAsync(request));
        // Absent fields become false or empty strings, so the caller always gets a result object;
        // a non-boolean "ok" would throw from GetBoolean.
        var ok = document.RootElement.TryGetProperty("ok", out var okValue) && okValue.GetBoolean();
        var id = document.RootElement.TryGetProperty("id", out var idValue) ? idValue.GetString() ?? string.Empty : string.Empty;
        var error = document.RootElement.TryGetProperty("error", out var errorValue) ? errorValue.GetString() ?? string.Empty : string.Empty;
        return new EnqueueDownloadResult(ok, id, error);
    }

    public async Task<EnqueueDownloadResult> EnqueueTorrentAsync(string magnet, string torrentFilePath, string outputPath)
    {
        var request = JsonSerializer.Serialize(new
        {
            type = "enqueue_torrent",
            magnet,
            torrentFilePath,
            outputPath
        });

        using var document = JsonDocument.Parse(await SendRequestAsync(request));
        var ok = document.RootElement.TryGetProperty("ok", out var okValue) && okValue.GetBoolean();
        var id = document.RootElement.TryGetProperty("id", out var idValue) ? idValue.GetString() ?? string.Empty : string.Empty;
        var error = document.RootElement.TryGetProperty("error", out var errorValue) ? errorValue.GetString() ?? string.Empty : string.Empty;
        return new EnqueueDownloadResult(ok, id, error);
    }

    public Task<bool> CancelDownloadAsync(string id) =>
        SendBooleanRequestAsync(new { type = "cancel_download", id });

    public Task<bool> DeleteDownloadAsync(string id, bool deleteFile) =>
        SendBooleanRequestAsync(new { type = "delete_download", id, deleteFile });

    public Task<bool> PauseDownloadAsync(string id) =>
        SendBooleanRequestAsync(new { type = "pause_download", id });

    public Task<bool> ResumeDownloadAsync(string id) =>
        SendBooleanRequestAsync(new { type = "resume_download", id });

    public Task<bool> RetryDownloadAsync(string id) =>
        SendBooleanRequestAsync(new { type = "retry_download", id });

    /// <summary>
    /// Converts kilobytes to bytes at 1024 per kilobyte in long arithmetic, after clamping
    /// negatives to 0. For example, 512 becomes 524288 and -5 becomes 0.
    /// </summary>
    public Task<bool> SetSpeedLimiterAsync(string id, bool enabled, int maxSpeedKilobytesPerSecond) =>
        SendBooleanRequestAsync(new
        {
            type = "set_speed_limiter",
            id,
            enabled,
            maxBytesPerSecond = Math.Max(0, maxSpeedKilobytesPerSecond) * 1024L
        });

    private static async Task<string> SendRequestAsync(string request)
    {
        // Each request uses its own connection, and the using disposes it after the single
        // exchange.
        using var client = await ConnectWithRecoveryAsync();
        return await PipeMessageTransport.ExchangeAsync(client, request);
    }

    private static async Task<bool> SendBooleanRequestAsync(object payload)
    {
        using var document = JsonDocument.Parse(
            await SendRequestAsync(JsonSerializer.Serialize(payload)));
        // Any reply without a true "ok" counts as failure.
        return document.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
    }

    public Task<bool> PrepareUpdateAsync() => SendBooleanRequestAsync(new { type = "prepare_update" });
    public Task<bool> AbortUpdateAsync() => SendBooleanRequestAsync(new { type = "abort_update" });

    public async Task<bool> HasActiveTransfersAsync()
    {
        using var document = JsonDocument.Parse(await SendRequestAsync("{\"type\":\"list_downloads\"}"));
        if (!document.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()
            || !document.RootElement.TryGetProperty("downloads", out var downloads))
            return true; // unknown state → treat as busy, never replace under doubt
        return downloads.EnumerateArray().Any(item =>
        {
            // A download entry without a "status" property throws here.
            var status = item.GetProperty("status").GetString();
            // Only these four statuses count as active; any other status is treated as idle.
            return status is "Queued" or "Starting" or "Downloading" or "Verifying";
        });
    }

    private static async Task<NamedPipeClientStream> ConnectWithRecoveryAsync()
    {
        try
        {
            // Only timeout and IO failures from this short attempt lead to a launch attempt; other
            // exceptions propagate to the caller.
            return await ConnectAsync(FastConnectTimeoutMs);
        }
        catch (TimeoutException)
        {
            TryStartServiceExecutable();
        }
        catch (IOException)
        {
            TryStartServiceExecutable();
        }

        // The deadline starts after the launch attempt. Each failed round waits up to 500 ms for
        // the connect and then pauses 100 ms.
        var deadline = Environment.TickCount64 + ConnectTimeoutMs;
        while (true)
        {
            try
            {
                return await ConnectAsync(500);
            }
            catch (Exception ex) when (
                ex is TimeoutException or IOException
                && Environment.TickCount64 < deadline)
            {
                await Task.Delay(100);
            }
        }
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(int timeoutMs)
    {
        var client = new NamedPipeClientStream(
            ".",
            PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        try
        {
            await client.ConnectAsync(timeoutMs);
            return client;
        }
        catch
        {
            // The stream is disposed on any connect failure, so a failed attempt leaves no open
            // handle, and the original exception is rethrown.
            await client.DisposeAsync();
            throw;
        }
    }

    private static void TryStartServiceExecutable()
    {
        try
        {
            // Any running process with this name counts as started, even if its pipe is not
            // listening yet.
            if (Process.GetProcessesByName("dm_service").Length > 0)
            {
                return;
            }

            var path = ResolveServiceExecutablePath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            // Launches hidden, with the executable's own folder as the working directory; the
            // started process is neither kept nor awaited.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory
            });
        }
        catch
        {
        }
    }

    private static string ResolveServiceExecutablePath()
    {
        var workspaceRoot = FindWorkspaceRoot(AppContext.BaseDirectory);
        // Prefers a service executable beside the UI, then one in the build output under the
        // workspace root, and returns null if neither file exists.
        return new[]
            {
                Path.Combine(AppContext.BaseDirectory, "dm_service.exe"),
                Path.Combine(workspaceRoot, "build", "windows-msvc-release", "apps", "service", "Release", "dm_service.exe")
            }
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Walks up from startPath to the first folder that holds both the CMake build file and an
    /// "apps" folder, and falls back to the app base directory when none is found.
    /// </summary>
    private static string FindWorkspaceRoot(string startPath)
    {
        var directory = new DirectoryInfo(startPath);
        while (directory is not null)
        {
            if (File.Exists(Path.Combine(directory.FullName, "CMakeLists.txt"))
                && Directory.Exists(Path.Combine(directory.FullName, "apps")))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        return AppContext.BaseDirectory;
    }
}

/// <summary>
/// The service's ok flag, the new download id and the error text, with empty strings where the
/// reply omitted them.
/// </summary>
public sealed record EnqueueDownloadResult(bool Ok, string Id, string Error);
