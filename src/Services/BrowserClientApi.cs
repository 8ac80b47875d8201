/*
 * Records that carry browser integration state: a per-browser setup checklist with a combined
 * readiness flag, optional store URLs for each extension, and the last extension handshake
 * reported for Chrome, Edge and Firefox.
 */
using System.Net.Http;
using System.Text.Json;
using DownloadManager.UI.Models;

namespace DownloadManager.UI.Services;

public sealed record BrowserSetupStatus(
    BrowserKind Browser,
    string DisplayName,
    bool BrowserDetected,
    bool ExtensionInstallUrlConfigured,
    bool NativeHostRegistered,
    bool ExtensionConnected,
    string ExtensionId,
    string InstallSource,
    string LastHandshakeUtcEpoch,
    string BrowserExecutablePath,
    bool IsReady);

public sealed record BrowserStoreListings(
    string ChromeStoreUrl = "",
    string EdgeStoreUrl = "",
    string FirefoxStoreUrl = "");

/// <summary>
/// Each browser slot starts as an empty handshake with a null timestamp, so readers can check the
/// fields without null checks on the slot itself.
/// </summary>
public sealed class BrowserHandshakeSnapshot
{
    public BrowserExtensionHandshake Chrome { get; init; } = new("", "", null);
    public BrowserExtensionHandshake Edge { get; init; } = new("", "", null);
    public BrowserExtensionHandshake Firefox { get; init; } = new("", "", null);
}

public sealed record BrowserExtensionHandshake(
    string Browser = "",
    string ExtensionId = "",
    long? LastSeenUtcEpoch = null);
