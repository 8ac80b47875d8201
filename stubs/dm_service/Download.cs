// Part of the stand-in for the download service (see Program.cs): one download and its single
// HTTP transfer.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace DownloadServiceStandIn;

/// <summary>
/// Every mutable field is read and written under _sync, because the transfer task updates it
/// while pipe requests read it.
/// </summary>
public sealed class Download
{
    private static readonly HttpClient Http = new();

    private readonly object _sync = new();
    private CancellationTokenSource? _transfer;
    private Task _transferTask = Task.CompletedTask;
    private string _status = "Queued";
    private string _failureReason = string.Empty;
    private long _downloadedBytes;
    private long _totalBytes;
    private long _speedBytesPerSecond;
    private bool _limiterEnabled;
    private long _maxBytesPerSecond;
    private bool? _supportsRanges;
    private bool? _safeResume;

    public Download(string url, string outputPath, string fileName)
    {
        Url = url;
        OutputPath = outputPath;
        FileName = fileName;
    }

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Url { get; }
    public string OutputPath { get; }
    public string FileName { get; }
    private string FilePath => Path.Combine(OutputPath, FileName);

    /// <summary>
    /// The fields ServiceClient.ListDownloadsAsync reads; one connection, so one segment.
    /// </summary>
    public JsonObject ToJson()
    {
        lock (_sync)
        {
            return new JsonObject
            {
                ["id"] = Id,
                ["url"] = Url,
                ["fileName"] = FileName,
                ["outputPath"] = OutputPath,
                ["status"] = _status,
                ["failureReason"] = _failureReason,
                ["downloadedBytes"] = _downloadedBytes,
                ["totalBytes"] = _totalBytes,
                ["speedBytesPerSecond"] = _speedBytesPerSecond,
                ["connectionCount"] = 1,
                ["rangeSupportKnown"] = _supportsRanges.HasValue,
                ["supportsRanges"] = _supportsRanges == true,
                ["safeResume"] = _safeResume,
                ["segments"] = new JsonArray(new JsonObject
                {
                    ["index"] = 1,
                    ["start"] = 0,
                    ["end"] = _totalBytes - 1,
                    ["downloadedBytes"] = _downloadedBytes
                })
            };
        }
    }

    /// <summary>
    /// From the start, or from the bytes already on disk. A transfer still stopping is awaited
    /// first, so two never write the same file.
    /// </summary>
    public void Start(bool fromStart)
    {
        lock (_sync)
        {
            var transfer = new CancellationTokenSource();
            var previous = _transferTask;
            _transfer = transfer;
            _status = "Starting";
            _failureReason = string.Empty;
            _speedBytesPerSecond = 0;
            _transferTask = Task.Run(() => TransferAsync(previous, fromStart, transfer.Token));
        }
    }

    public bool Pause()
    {
        lock (_sync)
        {
            if (_status is not ("Queued" or "Starting" or "Downloading"))
            {
                return false;
            }

            Stop("Paused");
            return true;
        }
    }

    /// <summary>
    /// A running transfer is left alone; anything stopped short of completion continues from
    /// the bytes on disk.
    /// </summary>
    public bool Resume()
    {
        lock (_sync)
        {
            if (_status is "Starting" or "Downloading")
            {
                return true;
            }

            if (_status == "Completed")
            {
                return false;
            }

            Start(fromStart: false);
            return true;
        }
    }

    public bool Cancel()
    {
        lock (_sync)
        {
            if (_status == "Completed")
            {
                return false;
            }

            Stop("Cancelled");
            return true;
        }
    }

    public bool Retry()
    {
        lock (_sync)
        {
            if (_status is not ("Failed" or "Cancelled"))
            {
                return false;
            }

            Start(fromStart: true);
            return true;
        }
    }

    public bool SetSpeedLimiter(bool enabled, long maxBytesPerSecond)
    {
        lock (_sync)
        {
            _limiterEnabled = enabled;
            _maxBytesPerSecond = Math.Max(0, maxBytesPerSecond);
            return true;
        }
    }

    public void DeleteFileWhenStopped()
    {
        Task stopping;
        lock (_sync)
        {
            stopping = _transferTask;
        }

        stopping.ContinueWith(_ =>
        {
            try { File.Delete(FilePath); }
            catch { }
        });
    }

    /// <summary>
    /// The status is set before the token is cancelled, so the transfer sees the cancellation
    /// and leaves the status as it is.
    /// </summary>
    private void Stop(string status)
    {
        _status = status;
        _speedBytesPerSecond = 0;
        _transfer?.Cancel();
    }

    private async Task TransferAsync(Task previous, bool fromStart, CancellationToken token)
    {
        try
        {
            await previous;
            Directory.CreateDirectory(OutputPath);
            var offset = !fromStart && File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, Url);
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }

            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A server that answers 200 to a Range request sends the whole file, so the transfer
            // restarts from zero and the resume is reported as unsafe.
            var partial = response.StatusCode == HttpStatusCode.PartialContent;
            if (!partial)
            {
                offset = 0;
            }

            var length = response.Content.Headers.ContentLength;
            lock (_sync)
            {
                token.ThrowIfCancellationRequested();
                _status = "Downloading";
                _supportsRanges = partial || response.Headers.AcceptRanges.Contains("bytes");
                _safeResume = request.Headers.Range is null ? _supportsRanges : partial;
                _downloadedBytes = offset;
                _totalBytes = length is null ? 0 : offset + length.Value;
            }

            await using var file = new FileStream(FilePath, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
            await using var body = await response.Content.ReadAsStreamAsync(token);
            await CopyAsync(body, file, token);
            lock (_sync)
            {
                if (!token.IsCancellationRequested)
                {
                    _status = "Completed";
                    _speedBytesPerSecond = 0;
                    _totalBytes = Math.Max(_totalBytes, _downloadedBytes);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Pause, cancel and delete have already set the status.
        }
        catch (Exception exception)
        {
            lock (_sync)
            {
                if (!token.IsCancellationRequested)
                {
                    _status = "Failed";
                    _failureReason = exception.Message;
                    _speedBytesPerSecond = 0;
                }
            }
        }
    }

    /// <summary>
    /// The speed is measured over windows of about a second; with the limiter on, the bytes of
    /// each window are held to the limit by waiting, and a read never asks for more than a
    /// second's worth.
    /// </summary>
    private async Task CopyAsync(Stream body, Stream file, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        var window = Stopwatch.StartNew();
        long windowBytes = 0;
        while (true)
        {
            long limit;
            lock (_sync)
            {
                limit = _limiterEnabled ? _maxBytesPerSecond : 0;
            }

            var read = await body.ReadAsync(buffer.AsMemory(0, limit > 0 ? (int)Math.Min(limit, buffer.Length) : buffer.Length), token);
            if (read == 0)
            {
                return;
            }

            await file.WriteAsync(buffer.AsMemory(0, read), token);
            windowBytes += read;
            lock (_sync)
            {
                _downloadedBytes += read;
            }

            if (limit > 0)
            {
                var wait = TimeSpan.FromSeconds((double)windowBytes / limit) - window.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, token);
                }
            }

            if (window.Elapsed >= TimeSpan.FromSeconds(1))
            {
                lock (_sync)
                {
                    _speedBytesPerSecond = (long)(windowBytes / window.Elapsed.TotalSeconds);
                }

                windowBytes = 0;
                window.Restart();
            }
        }
    }
}
