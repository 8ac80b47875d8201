namespace DownloadManager.UI.Services;

/// <summary>
/// One capture as it crosses the capture pipe, from the browser bridge or a second instance.
/// </summary>
public sealed class BrowserCaptureRequest
{
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Where the capture came from, shown in the capture diagnostics.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// The name the browser suggested; blank lets the add dialog work one out from the URL.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
}
