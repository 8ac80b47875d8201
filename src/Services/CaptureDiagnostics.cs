/*
 * Keeps a rolling log of capture messages for the UI, newest first. Each message is stamped with
 * the local time of day, and the list is capped at 30 entries.
 */
using System.Collections.ObjectModel;

namespace DownloadManager.UI.Services;

public static class CaptureDiagnostics
{
    public static ObservableCollection<string> Entries { get; } = new();
    public static string LatestEntry { get; private set; } = string.Empty;

    public static void Add(string message)
    {
        var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // Updates run synchronously on the UI dispatcher. When there is no current Application,
        // the message is dropped.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            LatestEntry = entry;
            Entries.Insert(0, entry);
            while (Entries.Count > 30) Entries.RemoveAt(Entries.Count - 1);
        });
    }

    public static string BuildFullText() => string.Join(Environment.NewLine, Entries);
}
