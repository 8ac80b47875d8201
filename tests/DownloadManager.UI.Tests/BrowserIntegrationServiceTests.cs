/*
 * Checks BrowserIntegrationService on its own: reading store listings from a state file, building
 * the setup verification message from a hand-built snapshot, and the exact errors thrown when
 * native-host registration or opening a store page cannot go ahead. Each test that touches the
 * state folder first creates a TemporaryLocalApplicationData, so it starts with no saved files and
 * puts XDG_DATA_HOME back when disposed.
 */
using DownloadManager.UI.Services;

namespace DownloadManager.UI.Tests;

/// <summary>
/// XDG_DATA_HOME is process-wide, so tests in this collection run one at a time, apart from other
/// tests that redirect it.
/// </summary>
[Collection(LocalApplicationDataCollection.Name)]
public sealed class BrowserIntegrationServiceTests
{
    [Fact]
    public void Without_a_saved_file_only_chrome_has_a_store_listing()
    {
        using var data = new TemporaryLocalApplicationData();

        // With no browser-store-listings.json present, the expectation is a built-in URL for the
        // first browser and empty strings, not null, for the other two.
        var listings = new BrowserIntegrationService().LoadStoreListings();

        Assert.Equal("https://chromewebstore.google.com/detail/<chrome-extension-id>", listings.ChromeStoreUrl);
        Assert.Equal(string.Empty, listings.EdgeStoreUrl);
        Assert.Equal(string.Empty, listings.FirefoxStoreUrl);
    }

    [Fact]
    public void A_saved_store_listing_file_is_read_back_trimmed()
    {
        using var data = new TemporaryLocalApplicationData();
        // TemporaryLocalApplicationData creates only its top folder, so StateFolder has to be
        // created before the file can be written.
        Directory.CreateDirectory(data.StateFolder);
        File.WriteAllText(
            Path.Combine(data.StateFolder, "browser-store-listings.json"),
            """{"ChromeStoreUrl":"  https://chrome.example/listing  ","EdgeStoreUrl":"https://edge.example/listing","FirefoxStoreUrl":""}""");

        // The first URL has spaces around it in the file, so the assertion shows that loaded URLs
        // come back trimmed.
        var listings = new BrowserIntegrationService().LoadStoreListings();

        Assert.Equal("https://chrome.example/listing", listings.ChromeStoreUrl);
        Assert.Equal("https://edge.example/listing", listings.EdgeStoreUrl);
    }

    [Fact]
    public void The_verification_message_names_a_ready_browser()
    {
        // CreateSnapshot marks only the BrowserKind.Edge status as ready when asked, with every
        // readiness flag true for it.
        var snapshot = CreateSnapshot(edgeReady: true);

        // The message names the ready browser by the display name given to CreateStatus.
        Assert.Equal(
            "Setup looks ready for Microsoft Edge. The extension handshake has been seen from that browser and the native bridge is registered.",
            new BrowserIntegrationService().BuildVerificationMessage(snapshot));
    }

    [Fact]
    public void The_verification_message_lists_every_missing_step_when_no_browser_is_ready()
    {
        // With every status all false and empty listings, the message joins one clause per missing
        // step with semicolons, in this order.
        var snapshot = CreateSnapshot(edgeReady: false);

        Assert.Equal(
            "Setup is not complete yet: no supported browser was detected on this Windows profile; no browser store install URLs have been saved yet; the native host has not been registered yet; no installed browser extension has completed a native-host handshake yet.",
            new BrowserIntegrationService().BuildVerificationMessage(snapshot));
    }

    [Fact]
    public void Registering_without_the_native_host_fails_with_its_message()
    {
        using var data = new TemporaryLocalApplicationData();

        // With fresh state the executable is not found, and the failure comes as an
        // InvalidOperationException rather than a return value.
        var error = Assert.Throws<InvalidOperationException>(() => new BrowserIntegrationService().RegisterNativeHosts());

        Assert.Equal("Could not find dm_native_host.exe. Build the native host first.", error.Message);
    }

    [Fact]
    public void Opening_a_store_page_without_its_url_fails_with_its_message()
    {
        using var data = new TemporaryLocalApplicationData();

        // Fresh state means no saved listing for BrowserKind.Edge; the message uses the enum name
        // "Edge", not a display name.
        var error = Assert.Throws<InvalidOperationException>(() => new BrowserIntegrationService().OpenStoreInstallPage(BrowserKind.Edge));

        Assert.Equal("No install URL is configured yet for Edge. Add the published store listing URL first.", error.Message);
    }

    /// <summary>
    /// Only the Edge status varies; the first argument is null, the two file names are placeholders
    /// and the listings are empty.
    /// </summary>
    private static BrowserIntegrationSnapshot CreateSnapshot(bool edgeReady)
    {
        return new BrowserIntegrationSnapshot(
            null,
            "listings.json",
            "handshakes.json",
            new BrowserStoreListings(),
            CreateStatus(BrowserKind.Chrome, "Google Chrome", false),
            CreateStatus(BrowserKind.Edge, "Microsoft Edge", edgeReady),
            CreateStatus(BrowserKind.Firefox, "Mozilla Firefox", false));
    }

    /// <summary>
    /// The one ready flag fills all five boolean positions, so a status is either fully ready or
    /// fully not, with all four text fields empty.
    /// </summary>
    private static BrowserSetupStatus CreateStatus(BrowserKind browser, string displayName, bool ready) =>
        new(browser, displayName, ready, ready, ready, ready, "", "", "", "", ready);
}
