namespace DownloadManager.UI.Services;

/// <summary>
/// MainWindow's browser setup checks these in this order: Chrome, Edge, Firefox.
/// </summary>
public enum BrowserKind
{
    Chrome,
    Edge,
    Firefox
}
