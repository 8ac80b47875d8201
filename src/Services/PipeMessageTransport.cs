/*
 * Sends one request over an already-connected named pipe in message mode and reads back exactly
 * one reply message, with the write, flush and every read sharing a single deadline that defaults
 * to five seconds.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DownloadManager.UI.Services;

public static class PipeMessageTransport
{
    public static async Task<string> ExchangeAsync(NamedPipeClientStream client, string request, TimeSpan? timeout = null)
    {
        using CancellationTokenSource deadline = new(timeout ?? TimeSpan.FromSeconds(5));
        // In message mode, IsMessageComplete marks the end of one reply.
        client.ReadMode = PipeTransmissionMode.Message;

        await client.WriteAsync(Encoding.UTF8.GetBytes(request), deadline.Token).ConfigureAwait(false);
        await client.FlushAsync(deadline.Token).ConfigureAwait(false);

        using MemoryStream response = new();
        byte[] buffer = new byte[32 * 1024];
        do
        {
            // A reply larger than the 32 KiB buffer arrives over several reads; a zero-byte read
            // means the pipe closed mid-message.
            int read = await client.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
            if (read == 0)
            {
                throw new IOException("The download service closed an incomplete response.");
            }

            response.Write(buffer, 0, read);
            // The reply is capped at 8 MiB and checked after each chunk.
            if (response.Length > 8 * 1024 * 1024)
            {
                throw new IOException("Download status response exceeded the size limit.");
            }
        }
        while (!client.IsMessageComplete);

        // GetBuffer avoids a copy; only the first Length bytes are valid.
        return Encoding.UTF8.GetString(response.GetBuffer(), 0, checked((int)response.Length));
    }
}
