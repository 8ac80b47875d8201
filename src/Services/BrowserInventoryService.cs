/*
 * Finds which browsers are installed on this machine and combines that list with the user's saved
 * browser choices. GetInstalledBrowsers checks a fixed set of executable paths. MergeWithSaved
 * then overlays the saved settings on that result and appends saved entries that were not
 * detected. The returned list puts detected browsers before custom ones.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using DownloadManager.UI.Models;
using Microsoft.Win32;

namespace DownloadManager.UI.Services;

public sealed class BrowserInventoryService
{
    /// <summary>
    /// Builds one entry per known browser from a fixed path under Program Files, Program Files
    /// (x86) or the Windows folder, with capture enabled by default.
    /// </summary>
    public IReadOnlyList<BrowserCaptureOption> GetInstalledBrowsers()
    {
        var browsers = new List<BrowserCaptureOption>
        {
            Create("Brave Browser", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraveSoftware", "Brave-Browser", "Application", "brave.exe")),
            Create("Google Chrome", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe")),
            Create("Internet Explorer", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer", "iexplore.exe")),
            Create("Microsoft Edge", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe")),
            Create("Microsoft Edge Legacy", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps", "Microsoft.MicrosoftEdge_8wekyb3d8bbwe", "MicrosoftEdge.exe")),
            Create("Mozilla Firefox", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox", "firefox.exe")),
            Create("Opera", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Opera", "launcher.exe")),
            Create("Opera GX", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Opera GX", "launcher.exe"))
        };
        // A browser counts as installed only when its expected executable exists, so an install in
        // another folder is not found here.
        return browsers.Where(item => item.IsInstalled).ToList();
    }

    public IReadOnlyList<BrowserCaptureOption> MergeWithSaved(IReadOnlyList<BrowserCaptureOption> saved)
    {
        // Names are matched case-insensitively, so a saved "google chrome" updates the detected
        // "Google Chrome" entry instead of adding a second one.
        var installed = GetInstalledBrowsers().ToDictionary(item => item.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var item in saved)
        {
            if (installed.TryGetValue(item.Name, out var known))
            {
                // For a detected browser, the saved enabled flag wins, and a non-blank saved path
                // replaces the probed path.
                known.IsEnabled = item.IsEnabled;
                if (!string.IsNullOrWhiteSpace(item.ExecutablePath)) known.ExecutablePath = item.ExecutablePath;
            }
            else
            {
                // A saved browser that was not detected is kept. It counts as installed only if
                // its saved path exists, and it is marked custom whenever it has a path.
                installed[item.Name] = new BrowserCaptureOption { Name = item.Name, ExecutablePath = item.ExecutablePath, IsEnabled = item.IsEnabled, IsInstalled = File.Exists(item.ExecutablePath), IsCustom = item.IsCustom || !string.IsNullOrWhiteSpace(item.ExecutablePath) };
            }
        }
        // False sorts before true, so built-in entries come first, then custom ones, each group
        // ordered by name.
        return installed.Values.OrderBy(item => item.IsCustom).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static BrowserCaptureOption Create(string name, string path) => new() { Name = name, ExecutablePath = path, IsEnabled = true, IsInstalled = File.Exists(path) };
}
