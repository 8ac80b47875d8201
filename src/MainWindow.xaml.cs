using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DownloadManager.UI.Models;
using DownloadManager.UI.Services;

namespace DownloadManager.UI;

/// <summary>
/// Lists the service's downloads and starts every other window: adding, settings, browser setup
/// and each download's progress.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// AddDownloadAsync compares these texts by exact string equality with
    /// DuplicateDownloadDecisionWindow.Decision, so they must match what that window reports. Any
    /// other value, including none, cancels the add.
    /// </summary>
    private const string NumberedDecision = "Add the duplicate with a numbered file name";
    private const string OverwriteDecision = "Add the duplicate and overwrite the existing file";
    private const string ResumeExistingDecision = "If existing file is complete, show download complete dialog; otherwise resume it.";

    private readonly ServiceClient _serviceClient = new();
    private readonly SettingsService _settingsService = new();
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _refreshInProgress;

    /// <summary>
    /// Other windows save settings.json too, so no copy is kept here: each use loads the file.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        CaptureDiagnosticsListBox.ItemsSource = CaptureDiagnostics.Entries;
        _refreshTimer.Tick += RefreshTimer_Tick;
        Loaded += MainWindow_Loaded;
        // Stopping on Closing keeps later ticks from refreshing a grid whose window is going away.
        Closing += (sender, e) => _refreshTimer.Stop();
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The timer starts before the first refresh finishes. A tick that lands meanwhile is
        // dropped by the guard in RefreshAsync.
        _refreshTimer.Start();
        await RefreshAsync();
    }

    private async void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A request can outlast the one-second tick while the service starts; overlapping ticks
        // are dropped rather than queued.
        if (_refreshInProgress)
        {
            return;
        }

        // The flag needs no lock, since DispatcherTimer ticks and the await continuations all run
        // on the UI thread.
        _refreshInProgress = true;
        try
        {
            var downloads = await _serviceClient.ListDownloadsAsync();
            // The list is replaced on every refresh, so the selection is carried over by id.
            var selectedId = SelectedDownload?.Id;
            DownloadsGrid.ItemsSource = downloads;
            // If nothing was selected, or the selected download is no longer listed, the selection
            // becomes null.
            DownloadsGrid.SelectedItem = downloads.FirstOrDefault(item => item.Id == selectedId);
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // On failure the previous list stays in the grid, and only the status text changes.
            StatusText.Text = "Could not refresh the download list: " + ex.Message;
        }
        finally
        {
            _refreshInProgress = false;
        }
    }

    private DownloadItemViewModel? SelectedDownload => DownloadsGrid.SelectedItem as DownloadItemViewModel;

    private void DownloadsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedDownload is { } item)
        {
            OpenProgressWindow(item.Id);
        }
    }

    private async void AddUrl_Click(object sender, RoutedEventArgs e)
    {
        await AddDownloadAsync(string.Empty, string.Empty);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDownload is not { } item)
        {
            return;
        }

        // Yes deletes the file as well, No removes only the list entry, and Cancel does nothing.
        var answer = MessageBox.Show(this, $"Delete \"{item.FileName}\" from the list.\n\nDelete the downloaded file from disk too?", "Delete", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel)
        {
            return;
        }

        await RunServiceActionAsync("delete", () => _serviceClient.DeleteDownloadAsync(item.Id, answer == MessageBoxResult.Yes));
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // The licence gate is only reached when a download is selected, so clicking with no
        // selection never prompts.
        if (SelectedDownload is { } item && await EnsureEntitledAsync())
        {
            await RunServiceActionAsync("retry", () => _serviceClient.RetryDownloadAsync(item.Id));
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // SettingsWindow saves on Apply and OK itself, so its result is not kept.
        new SettingsWindow(_settingsService.Load()) { Owner = this }.ShowDialog();
    }

    private void BrowserSetup_Click(object sender, RoutedEventArgs e)
    {
        var integration = new BrowserIntegrationService();
        try
        {
            // A registration failure is shown, but setup goes on, so the snapshot below still
            // reports the current state.
            integration.RegisterNativeHosts();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Browser setup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        var snapshot = integration.GetSnapshot();
        var message = integration.BuildVerificationMessage(snapshot);
        // Not fully ready means no browser is ready, so the first detected one is the next to set
        // up.
        var browser = new[] { snapshot.Chrome, snapshot.Edge, snapshot.Firefox }.FirstOrDefault(item => item.BrowserDetected);
        if (snapshot.IsFullyReady || browser is null)
        {
            MessageBox.Show(this, message, "Browser setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = MessageBox.Show(
            this,
            $"{message}\n\n{integration.BuildInstructionText(browser.Browser)}\n\nOpen the store page for {browser.DisplayName} now?",
            "Browser setup",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            integration.OpenStoreInstallPage(browser.Browser);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Browser setup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The one add flow for the Add URL button, browser captures and a command-line URL.
    /// </summary>
    public async Task AddDownloadAsync(string url, string fileName)
    {
        var settings = _settingsService.Load();
        var dialog = new AddDownloadWindow(settings.DownloadCategories) { Owner = this };
        dialog.Populate(url, fileName, settings.DefaultDownloadFolder);
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Categories are saved before anything else. Edits made in the dialog therefore
            // persist even when the duplicate prompt cancels or the service refuses the download.
            SaveCategories(dialog);
            var downloadUrl = dialog.DownloadUrl;
            // Torrents skip the duplicate check and always count as started, so they always pass
            // the licence gate. A magnet link is sent trimmed, and a torrent file path is trimmed
            // of whitespace and quotes. The unused argument is empty.
            if (TorrentInput.IsTorrent(downloadUrl))
            {
                if (await EnsureEntitledAsync())
                {
                    ShowEnqueueResult(await _serviceClient.EnqueueTorrentAsync(
                        TorrentInput.IsMagnet(downloadUrl) ? downloadUrl.Trim() : string.Empty,
                        TorrentInput.IsTorrentFile(downloadUrl) ? downloadUrl.Trim().Trim('"') : string.Empty,
                        dialog.OutputPath), started: true);
                }

                return;
            }

            var downloads = await _serviceClient.ListDownloadsAsync();
            // A duplicate is any listed download with the same URL, ignoring case, whatever its
            // folder or file name.
            var existing = downloads.FirstOrDefault(item => string.Equals(item.Url, downloadUrl, StringComparison.OrdinalIgnoreCase));
            var targetFileName = dialog.FileName;
            if (existing is not null)
            {
                var decisionWindow = new DuplicateDownloadDecisionWindow { Owner = this };
                decisionWindow.ShowDialog();
                switch (decisionWindow.Decision)
                {
                    case NumberedDecision:
                        targetFileName = FindFreeNumberedFileName(downloads, dialog.OutputPath, targetFileName);
                        break;
                    case OverwriteDecision:
                        // Overwrite keeps the file name from the dialog unchanged.
                        break;
                    case ResumeExistingDecision:
                        await ResumeExistingAsync(existing);
                        return;
                    default:
                        return;
                }
            }

            // A download that is only queued skips the licence gate. Only starting one now needs
            // entitlement.
            if (dialog.StartImmediately && !await EnsureEntitledAsync())
            {
                return;
            }

            ShowEnqueueResult(
                await _serviceClient.EnqueueDownloadAsync(downloadUrl, dialog.OutputPath, targetFileName, dialog.ExpectedChecksum, startImmediately: dialog.StartImmediately),
                dialog.StartImmediately);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not add the download.\n\n" + ex.Message, "Add Download", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The dialog edits clones of the categories, so they are read back here; the chosen folder
    /// becomes the category's folder when the dialog, the category or the settings ask for it.
    /// The file is loaded again, since a progress window may have saved while the dialog was open.
    /// </summary>
    private void SaveCategories(AddDownloadWindow dialog)
    {
        var settings = _settingsService.Load();
        settings.DownloadCategories = dialog.Categories.ToList();
        var category = settings.DownloadCategories.FirstOrDefault(item => string.Equals(item.Name, dialog.SelectedCategoryName, StringComparison.OrdinalIgnoreCase));
        // If no category has the selected name, the categories are still saved but no folder
        // changes.
        if (category is not null
            && (dialog.RememberPathForCategory || category.RememberLastSavePath || settings.ChangeCategoryFolderOnLastSelected))
        {
            category.DefaultFolder = dialog.OutputPath;
        }

        _settingsService.Save(settings);
    }

    private async Task ResumeExistingAsync(DownloadItemViewModel existing)
    {
        if (string.Equals(existing.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            var completeWindow = new DownloadCompleteWindow(existing) { Owner = this };
            completeWindow.ShowDialog();
            if (completeWindow.DontShowAgain)
            {
                var settings = _settingsService.Load();
                settings.ShowDownloadCompleteDialog = false;
                _settingsService.Save(settings);
            }

            return;
        }

        if (!await EnsureEntitledAsync())
        {
            return;
        }

        // A progress window opens only when the service reports that the resume succeeded.
        if (await _serviceClient.ResumeDownloadAsync(existing.Id))
        {
            OpenProgressWindow(existing.Id);
        }
        else
        {
            MessageBox.Show(this, "The download service could not resume the download.", "Add Download", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The first "name (n).ext" that neither a listed download in that folder nor a file on disk
    /// already uses.
    /// </summary>
    private static string FindFreeNumberedFileName(IReadOnlyList<DownloadItemViewModel> downloads, string folder, string fileName)
    {
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // The loop has no upper bound and starts at 1 even if the name already ends in "(n)". For
        // example, "report.pdf" becomes "report (1).pdf", then "report (2).pdf".
        for (var number = 1; ; number++)
        {
            var candidate = $"{baseName} ({number}){extension}";
            var candidatePath = Path.Combine(folder, candidate);
            // Listed downloads are compared by full path, ignoring case, so a listed download in
            // another folder does not block a name.
            var listed = downloads.Any(item => string.Equals(Path.Combine(item.OutputPath, item.FileName), candidatePath, StringComparison.OrdinalIgnoreCase));
            if (!listed && !File.Exists(candidatePath))
            {
                return candidate;
            }
        }
    }

    private void ShowEnqueueResult(EnqueueDownloadResult result, bool started)
    {
        // result.Id is only used when Ok is true.
        if (!result.Ok)
        {
            MessageBox.Show(this, "The download service refused the download.\n\n" + result.Error, "Add Download", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Queued-only downloads get no progress window.
        if (started)
        {
            OpenProgressWindow(result.Id);
        }
    }

    /// <summary>
    /// A download already shown in a progress window gets no second one.
    /// </summary>
    private static void OpenProgressWindow(string downloadId)
    {
        if (!DownloadCompletionCoordinator.IsOwnedByProgressWindow(downloadId))
        {
            new DownloadProgressWindow(downloadId).Show();
        }
    }

    /// <summary>
    /// Whatever starts or resumes a transfer passes the licence gate first.
    /// </summary>
    private Task<bool> EnsureEntitledAsync() =>
        new LicensingService().EnsureEntitledAsync(this, _settingsService.Load().LicenseServerUrl);

    private async Task RunServiceActionAsync(string action, Func<Task<bool>> request)
    {
        try
        {
            // A false result shows a warning but still refreshes the list. An exception skips the
            // refresh.
            if (!await request())
            {
                MessageBox.Show(this, $"The download service could not {action} the download.", "Downloads", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not {action} the download.\n\n" + ex.Message, "Downloads", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
