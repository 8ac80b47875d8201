/*
 * Per-browser setup results plus the paths and listings behind them.
 */
namespace DownloadManager.UI.Services;

public sealed record BrowserIntegrationSnapshot(
    string? NativeHostPath,
    string StoreListingsPath,
    string HandshakesPath,
    BrowserStoreListings StoreListings,
    BrowserSetupStatus Chrome,
    BrowserSetupStatus Edge,
    BrowserSetupStatus Firefox)
{
    /// <summary>
    /// True when at least one browser passes every readiness check.
    /// </summary>
    public bool IsFullyReady => Chrome.IsReady || Edge.IsReady || Firefox.IsReady;
}
