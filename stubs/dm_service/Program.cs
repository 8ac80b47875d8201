// Stand-in for dm_service, the background download service that the app's ServiceClient talks
// to. The real service is a separate program that this repository does not hold; this one serves
// the requests the app sends, on the same pipe and in the same shape, with real HTTP transfers
// kept in memory. .NET supports message-mode pipes on Windows only, so it runs on Windows.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DownloadServiceStandIn;

public static class Program
{
    private const string PipeName = "DownloadManagerV2";

    private static readonly Dictionary<string, Download> Downloads = new();

    public static async Task Main()
    {
        Console.WriteLine($"Download service stand-in listening on pipe {PipeName}.");
        // One request per connection, one reply, then a fresh pipe for the next connection, as
        // PipeMessageTransport expects.
        while (true)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                var request = await ReadMessageAsync(server);
                await server.WriteAsync(Encoding.UTF8.GetBytes(Handle(request)));
                await server.FlushAsync();
            }
            catch (IOException exception)
            {
                // A client that went away mid-exchange costs only its own connection.
                Console.WriteLine("Pipe error: " + exception.Message);
            }
        }
    }

    private static async Task<string> ReadMessageAsync(NamedPipeServerStream server)
    {
        using var message = new MemoryStream();
        var buffer = new byte[32 * 1024];
        do
        {
            var read = await server.ReadAsync(buffer);
            if (read == 0)
            {
                break;
            }

            message.Write(buffer, 0, read);
        }
        while (!server.IsMessageComplete);

        return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }

    /// <summary>
    /// Answers one request; anything malformed, unknown or for an unknown id gets "ok": false.
    /// </summary>
    public static string Handle(string requestText)
    {
        try
        {
            var request = JsonNode.Parse(requestText)!.AsObject();
            var type = (string?)request["type"];
            lock (Downloads)
            {
                if (type == "list_downloads")
                {
                    return new JsonObject { ["ok"] = true, ["downloads"] = new JsonArray(Downloads.Values.Select(item => item.ToJson()).ToArray()) }.ToJsonString();
                }

                if (type == "enqueue_download")
                {
                    var download = new Download(
                        (string)request["url"]!,
                        (string)request["outputPath"]!,
                        (string)request["fileName"]!);
                    Downloads[download.Id] = download;
                    if ((bool?)request["startImmediately"] ?? true)
                    {
                        download.Start(fromStart: true);
                    }

                    return new JsonObject { ["ok"] = true, ["id"] = download.Id }.ToJsonString();
                }

                if (type == "enqueue_torrent")
                {
                    return Refuse("This stand-in download service has no torrent engine.");
                }

                var id = (string?)request["id"] ?? string.Empty;
                if (!Downloads.TryGetValue(id, out var item))
                {
                    return Refuse("Unknown download id.");
                }

                var ok = type switch
                {
                    "pause_download" => item.Pause(),
                    "resume_download" => item.Resume(),
                    "cancel_download" => item.Cancel(),
                    "retry_download" => item.Retry(),
                    "set_speed_limiter" => item.SetSpeedLimiter((bool?)request["enabled"] ?? false, (long?)request["maxBytesPerSecond"] ?? 0),
                    "delete_download" => Delete(item, (bool?)request["deleteFile"] ?? false),
                    _ => (bool?)null
                };
                return ok is null ? Refuse("Unknown request type.") : new JsonObject { ["ok"] = ok }.ToJsonString();
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            return Refuse("Malformed request: " + exception.Message);
        }
    }

    private static bool Delete(Download item, bool deleteFile)
    {
        Downloads.Remove(item.Id);
        item.Cancel();
        if (deleteFile)
        {
            item.DeleteFileWhenStopped();
        }

        return true;
    }

    private static string Refuse(string error) => new JsonObject { ["ok"] = false, ["error"] = error }.ToJsonString();
}
