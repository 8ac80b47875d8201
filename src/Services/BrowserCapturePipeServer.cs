/*
 * Carries browser capture requests from one process to another over a single local named pipe. A
 * receiving instance calls Start once, which runs ListenLoopAsync on the thread pool. That loop
 * serves one client at a time: it reads one JSON BrowserCaptureRequest, runs the callback on the
 * dispatcher's thread for requests with a URL, and replies with a small JSON object carrying an ok
 * flag. Other processes call the static TrySendAsync, which connects, writes the request and
 * reports whether the reply said ok. Dispose cancels the shared token source, which ends the loop.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace DownloadManager.UI.Services;

public sealed class BrowserCapturePipeServer : IDisposable
{
    /// <summary>
    /// Both the listener and TrySendAsync open this name, so the two sides only meet while it is
    /// identical.
    /// </summary>
    private const string PipeName = "DownloadManagerV2UiCapture";
    private readonly Dispatcher _dispatcher;
    private readonly Action<BrowserCaptureRequest> _onCapture;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private Task? _listenerTask;

    public BrowserCapturePipeServer(Dispatcher dispatcher, Action<BrowserCaptureRequest> onCapture)
    {
        _dispatcher = dispatcher;
        _onCapture = onCapture;
    }

    public void Start()
    {
        // A second Start would launch another loop competing for a pipe created with a
        // one-instance limit, so later calls do nothing.
        if (_listenerTask is not null)
        {
            return;
        }

        _listenerTask = Task.Run(ListenLoopAsync);
    }

    public static async Task<bool> TrySendAsync(BrowserCaptureRequest capture, int timeoutMs = 1200)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // One token bounds connect, write, flush and read together: with the default 1200 ms,
            // a server that accepts after 1000 ms leaves 200 ms for the rest.
            using var timeoutCts = new CancellationTokenSource(timeoutMs);

            await client.ConnectAsync(timeoutCts.Token);

            var payloadText = JsonSerializer.Serialize(capture);
            var payload = Encoding.UTF8.GetBytes(payloadText);
            await client.WriteAsync(payload, timeoutCts.Token);
            await client.FlushAsync(timeoutCts.Token);

            var responseBuffer = new byte[256];
            var responseBytes = await client.ReadAsync(responseBuffer, timeoutCts.Token);
            var responseText = Encoding.UTF8.GetString(responseBuffer, 0, responseBytes);
            // A substring test rather than JSON parsing; the server's "{\"ok\":false}" reply fails
            // it and yields false.
            return responseText.Contains("\"ok\":true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Timeouts, a missing server and any other failure all collapse into false.
            return false;
        }
    }

    public void Dispose()
    {
        // Cancelling makes the pending WaitForConnectionAsync or ReadAsync throw
        // OperationCanceledException, which breaks the loop.
        _cancellationTokenSource.Cancel();
        try
        {
            // Waits at most one second, and any exception surfaced by the task is swallowed.
            _listenerTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }
    }

    private async Task ListenLoopAsync()
    {
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
            try
            {
                // A fresh one-instance pipe is created each iteration and disposed after one
                // exchange. Message mode delivers a client's single write as one message.
                using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(_cancellationTokenSource.Token);

                var buffer = new byte[8192];
                // The payload is taken from this single read, so at most 8192 bytes are decoded.
                var bytesRead = await server.ReadAsync(buffer, _cancellationTokenSource.Token);
                var payloadText = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                var capture = JsonSerializer.Deserialize<BrowserCaptureRequest>(payloadText);

                if (capture is not null && !string.IsNullOrWhiteSpace(capture.Url))
                {
                    CaptureDiagnostics.Add($"Pipe received capture [{capture.Source}]: {capture.Url}");
                    // The reply is written only after the callback has run on the dispatcher
                    // thread, so an ok reply means the capture was handed over.
                    await _dispatcher.InvokeAsync(() => _onCapture(capture));
                    var responseBuffer = Encoding.UTF8.GetBytes("{\"ok\":true}");
                    await server.WriteAsync(responseBuffer, _cancellationTokenSource.Token);
                }
                else
                {
                    CaptureDiagnostics.Add("Pipe received invalid capture payload.");
                    var responseBuffer = Encoding.UTF8.GetBytes("{\"ok\":false}");
                    await server.WriteAsync(responseBuffer, _cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // The error is logged and the loop goes on to create a new pipe instance.
                CaptureDiagnostics.Add("Capture pipe listener hit an unexpected error.");
            }
        }
    }
}
