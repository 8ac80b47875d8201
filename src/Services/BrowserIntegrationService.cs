/*
 * Checks and sets up the link between browser extensions and a native messaging host for the
 * current Windows user. GetSnapshot gathers, for each browser, whether its executable exists,
 * whether the host manifest file exists and the HKCU key points at it, whether a store URL is
 * saved, and whether a handshake time was recorded. BuildVerificationMessage turns that snapshot
 * into text. RegisterNativeHosts writes the manifests and registry keys those checks look for.
 * Store URLs are read from and saved to a JSON file under the per-user local app data folder,
 * beside a handshakes file that this class only reads.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DownloadManager.UI.Services;

public sealed class BrowserIntegrationService
{
    /// <summary>
    /// The registry key leaves and manifest file names below repeat this name as literals, so they
    /// must change together.
    /// </summary>
    private const string HostName = "com.downloadmanager.v2";

    public BrowserIntegrationSnapshot GetSnapshot()
    {
        var nativeHostPath = ResolveNativeHostExecutablePath();
        var storeListings = LoadStoreListings();
        var handshakes = LoadHandshakeSnapshot();

        var chrome = CreateStatus(
            BrowserKind.Chrome,
            "Google Chrome",
            ChromeExtensionId,
            nativeHostPath,
            ResolveBrowserExecutablePath(BrowserKind.Chrome),
            storeListings.ChromeStoreUrl,
            handshakes.Chrome);

        var edge = CreateStatus(
            BrowserKind.Edge,
            "Microsoft Edge",
            EdgeExtensionId,
            nativeHostPath,
            ResolveBrowserExecutablePath(BrowserKind.Edge),
            storeListings.EdgeStoreUrl,
            handshakes.Edge);

        var firefox = CreateStatus(
            BrowserKind.Firefox,
            "Mozilla Firefox",
            FirefoxExtensionId,
            nativeHostPath,
            ResolveBrowserExecutablePath(BrowserKind.Firefox),
            storeListings.FirefoxStoreUrl,
            handshakes.Firefox);

        // These paths are built from GetStateRoot the same way LoadStoreListings and
        // LoadHandshakeSnapshot build them.
        return new BrowserIntegrationSnapshot(
            nativeHostPath,
            Path.Combine(GetStateRoot(), "browser-store-listings.json"),
            Path.Combine(GetStateRoot(), "browser-handshakes.json"),
            storeListings,
            chrome,
            edge,
            firefox);
    }

    public BrowserStoreListings LoadStoreListings()
    {
        var path = Path.Combine(GetStateRoot(), "browser-store-listings.json");
        if (!File.Exists(path))
        {
            // With no file, only the Chrome URL gets a value; Edge and Firefox stay empty.
            return CreateDefaultStoreListings();
        }

        try
        {
            var json = File.ReadAllText(path);
            // A file containing the JSON literal null becomes empty listings, and the Chrome
            // default is then filled in. Malformed JSON falls to the catch.
            return ApplyDefaultStoreListings(JsonSerializer.Deserialize<BrowserStoreListings>(json) ?? new BrowserStoreListings(string.Empty, string.Empty, string.Empty));
        }
        catch
        {
            return CreateDefaultStoreListings();
        }
    }

    public void SaveStoreListings(BrowserStoreListings listings)
    {
        var path = Path.Combine(GetStateRoot(), "browser-store-listings.json");
        // The state root is created on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(ApplyDefaultStoreListings(listings), new JsonSerializerOptions
            {
                WriteIndented = true
            }));
    }

    private static BrowserStoreListings CreateDefaultStoreListings()
    {
        return new BrowserStoreListings(DefaultChromeStoreUrl, string.Empty, string.Empty);
    }

    /// <summary>
    /// Only the Chrome field is defaulted and trimmed. For example, an Edge URL of "  " is kept as
    /// is, and every IsNullOrWhiteSpace check treats it as unconfigured.
    /// </summary>
    private static BrowserStoreListings ApplyDefaultStoreListings(BrowserStoreListings listings)
    {
        return listings with
        {
            ChromeStoreUrl = string.IsNullOrWhiteSpace(listings.ChromeStoreUrl)
                ? DefaultChromeStoreUrl
                : listings.ChromeStoreUrl.Trim()
        };
    }

    public void RegisterNativeHosts()
    {
        // Throws before any manifest or key is written when none of the candidate executables
        // exists.
        var nativeHostPath = ResolveNativeHostExecutablePath()
            ?? throw new InvalidOperationException("Could not find dm_native_host.exe. Build the native host first.");

        // Chrome and Edge get the same origin list built from all Chromium extension IDs, so any
        // of those extensions can reach the host from either browser.
        WriteChromiumHostManifest(
            BrowserKind.Chrome,
            nativeHostPath,
            ChromiumExtensionIds,
            @"Software\Google\Chrome\NativeMessagingHosts\com.downloadmanager.v2");

        WriteChromiumHostManifest(
            BrowserKind.Edge,
            nativeHostPath,
            ChromiumExtensionIds,
            @"Software\Microsoft\Edge\NativeMessagingHosts\com.downloadmanager.v2");

        WriteFirefoxHostManifest(nativeHostPath);
    }

    public void OpenStoreInstallPage(BrowserKind browser)
    {
        var storeListings = LoadStoreListings();
        var url = browser switch
        {
            BrowserKind.Chrome => storeListings.ChromeStoreUrl,
            BrowserKind.Edge => storeListings.EdgeStoreUrl,
            BrowserKind.Firefox => storeListings.FirefoxStoreUrl,
            _ => string.Empty
        };

        // An unknown BrowserKind maps to an empty URL and lands here as well.
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException($"No install URL is configured yet for {browser}. Add the published store listing URL first.");
        }

        // UseShellExecute lets the shell open the URL in the default handler; without it the URL
        // would be treated as an executable path.
        var startInfo = new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }

    /// <summary>
    /// Fixed guidance text for each browser; an unknown BrowserKind gives an empty string.
    /// </summary>
    public string BuildInstructionText(BrowserKind browser)
    {
        return browser switch
        {
            BrowserKind.Chrome => "Register the native host, then open the Chrome Web Store listing and let the user click Add to Chrome. After installation, keep chrome://extensions available for troubleshooting or permission checks.",
            BrowserKind.Edge => "Register the native host, then open the Microsoft Edge Add-ons listing and let the user click Get. Edge does not allow silent consumer installation from a desktop app.",
            BrowserKind.Firefox => "Register the native host, then open the Firefox add-on listing and let the user install the extension from the browser UI.",
            _ => string.Empty
        };
    }

    public string BuildVerificationMessage(BrowserIntegrationSnapshot snapshot)
    {
        // One fully ready browser is enough for the success message.
        var readyBrowsers = new[] { snapshot.Chrome, snapshot.Edge, snapshot.Firefox }
            .Where(item => item.IsReady)
            .ToList();

        if (readyBrowsers.Count > 0)
        {
            return "Setup looks ready for " +
                   string.Join(", ", readyBrowsers.Select(item => item.DisplayName)) +
                   ". The extension handshake has been seen from that browser and the native bridge is registered.";
        }

        // Each reason is added only when all three browsers fail that check. If every check passes
        // for some browser but none passes all of them (for example, Chrome detected but Edge
        // handshaked), the list stays empty and the generic reason at the end is used.
        var reasons = new List<string>();
        if (new[] { snapshot.Chrome, snapshot.Edge, snapshot.Firefox }.All(item => !item.BrowserDetected))
        {
            reasons.Add("no supported browser was detected on this Windows profile");
        }

        if (new[] { snapshot.Chrome, snapshot.Edge, snapshot.Firefox }.All(item => !item.ExtensionInstallUrlConfigured))
        {
            reasons.Add("no browser store install URLs have been saved yet");
        }

        if (new[] { snapshot.Chrome, snapshot.Edge, snapshot.Firefox }.All(item => !item.NativeHostRegistered))
        {
            reasons.Add("the native host has not been registered yet");
        }

        if (new[] { snapshot.Chrome, snapshot.Edge, snapshot.Firefox }.All(item => !item.ExtensionConnected))
        {
            reasons.Add("no installed browser extension has completed a native-host handshake yet");
        }

        if (reasons.Count == 0)
        {
            reasons.Add("the browser extension still needs to be installed, enabled, and allowed to reach the native host");
        }

        return "Setup is not complete yet: " + string.Join("; ", reasons) + ".";
    }

    private BrowserHandshakeSnapshot LoadHandshakeSnapshot()
    {
        var path = Path.Combine(GetStateRoot(), "browser-handshakes.json");
        if (!File.Exists(path))
        {
            // A missing or unreadable file yields a default-constructed snapshot instead of an
            // exception.
            return new BrowserHandshakeSnapshot();
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<BrowserHandshakeSnapshot>(json) ?? new BrowserHandshakeSnapshot();
        }
        catch
        {
            return new BrowserHandshakeSnapshot();
        }
    }

    private BrowserSetupStatus CreateStatus(
        BrowserKind browser,
        string displayName,
        string extensionId,
        string? nativeHostPath,
        string? browserExecutable,
        string? storeUrl,
        BrowserExtensionHandshake handshake)
    {
        var manifestPath = GetManifestPath(browser);
        var manifestExists = File.Exists(manifestPath);
        var hostRegistryPath = GetNativeHostRegistryValue(browser);
        var storeConfigured = !string.IsNullOrWhiteSpace(storeUrl);
        var handshakeSeen = handshake.LastSeenUtcEpoch.HasValue;

        // Six conditions must all hold. The registry value must equal the current manifest path,
        // ignoring case, so a key that points at any other file counts as not ready.
        var isReady = !string.IsNullOrWhiteSpace(browserExecutable) &&
                      manifestExists &&
                      !string.IsNullOrWhiteSpace(nativeHostPath) &&
                      string.Equals(hostRegistryPath, manifestPath, StringComparison.OrdinalIgnoreCase) &&
                      storeConfigured &&
                      handshakeSeen;

        return new BrowserSetupStatus(
            browser,
            displayName,
            browserExecutable is not null,
            storeConfigured,
            manifestExists,
            handshakeSeen,
            extensionId,
            storeUrl ?? string.Empty,
            handshake.LastSeenUtcEpoch?.ToString() ?? string.Empty,
            browserExecutable,
            isReady);
    }

    private static void WriteChromiumHostManifest(BrowserKind browser, string nativeHostPath, string[] extensionIds, string registryPath)
    {
        var allowedOrigins = extensionIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => $"chrome-extension://{id}/")
            .ToArray();
        // With no usable IDs nothing is written, so any earlier manifest and key stay as they
        // were.
        if (allowedOrigins.Length == 0)
        {
            return;
        }

        var manifestPath = GetManifestPath(browser);
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);

        var manifest = new
        {
            name = HostName,
            description = "UA Downloader native messaging host",
            path = nativeHostPath,
            type = "stdio",
            allowed_origins = allowedOrigins
        };

        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        using var key = Registry.CurrentUser.CreateSubKey(registryPath);
        // The key's default (unnamed) value holds the manifest path; GetNativeHostRegistryValue
        // reads this same value back.
        key?.SetValue(string.Empty, manifestPath, RegistryValueKind.String);
    }

    private static void WriteFirefoxHostManifest(string nativeHostPath)
    {
        var manifestPath = GetManifestPath(BrowserKind.Firefox);
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);

        // The Firefox manifest lists extension IDs under allowed_extensions instead of origins.
        var manifest = new
        {
            name = HostName,
            description = "UA Downloader native messaging host",
            path = nativeHostPath,
            type = "stdio",
            allowed_extensions = new[] { FirefoxExtensionId }
        };

        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Mozilla\NativeMessagingHosts\com.downloadmanager.v2");
        key?.SetValue(string.Empty, manifestPath, RegistryValueKind.String);
    }

    private static string? GetNativeHostRegistryValue(BrowserKind browser)
    {
        var keyPath = browser switch
        {
            BrowserKind.Chrome => @"Software\Google\Chrome\NativeMessagingHosts\com.downloadmanager.v2",
            BrowserKind.Edge => @"Software\Microsoft\Edge\NativeMessagingHosts\com.downloadmanager.v2",
            BrowserKind.Firefox => @"Software\Mozilla\NativeMessagingHosts\com.downloadmanager.v2",
            _ => throw new ArgumentOutOfRangeException(nameof(browser))
        };

        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        // Null when the key or value is missing or the value is not a string, which makes the path
        // comparison in CreateStatus fail.
        return key?.GetValue(string.Empty) as string;
    }

    private static string GetManifestPath(BrowserKind browser)
    {
        // Manifests live in per-browser subfolders of native-host under the state root.
        var directory = Path.Combine(GetStateRoot(), "native-host");
        return browser switch
        {
            BrowserKind.Chrome => Path.Combine(directory, "chrome", "com.downloadmanager.v2.json"),
            BrowserKind.Edge => Path.Combine(directory, "edge", "com.downloadmanager.v2.json"),
            BrowserKind.Firefox => Path.Combine(directory, "firefox", "com.downloadmanager.v2.json"),
            _ => throw new ArgumentOutOfRangeException(nameof(browser))
        };
    }

    private static string GetStateRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DownloadManagerV2");
    }

    private static string? ResolveNativeHostExecutablePath()
    {
        var workspaceRoot = FindWorkspaceRoot(AppContext.BaseDirectory);
        // Tried in order: beside the running app, then the debug build output, then the release
        // build output. The first file that exists wins, and null means none do.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "dm_native_host.exe"),
            Path.Combine(workspaceRoot, "build", "windows-msvc-debug", "apps", "native-host", "Debug", "dm_native_host.exe"),
            Path.Combine(workspaceRoot, "build", "windows-msvc-release", "apps", "native-host", "Release", "dm_native_host.exe")
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Walks up from startPath to the first folder holding both CMakeLists.txt and a browser
    /// subfolder. If none is found it falls back to the app base folder, so the build-output
    /// candidates are looked for beneath it.
    /// </summary>
    private static string FindWorkspaceRoot(string startPath)
    {
        var directory = new DirectoryInfo(startPath);
        while (directory is not null)
        {
            var cmakePath = Path.Combine(directory.FullName, "CMakeLists.txt");
            var browserPath = Path.Combine(directory.FullName, "browser");

            if (File.Exists(cmakePath) && Directory.Exists(browserPath))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        return AppContext.BaseDirectory;
    }

    private static string? ResolveBrowserExecutablePath(BrowserKind browser)
    {
        // Only these fixed Program Files locations are checked; a browser installed anywhere else
        // returns null and counts as not detected.
        var candidates = browser switch
        {
            BrowserKind.Chrome => new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe")
            },
            BrowserKind.Edge => new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe")
            },
            BrowserKind.Firefox => new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox", "firefox.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mozilla Firefox", "firefox.exe")
            },
            _ => Array.Empty<string>()
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Every ID here becomes an allowed origin in both Chromium manifests; the order only sets the
    /// order of the origins.
    /// </summary>
    private static readonly string[] ChromiumExtensionIds =
    [
        SideloadExtensionId,
        ChromeExtensionId,
        AltStoreExtensionId,
        EdgeExtensionId
    ];
    private const string ChromeExtensionId = "<chrome-extension-id>";
    private const string AltStoreExtensionId = "<alt-store-extension-id>";
    private const string EdgeExtensionId = "<edge-extension-id>";
    private const string SideloadExtensionId = "<sideload-extension-id>";
    private const string FirefoxExtensionId = "downloadmanager-v2@local";
    /// <summary>
    /// The Chrome store URL used whenever none is saved, built from the Chrome extension ID
    /// constant.
    /// </summary>
    private const string DefaultChromeStoreUrl = "https://chromewebstore.google.com/detail/" + ChromeExtensionId;
}
