namespace DownloadManager.UI.Models;

/// <summary>
/// Stored as settings.json by SettingsService; a missing property keeps its default here.
/// </summary>
public sealed class AppSettings
{
    private static readonly string DownloadsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads");

    public string AutoStartFileTypes { get; set; } = string.Empty;
    public string ExcludedSites { get; set; } = string.Empty;
    public string ExcludedAddresses { get; set; } = string.Empty;
    public List<BrowserCaptureOption> BrowserCaptureOptions { get; set; } = [];
    /// <summary>
    /// "General" has no file types because it is the fallback that AddDownloadWindow and
    /// SettingsWindow look up by name.
    /// </summary>
    public List<DownloadCategorySetting> DownloadCategories { get; set; } =
    [
        CreateBuiltInCategory("General", string.Empty, DownloadsFolder),
        CreateBuiltInCategory("Compressed", "7Z ACE ARJ BZ2 GZ GZIP LZH R0* R1* RAR SEA SIT SITX TAR Z ZIP", Path.Combine(DownloadsFolder, "Compressed")),
        CreateBuiltInCategory("Documents", "PDF PPS PPT", Path.Combine(DownloadsFolder, "Documents")),
        CreateBuiltInCategory("Music", "AAC AIF M4A MP3 MPA OGG RA WAV WMA", Path.Combine(DownloadsFolder, "Music")),
        CreateBuiltInCategory("Programs", "APK BIN EXE IMG ISO MSI MSU", Path.Combine(DownloadsFolder, "Programs")),
        CreateBuiltInCategory("Video", "3GP ASF AVI M4V MKV MOV MP4 MPE MPEG MPG OGV QT RM RMVB WMV", Path.Combine(DownloadsFolder, "Video"))
    ];
    public bool LaunchOnStartup { get; set; }
    public bool CheckForUpdatesOnStartup { get; set; }
    public bool AutomaticallyInstallUpdates { get; set; }
    /// <summary>
    /// A blank address switches the licence check off, so the default names a server.
    /// </summary>
    public string LicenseServerUrl { get; set; } = "https://license.example.com";
    public string SkippedUpdateVersion { get; set; } = string.Empty;
    public long RemindForUpdateAtUtcEpoch { get; set; }
    public string UpdateFeedUrl { get; set; } = "https://updates.example/feed/latest.json";
    public bool MonitorIeBasedBrowsers { get; set; }
    public bool CaptureClipboardUrls { get; set; }
    public bool UseAdvancedBrowserIntegration { get; set; }
    public string DefaultDownloadFolder { get; set; } = DownloadsFolder;
    public bool ShowStartDownloadDialog { get; set; }
    public bool QueueOnlyWithoutStarting { get; set; }
    public bool ShowDownloadCompleteDialog { get; set; } = true;
    public bool StartDownloadingImmediatelyWhileDisplayingDialog { get; set; }
    public bool ShowQueueSelectionPanelOnDownloadLater { get; set; }
    public bool ShowQueueSelectionPanelOnBatchDownloads { get; set; }
    public bool IgnoreFileModificationTimeChangesOnResume { get; set; }
    /// <summary>
    /// Must match a SettingsWindow choice word for word; this is its only one.
    /// </summary>
    public string DuplicateDownloadAction { get; set; } = "Show a dialog and ask what to do.";
    public string ManualDownloadUserAgent { get; set; } = string.Empty;
    public string SelectedSaveToCategory { get; set; } = "General";
    public bool ChangeCategoryFolderOnLastSelected { get; set; }
    public bool SetFileCreationDateFromServer { get; set; }
    public string TemporaryDirectory { get; set; } = string.Empty;

    /// <summary>
    /// The lists are copied so that edits to the copy never reach this instance.
    /// </summary>
    public AppSettings Clone()
    {
        var copy = (AppSettings)MemberwiseClone();
        copy.BrowserCaptureOptions = BrowserCaptureOptions.ToList();
        copy.DownloadCategories = DownloadCategories.Select(item => item.Clone()).ToList();
        return copy;
    }

    private static DownloadCategorySetting CreateBuiltInCategory(string name, string fileTypes, string folder) =>
        new() { Name = name, FileTypes = fileTypes, DefaultFolder = folder, IsBuiltIn = true };
}
