namespace DownloadManager.UI.Models;

public sealed class DownloadSegmentViewModel
{
    public int Index { get; set; }
    public long Start { get; set; }
    /// <summary>
    /// Inclusive, so a segment from 0 to 1023 holds 1024 bytes.
    /// </summary>
    public long End { get; set; }
    public long DownloadedBytes { get; set; }
}
