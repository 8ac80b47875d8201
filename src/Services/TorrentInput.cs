namespace DownloadManager.UI.Services;

/// <summary>
/// Classifies input as magnet / .torrent-file / HTTP-URL for routing into
/// <c>enqueue_torrent</c> vs <c>enqueue_download</c> IPC. Kept free of UI state so
/// it's directly testable from src/ui.test.
/// </summary>
public static class TorrentInput
{
    public static bool IsMagnet(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return value.Trim().StartsWith("magnet:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quotes are stripped so a pasted quoted path still matches, and the file must exist on disk,
    /// so a bare name like "a.torrent" in another folder isn't a torrent file.
    /// </summary>
    public static bool IsTorrentFile(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim().Trim('"');
        var isFileName = trimmed.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase);
        return isFileName && File.Exists(trimmed);
    }

    public static bool IsTorrent(string? value) => IsMagnet(value) || IsTorrentFile(value);

    public static bool IsHttpUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.Trim();
        return v.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }
}
