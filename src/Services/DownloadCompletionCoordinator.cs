/*
 * Tracks download ids whose completion a progress window has claimed, in a thread-safe set. Blank
 * ids are ignored by every member.
 */
using System.Collections.Concurrent;

namespace DownloadManager.UI.Services;

public static class DownloadCompletionCoordinator
{
    /// <summary>
    /// The byte value is unused, so the dictionary serves only as a concurrent set of keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ActiveProgressWindows = new();

    public static void Register(string downloadId)
    {
        if (!string.IsNullOrWhiteSpace(downloadId)) ActiveProgressWindows[downloadId] = 0;
    }

    public static void Unregister(string downloadId)
    {
        if (!string.IsNullOrWhiteSpace(downloadId)) ActiveProgressWindows.TryRemove(downloadId, out _);
    }

    public static bool IsOwnedByProgressWindow(string downloadId) =>
        !string.IsNullOrWhiteSpace(downloadId) && ActiveProgressWindows.ContainsKey(downloadId);
}
