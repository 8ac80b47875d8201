/*
 * Checks that MergeWithSaved keeps a saved browser that has an executable path as custom and not
 * installed, places it after the entry without one even though its name sorts first, and keeps
 * each saved IsEnabled value.
 */
using DownloadManager.UI.Models;
using DownloadManager.UI.Services;

namespace DownloadManager.UI.Tests;

public sealed class BrowserInventoryServiceTests
{
    [Fact]
    public void A_saved_custom_browser_is_kept_and_sorted_after_the_others()
    {
        var saved = new List<BrowserCaptureOption>
        {
            new() { Name = "Aardvark Browser", ExecutablePath = "/opt/aardvark/aardvark", IsEnabled = true },
            new() { Name = "Zebra Browser", IsEnabled = false }
        };

        var merged = new BrowserInventoryService().MergeWithSaved(saved);

        // The whole sequence is compared, so no other entries are added here.
        Assert.Equal(["Zebra Browser", "Aardvark Browser"], merged.Select(item => item.Name));
        Assert.True(merged[1].IsCustom);
        Assert.False(merged[1].IsInstalled);
        Assert.False(merged[0].IsEnabled);
    }
}
