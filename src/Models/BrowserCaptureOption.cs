namespace DownloadManager.UI.Models;

public sealed class BrowserCaptureOption
{
    public string Name { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool IsInstalled { get; set; }
    /// <summary>
    /// True for a browser the user added by hand rather than one found at its default location.
    /// </summary>
    public bool IsCustom { get; set; }
}
