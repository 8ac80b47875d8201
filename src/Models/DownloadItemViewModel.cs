namespace DownloadManager.UI.Models;

/// <summary>
/// One download as the service reports it in list_downloads.
/// </summary>
public sealed class DownloadItemViewModel
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Null while the service has not yet said whether the file can be resumed safely.
    /// </summary>
    public bool? SafeResume { get; set; }
    public string Url { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string FailureReason { get; set; } = string.Empty;
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
    public long SpeedBytesPerSecond { get; set; }
    public int ConnectionCount { get; set; }
    /// <summary>
    /// Null while range support is unknown.
    /// </summary>
    public bool? SupportsRanges { get; set; }
    public long FinalizeDone { get; set; }
    public long FinalizeTotal { get; set; }
    public bool IsTorrent { get; set; }
    public List<DownloadSegmentViewModel> Segments { get; set; } = [];

    /// <summary>
    /// The failure reason is shown beside the status, so a failed download says why.
    /// </summary>
    public string StatusDisplay => string.IsNullOrWhiteSpace(FailureReason) ? Status : $"{Status}: {FailureReason}";
}
