/*
 * Shows live progress for one download, identified by an id, by polling the shared service on a
 * 250 ms UI-thread timer. Each tick runs RefreshAsync, which lists all downloads, picks the
 * matching one and hands it to ApplyDownload. ApplyDownload fills the text fields, progress bar,
 * speed graph, connection grid and segment strip. RefreshAsync then retries any failed speed-limit
 * push and passes the item to HandleCompletionAsync, which runs once on completion: it shows the
 * completion dialog or runs the hang-up, power and exit actions, then closes the window. Option
 * controls are mirrored in private fields, and a suppression flag keeps programmatic control
 * updates from re-entering the change handlers.
 */
using DownloadManager.UI.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;

namespace DownloadManager.UI;

/// <summary>
/// Progress window for a single download. Refreshes all fields from the shared service every 250 ms while open.
/// </summary>
public partial class DownloadProgressWindow
{
    /// <summary>
    /// Matched against each listed download in RefreshAsync and passed to every pause, resume,
    /// cancel and speed-limit call.
    /// </summary>
    private readonly String _downloadId;
    private readonly ServiceClient _serviceClient = new ServiceClient();
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its handler can touch controls directly; it is
    /// started on Loaded and stopped on completion or close.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new DispatcherTimer();

    /// <summary>
    /// Reentrancy guard: a tick can arrive while an earlier refresh is still awaiting the service,
    /// and that later call then returns at once instead of overlapping.
    /// </summary>
    private Boolean _refreshInProgress;
    private Boolean _detailsVisible = true;
    /// <summary>
    /// Phase of the last SetProgress call, so a switch between download percent and finalize
    /// percent snaps the bar instead of tweening across phases.
    /// </summary>
    private Boolean _finalizingProgress;
    /// <summary>
    /// Set once completion is handled; blocks a second dialog or second run of actions and stops
    /// the Deactivated handler from minimizing.
    /// </summary>
    private Boolean _completionDialogShown;
    /// <summary>
    /// Raised while SyncOptionControls writes the controls, so the Changed handlers ignore those
    /// programmatic changes.
    /// </summary>
    private Boolean _suppressOptionEvents;
    private Boolean _useSpeedLimiter;
    /// <summary>
    /// Set when a speed-limit push throws; RefreshAsync retries the push on each tick while it
    /// stays set.
    /// </summary>
    private Boolean _speedLimiterPending;
    /// <summary>
    /// Kilobytes per second; set to 0 when the text box holds anything that is not a non-negative
    /// integer.
    /// </summary>
    private Int32 _maxSpeedKilobytesPerSecond;
    private Boolean _rememberSpeedLimiter;
    private Boolean _showDownloadCompleteDialog;
    private Boolean _hangUpModemWhenDone;
    private Boolean _exitManagerWhenDone;
    private Boolean _turnOffComputerWhenDone;
    private Boolean _forceProcessesToTerminate;
    /// <summary>
    /// Either the service's last status or the optimistic one set by ApplyTransientStatus;
    /// PauseResume_Click reads it to choose the direction.
    /// </summary>
    private String _currentStatus = String.Empty;
    /// <summary>
    /// Both collections are reconciled in place each tick instead of being replaced, so the bound
    /// controls keep their existing items.
    /// </summary>
    private readonly ObservableCollection<SegmentStripItem> _segmentStrips = new ObservableCollection<SegmentStripItem>();
    private readonly ObservableCollection<ConnectionRow> _connectionRows = new ObservableCollection<ConnectionRow>();
    private readonly TransferPresentation _presentation = new TransferPresentation();
    private readonly SpeedHistory _speedHistory = new SpeedHistory();
    private readonly SettingsService _settingsService = new SettingsService();
    /// <summary>
    /// Replaced by Load here in the constructor and again in HandleCompletionAsync before saving.
    /// </summary>
    private Models.AppSettings _settings = new Models.AppSettings();

    /// <summary>
    /// InitializeComponent must run before any named control is used, and settings are loaded
    /// before the dialog flag is read; the Register call is paired with Unregister in the Closing
    /// handler.
    /// </summary>
    public DownloadProgressWindow(String downloadId)
    {
        _downloadId = downloadId;
        InitializeComponent();
        _settings = _settingsService.Load();
        _showDownloadCompleteDialog = _settings.ShowDownloadCompleteDialog;
        DownloadCompletionCoordinator.Register(_downloadId);
        SegmentStripItemsControl.ItemsSource = _segmentStrips;
        ConnectionsGrid.ItemsSource = _connectionRows;
        Loaded += DownloadProgressWindow_Loaded;
        Closing += DownloadProgressWindow_Closing;
        Deactivated += DownloadProgressWindow_Deactivated;

        // The timer is configured here but only started on Loaded, so no tick touches the controls
        // before the window has loaded.
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
        _refreshTimer.Tick += RefreshTimer_Tick;
    }

    /// <summary>
    /// Controls are synced before the timer starts, and the immediate refresh fills the window
    /// without waiting 250 ms for the first tick.
    /// </summary>
    private async void DownloadProgressWindow_Loaded(Object sender, RoutedEventArgs e)
    {
        SyncOptionControls();
        _refreshTimer.Start();
        await RefreshAsync();
    }

    /// <summary>
    /// Stopping the timer here means no tick queries the service after the window starts closing.
    /// </summary>
    private void DownloadProgressWindow_Closing(Object sender, System.ComponentModel.CancelEventArgs e)
    {
        _refreshTimer.Stop();
        DownloadCompletionCoordinator.Unregister(_downloadId);
    }

    /// <summary>
    /// Minimizes the window when it loses focus, but only if it is in the normal state, completion
    /// has not been handled, and no owned window such as the completion dialog is visible.
    /// </summary>
    private void DownloadProgressWindow_Deactivated(Object sender, EventArgs e)
    {
        if (_completionDialogShown || WindowState != WindowState.Normal)
        {
            return;
        }

        foreach (Window owned in OwnedWindows)
        {
            if (owned.IsVisible)
            {
                return;
            }
        }

        WindowState = WindowState.Minimized;
    }

    private async void RefreshTimer_Tick(Object sender, EventArgs e)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Any exception, including one from ApplyDownload or HandleCompletionAsync, lands in the catch
    /// block, and the next tick simply tries again; the finally block clears the guard on every
    /// path, including the early return.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshInProgress)
        {
            return;
        }

        _refreshInProgress = true;

        try
        {
            // The whole list is fetched each tick and filtered locally by exact id match.
            var downloads = await _serviceClient.ListDownloadsAsync();
            var item = downloads.FirstOrDefault(download => download.Id == _downloadId);

            // The timer keeps running here, so if the id shows up in a later listing, the next
            // tick fills the window again.
            if (item == null)
            {
                StatusText.Text = "Download is no longer available in the queue.";
                PauseResumeButton.IsEnabled = false;
                return;
            }

            ApplyDownload(item);
            // Retry of an earlier failed limiter push; it runs after ApplyDownload so the display
            // is already current even if the push fails again.
            if (_speedLimiterPending)
            {
                await PushSpeedLimiterAsync();
            }

            await HandleCompletionAsync(item);
        }
        catch (Exception ex)
        {
            // Resetting the presentation keeps a stale speed from being shown after the connection
            // comes back.
            _presentation.Reset();
            TransferRateText.Text = "—";
            TimeLeftText.Text = "Reconnecting…";
            StatusText.Text = "Could not refresh download status: " + ex.Message;
        }
        finally
        {
            _refreshInProgress = false;
        }
    }

    /// <summary>
    /// Maps one service snapshot onto every displayed control; the progress area picks one of three
    /// phases, checked in this order: finalize work known (FinalizeTotal &gt; 0), merging, or plain
    /// byte progress.
    /// </summary>
    private void ApplyDownload(Models.DownloadItemViewModel item)
    {
        _currentStatus = item.Status;

        Title = item.FileName + " - UA Downloader";
        WindowTitleText.Text = item.FileName;
        UrlText.Text = item.Url;
        StatusText.Text = BuildStatusText(item);
        FileSizeText.Text = item.TotalBytes > 0 ? FormatSize(item.TotalBytes) : "Unknown";
        // Example: 524288 of 1048576 bytes gives "512 KB (50.0%)"; with an unknown total only the
        // byte count is shown.
        DownloadedText.Text = item.TotalBytes > 0
            ? String.Format("{0} ({1:0.0}%)", FormatSize(item.DownloadedBytes), item.DownloadedBytes * 100.0 / Math.Max(1L, item.TotalBytes))
            : FormatSize(item.DownloadedBytes);

        // True only in the plain downloading phase, that is, status Downloading, not merging and
        // no finalize work; the presentation receives this flag, and it also drives the waiting
        // message below.
        Boolean speedStale = String.Equals(item.Status, "Downloading", StringComparison.OrdinalIgnoreCase)
            && !IsMerging(item) && item.FinalizeTotal <= 0;
        // The time is passed in seconds, taken from the monotonic Stopwatch counter divided by its
        // frequency.
        Double presented = _presentation.Update(
            item.DownloadedBytes, item.SpeedBytesPerSecond, speedStale, Stopwatch.GetTimestamp() / (Double)Stopwatch.Frequency);
        // The thresholds are 1024 and 1024 × 1024, so 1572864 shows as "1.50 MB/sec", 2048 as
        // "2.00 KB/sec" and 500 as "500 B/sec".
        TransferRateText.Text = presented >= 1048576 ? String.Format("{0:0.00} MB/sec", presented / 1048576.0)
            : presented >= 1024 ? String.Format("{0:0.00} KB/sec", presented / 1024.0)
            : String.Format("{0:0} B/sec", presented);
        if (speedStale && presented < 1 && String.IsNullOrWhiteSpace(item.FailureReason))
        {
            StatusText.Text = "Waiting for data from the server…";
        }
        TimeLeftText.Text = BuildTimeLeftText(item, presented);
        // SafeResume is a nullable flag, and null (not yet known) shows "Checking…".
        ResumeCapabilityText.Text = item.SafeResume == true ? "Yes (file identity verified)"
            : item.SafeResume == false ? "Restart required (server cannot confirm safe resume)" : "Checking…";
        // Finalize and merge are tested before the status, so a Downloading item whose bytes are
        // all in reads "Finalizing"; these status tests are case-sensitive, and a status that
        // differs only in case falls through to its raw text.
        PhaseText.Text = item.FinalizeTotal > 0 || IsMerging(item) ? "Finalizing"
            : item.Status == "Starting" ? "Connecting"
            : item.Status == "Downloading" ? (presented < 1 ? "Waiting" : "Live")
            : item.Status == "Completed" ? "Complete"
            : item.Status == "Paused" ? "Paused"
            : item.Status == "Failed" ? "Failed"
            : item.Status;
        // The graph gets the service's reported speed during plain downloading and zero in every
        // other phase, not the presented value.
        UpdateSpeedHistory(speedStale ? item.SpeedBytesPerSecond : 0);

        // An unknown or zero total gives 0; otherwise the result is clamped to 0–100 so an
        // overshoot cannot push the bar past full.
        double progress = item.TotalBytes > 0
            ? Math.Clamp(item.DownloadedBytes * 100.0 / Math.Max(1L, item.TotalBytes), 0, 100)
            : 0;

        // Example: FinalizeDone 3 of FinalizeTotal 4 gives 75, drawn through SetProgress in the
        // finalizing phase and shown as "Finalizing 75%".
        if (item.FinalizeTotal > 0)
        {
            // Verification/assembly phase has known work
            double overall = Math.Clamp(item.FinalizeDone * 100.0 / Math.Max(1L, item.FinalizeTotal), 0, 100);
            DownloadProgressBar.IsIndeterminate = false;
            SetProgress(overall, true);
            ProgressSummaryText.Text = $"Finalizing {overall:0}%";
            SegmentsStatusText.Text = "Assembling and verifying the downloaded file";
        }
        else if (IsMerging(item))
        {
            // Merging has no measurable work, so the bar goes indeterminate, and SetProgress is
            // not called; the bar's value stays where it was.
            DownloadProgressBar.IsIndeterminate = true;
            ProgressSummaryText.Text = "Merging...";
            SegmentsStatusText.Text = "Joining downloaded parts into the final file";
        }
        else
        {
            DownloadProgressBar.IsIndeterminate = false;
            SetProgress(progress, false);
            ProgressSummaryText.Text = $"{progress:0.0}%";
        }

        // The limiter tab mirrors the main rate text computed above.
        LimiterTransferRateText.Text = TransferRateText.Text;
        // Null path parts become empty strings, so the text shows whichever part is present
        // instead of Combine throwing.
        SaveToText.Text = System.IO.Path.Combine(item.OutputPath ?? String.Empty, item.FileName ?? String.Empty);

        PauseResumeButton.Content = IsPaused(item.Status) ? "Resume" : "Pause";
        // Disabled for Completed, Cancelled and Failed; Paused keeps it enabled so the button can
        // resume.
        PauseResumeButton.IsEnabled = !IsTerminal(item.Status);

        UpdateConnectionRows(item);
        UpdateSegmentStrip(item);
        // While finalizing or merging, the message set above is kept instead of the chunk count.
        if (item.FinalizeTotal <= 0 && !IsMerging(item))
        {
            // Example: ConnectionCount 0 reads "Waiting for 1 connection", and 4 reads "Waiting
            // for 4 connections"; with segments it reads, for example, "6 chunks · up to 4
            // connections".
            SegmentsStatusText.Text = item.Segments.Count > 0
                ? $"{item.Segments.Count} chunks · up to {Math.Max(1, item.ConnectionCount)} connections"
                : $"Waiting for {Math.Max(1, item.ConnectionCount)} connection{(Math.Max(1, item.ConnectionCount) == 1 ? String.Empty : "s")}";
        }
    }

    /// <summary>
    /// Detects the state where the service still reports Downloading but every byte of a known
    /// total has arrived, which this window treats as the merge phase.
    /// </summary>
    private static Boolean IsMerging(Models.DownloadItemViewModel item)
    {
        return String.Equals(item.Status, "Downloading", StringComparison.OrdinalIgnoreCase)
            && item.TotalBytes > 0
            && item.DownloadedBytes >= item.TotalBytes;
    }

    /// <summary>
    /// Runs its body at most once per window. The timer is stopped first so polling ends before the
    /// modal dialog or the completion actions.
    /// </summary>
    private async Task HandleCompletionAsync(Models.DownloadItemViewModel item)
    {
        if (_completionDialogShown || !String.Equals(item.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _completionDialogShown = true;
        _refreshTimer.Stop();

        // When the dialog is shown, the completion actions are not run here; they run only when
        // the dialog option is off, which is also the only case where their checkboxes are
        // enabled.
        if (_showDownloadCompleteDialog)
        {
            var completeWindow = new DownloadCompleteWindow(item) { Owner = this };
            completeWindow.ShowDialog();
            // Only the saved settings change here; _showDownloadCompleteDialog keeps its value, so
            // the check below still skips the actions after the dialog.
            if (completeWindow.DontShowAgain)
            {
                // Loaded again, so settings saved elsewhere while this download ran are kept.
                _settings = _settingsService.Load();
                _settings.ShowDownloadCompleteDialog = false;
                try
                {
                    _settingsService.Save(_settings);
                }
                catch
                {
                    // Preference may not persist.
                }
            }
        }

        if (!_showDownloadCompleteDialog)
        {
            ExecuteCompletionActions(item);
        }

        // Close is queued on the dispatcher instead of being called inside the running refresh;
        // the Closing handler then unregisters the download.
        await Dispatcher.InvokeAsync(Close);
    }

    /// <summary>
    /// Chooses resume or pause from the current status, requires an entitlement check before
    /// resuming, shows the new state optimistically, calls the service, then refreshes to the real
    /// state.
    /// </summary>
    private async void PauseResume_Click(Object sender, RoutedEventArgs e)
    {
        try
        {
            // Any status other than Paused (compared case-insensitively) makes this click a pause.
            Boolean resume = IsPaused(_currentStatus);
            if (resume && !await new Services.LicensingService().EnsureEntitledAsync(this, _settings.LicenseServerUrl))
            {
                return;
            }

            // Shown before the service call so the button and status react at once; the refresh
            // that follows replaces it with the service's own status.
            ApplyTransientStatus(resume ? "Starting" : "Paused");

            await (resume
                ? _serviceClient.ResumeDownloadAsync(_downloadId)
                : _serviceClient.PauseDownloadAsync(_downloadId));

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // Refreshing before the message box brings the display back in line with the service
            // after the optimistic change.
            await RefreshAsync();
            MessageBox.Show(this, "Could not update the download state.\n\n" + ex.Message, "Download Progress",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The window closes only when the service returns true; a false result leaves it open and
    /// polling, with no message.
    /// </summary>
    private async void Cancel_Click(Object sender, RoutedEventArgs e)
    {
        try
        {
            Boolean ok = await _serviceClient.CancelDownloadAsync(_downloadId);

            if (ok)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not cancel the download.\n\n" + ex.Message, "Download Progress",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ToggleDetails_Click(Object sender, RoutedEventArgs e)
    {
        _detailsVisible = !_detailsVisible;
        ConnectionsPanel.Visibility = _detailsVisible ? Visibility.Visible : Visibility.Collapsed;
        ToggleDetailsButton.Content = _detailsVisible ? "Hide details" : "Show details";
    }

    /// <summary>
    /// Phase text takes priority over the service text, in the same finalize-then-merge order used
    /// by ApplyDownload.
    /// </summary>
    private static String BuildStatusText(Models.DownloadItemViewModel item)
    {
        if (item.FinalizeTotal > 0)
        {
            return "Finalizing — assembling and verifying the file…";
        }

        if (IsMerging(item))
        {
            return "Finalizing downloaded parts into one file…";
        }

        return item.StatusDisplay;
    }

    /// <summary>
    /// Smoothly animates the progress bar's actual value. Mid-download updates use a short
    /// tween from the previous value; phase changes, resets, a minimized window and
    /// system-animation-off take the snap path so ETA/percent/bar stay coherent with the header.
    /// </summary>
    private void SetProgress(Double target, Boolean finalizing)
    {
        var from = DownloadProgressBar.Value;
        // The running animation is removed first, so the base value set next is what shows;
        // otherwise an earlier tween would keep overriding it.
        DownloadProgressBar.BeginAnimation(RangeBase.ValueProperty, null);
        DownloadProgressBar.Value = target;

        // Example: 40 to 45 within the same phase tweens over 220 ms; 45 to 100, 60 to 30 or a
        // download-to-finalize switch snaps.
        if (_finalizingProgress == finalizing
            && target > from
            && target < 100
            && SystemParameters.ClientAreaAnimation
            && WindowState != WindowState.Minimized)
        {
            // FillBehavior.Stop lets the property fall back to its base value when the tween ends,
            // and that base was already set to the target, so nothing jumps.
            DownloadProgressBar.BeginAnimation(RangeBase.ValueProperty,
                new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(220))
                {
                    FillBehavior = FillBehavior.Stop
                });
        }

        _finalizingProgress = finalizing;
    }

    /// <summary>
    /// Adds the speed sample, then redraws the samples as a polyline 30 seconds wide. The x
    /// position is the sample's position within the last 30 s, scaled to the canvas width. The y
    /// value runs from 27 for zero speed up to 2 for the peak. Example: a sample 15 s old at half
    /// the peak sits at half the width with y 14.5.
    /// </summary>
    private void UpdateSpeedHistory(Double speed)
    {
        var now = Stopwatch.GetTimestamp() / (Double)Stopwatch.Frequency;
        _speedHistory.Add(now, speed);

        var window = _speedHistory.Samples;
        // The peak is floored at 1 in the division below, so an all-zero window draws a flat line
        // instead of dividing by zero.
        double peak = window.Count == 0 ? 0 : window.Max(sample => sample.Speed);
        var points = new PointCollection();
        foreach ((double at, double bps) in window)
        {
            points.Add(new Point(
                Math.Clamp((at - (now - 30)) / 30, 0, 1) * SpeedHistoryCanvas.ActualWidth,
                27 - (Math.Clamp(bps / Math.Max(1, peak), 0, 1) * 25)));
        }

        SpeedHistoryLine.Points = points;
        // The peak is cast to long before formatting, so any fraction of a byte is dropped.
        SpeedHistoryCaption.Text = $"Transfer speed · last 30 seconds · peak {FormatSize((long)peak)}/sec";
    }

    /// <summary>
    /// Paused is tested before the terminal states, and those before the finalize phases; only
    /// plain downloading asks the presentation for an estimate.
    /// </summary>
    private static String BuildTimeLeftText(Models.DownloadItemViewModel item, Double speedBytesPerSecond)
    {
        if (IsPaused(item.Status)) return "Paused";
        if (IsTerminal(item.Status)) return item.Status == "Completed" ? "Complete" : "—";
        if (IsMerging(item) || item.FinalizeTotal > 0) return "Finalizing…";
        return TransferPresentation.Remaining(item.TotalBytes, item.DownloadedBytes, speedBytesPerSecond);
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB; for example, 1536
    /// gives "1.5 KB" and 0 gives "0 B". The format keeps up to three decimals and drops trailing
    /// zeros, and negative input stays in bytes.
    /// </summary>
    internal static String FormatSize(Int64 bytes)
    {
        String[] units = { "B", "KB", "MB", "GB", "TB" };
        Double value = bytes;
        Int32 i = 0;

        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024.0;
            i++;
        }

        return String.Format("{0:0.###} {1}", value, units[i]);
    }

    private static Boolean IsPaused(String status)
    {
        return String.Equals(status, "Paused", StringComparison.OrdinalIgnoreCase);
    }

    private static Boolean IsTerminal(String status)
    {
        return String.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase)
            || String.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase)
            || String.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With segments, builds one row per segment, sorted by Index, showing the segment's own index
    /// and byte count; otherwise it builds placeholder rows numbered from 1.
    /// </summary>
    private static IReadOnlyList<ConnectionRow> BuildConnectionRows(Models.DownloadItemViewModel item)
    {
        if (item.Segments.Count > 0)
        {
            return item.Segments.OrderBy(segment => segment.Index)
                .Select(segment => new ConnectionRow(
                    segment.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FormatSize(segment.DownloadedBytes),
                    BuildConnectionInfo(item, segment)))
                .ToList();
        }

        // Before the service reports segment details, show each requested connection
        // instead of implying a fake HTTP range. This keeps the UI truthful during
        // metadata discovery and falls back cleanly for servers without ranged access.
        var waitingCount = Math.Max(1, item.ConnectionCount);
        var rows = new List<ConnectionRow>(waitingCount);
        for (var index = 0; index < waitingCount; index++)
        {
            rows.Add(new ConnectionRow(
                (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Waiting...",
                "Waiting for segment details..."));
        }

        return rows;
    }

    /// <summary>
    /// Rows are matched by position: extra rows are trimmed from the end, the existing objects are
    /// overwritten property by property, and new rows are appended, so the grid keeps its row
    /// objects between ticks.
    /// </summary>
    private void UpdateConnectionRows(Models.DownloadItemViewModel item)
    {
        var rows = BuildConnectionRows(item);
        while (_connectionRows.Count > rows.Count)
        {
            _connectionRows.RemoveAt(_connectionRows.Count - 1);
        }

        for (var index = 0; index < rows.Count; index++)
        {
            if (index < _connectionRows.Count)
            {
                _connectionRows[index].Index = rows[index].Index;
                _connectionRows[index].Downloaded = rows[index].Downloaded;
                _connectionRows[index].Info = rows[index].Info;
            }
            else
            {
                _connectionRows.Add(rows[index]);
            }
        }
    }

    /// <summary>
    /// A segment's length is inclusive, End − Start + 1; for example, Start 0 and End 1023 give
    /// 1024 bytes, and 512 downloaded gives 50%. End below Start yields length 0 and 0%.
    /// </summary>
    private void UpdateSegmentStrip(Models.DownloadItemViewModel item)
    {
        var desired = new List<SegmentStripItem>();

        if (item.Segments.Count > 0)
        {
            foreach (var segment in item.Segments.OrderBy(segment => segment.Index))
            {
                long total = segment.End >= segment.Start ? (segment.End - segment.Start + 1) : 0L;
                double progress = total > 0 ? Math.Clamp(segment.DownloadedBytes * 100.0 / Math.Max(1L, total), 0, 100) : 0;
                desired.Add(new SegmentStripItem(segment.Index, progress));
            }
        }
        else
        {
            var waitingCount = Math.Max(1, item.ConnectionCount);
            for (var idx = 0; idx < waitingCount; idx++)
            {
                desired.Add(new SegmentStripItem(idx + 1, 0));
            }
        }

        while (_segmentStrips.Count > desired.Count)
        {
            _segmentStrips.RemoveAt(_segmentStrips.Count - 1);
        }

        // Index is read-only, so an item with the same Index at that position just gets its
        // percent updated, while a different Index replaces the item outright.
        for (var i = 0; i < desired.Count; i++)
        {
            if (i < _segmentStrips.Count && _segmentStrips[i].Index == desired[i].Index)
            {
                _segmentStrips[i].ProgressPercent = desired[i].ProgressPercent;
            }
            else if (i < _segmentStrips.Count)
            {
                _segmentStrips[i] = desired[i];
            }
            else
            {
                _segmentStrips.Add(desired[i]);
            }
        }
    }

    /// <summary>
    /// Per-connection Info text. State-first so the connection list reads correctly after a fresh relaunch where
    /// nothing is actively downloading; placeholder and range-header implementation output is
    /// never surfaced as a status.
    /// </summary>
    private static String BuildConnectionInfo(Models.DownloadItemViewModel item, Models.DownloadSegmentViewModel segment)
    {
        if (String.Equals(item.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            return "Completed.";
        }

        if (String.Equals(item.Status, "Paused", StringComparison.OrdinalIgnoreCase))
        {
            return "Paused.";
        }

        if (String.Equals(item.Status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            return String.IsNullOrWhiteSpace(item.FailureReason) ? "Failed." : "Failed: " + item.FailureReason;
        }

        // Segment completion is tested after the item-level states but before Queued/Starting, so
        // a finished segment reads "Completed." while others are still connecting.
        var segmentLength = segment.End >= segment.Start ? (segment.End - segment.Start + 1) : 0L;
        if (segmentLength > 0 && segment.DownloadedBytes >= segmentLength)
        {
            return "Completed.";
        }

        if (String.Equals(item.Status, "Queued", StringComparison.OrdinalIgnoreCase)
            || String.Equals(item.Status, "Starting", StringComparison.OrdinalIgnoreCase))
        {
            return "Connecting...";
        }

        return "Receiving data...";
    }

    /// <summary>
    /// Optimistic display used just before a pause or resume call: it resets the presentation,
    /// shows 0 B/sec when pausing and leaves the button enabled until the next refresh decides.
    /// </summary>
    private void ApplyTransientStatus(String status)
    {
        _presentation.Reset();
        _currentStatus = status;
        StatusText.Text = status;
        PauseResumeButton.Content = IsPaused(status) ? "Resume" : "Pause";
        PauseResumeButton.IsEnabled = true;
        TransferRateText.Text = IsPaused(status) ? "0 B/sec" : TransferRateText.Text;
    }

    /// <summary>
    /// Writes the option fields into their controls under the suppression flag. Only
    /// _showDownloadCompleteDialog comes from settings, so the other options start unchecked and at
    /// 0 in every new window.
    /// </summary>
    private void SyncOptionControls()
    {
        _suppressOptionEvents = true;
        UseSpeedLimiterCheckBox.IsChecked = _useSpeedLimiter;
        MaxDownloadSpeedTextBox.Text = _maxSpeedKilobytesPerSecond > 0
            ? _maxSpeedKilobytesPerSecond.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "0";
        RememberSpeedLimiterCheckBox.IsChecked = _rememberSpeedLimiter;
        ShowDownloadCompleteDialogCheckBox.IsChecked = _showDownloadCompleteDialog;
        HangUpModemCheckBox.IsChecked = _hangUpModemWhenDone;
        ExitManagerCheckBox.IsChecked = _exitManagerWhenDone;
        TurnOffComputerCheckBox.IsChecked = _turnOffComputerWhenDone;
        ForceProcessesCheckBox.IsChecked = _forceProcessesToTerminate;
        CompletionPowerActionComboBox.IsEnabled = _turnOffComputerWhenDone && !_showDownloadCompleteDialog;
        ApplyCompletionOptionAvailability();
        _suppressOptionEvents = false;
    }

    /// <summary>
    /// The completion actions are editable only when the dialog option is off; Force and the
    /// power-action list also need "turn off computer" to be checked.
    /// </summary>
    private void ApplyCompletionOptionAvailability()
    {
        Boolean enabled = !_showDownloadCompleteDialog;
        HangUpModemCheckBox.IsEnabled = enabled;
        ExitManagerCheckBox.IsEnabled = enabled;
        TurnOffComputerCheckBox.IsEnabled = enabled;
        ForceProcessesCheckBox.IsEnabled = enabled && _turnOffComputerWhenDone;
        CompletionPowerActionComboBox.IsEnabled = enabled && _turnOffComputerWhenDone;
        CompletionOptionsInfoText.Text = enabled
            ? "Completion actions will run automatically after the file is fully finished."
            : "These settings become available when 'Show download complete dialog' is turned off.";
    }

    /// <summary>
    /// The new state is pushed at once, whatever the current speed value is.
    /// </summary>
    private async void UseSpeedLimiterCheckBox_Changed(Object sender, RoutedEventArgs e)
    {
        if (_suppressOptionEvents)
        {
            return;
        }

        _useSpeedLimiter = UseSpeedLimiterCheckBox.IsChecked == true;
        await PushSpeedLimiterAsync();
    }

    /// <summary>
    /// Examples: "250" stores 250, while "abc" or "-5" stores 0. The value is pushed only while the
    /// limiter is on; otherwise it is kept until the checkbox is turned on.
    /// </summary>
    private async void MaxDownloadSpeedTextBox_TextChanged(Object sender, TextChangedEventArgs e)
    {
        if (_suppressOptionEvents)
        {
            return;
        }

        if (!Int32.TryParse(MaxDownloadSpeedTextBox.Text, out _maxSpeedKilobytesPerSecond) || _maxSpeedKilobytesPerSecond < 0)
        {
            _maxSpeedKilobytesPerSecond = 0;
        }

        if (_useSpeedLimiter)
        {
            await PushSpeedLimiterAsync();
        }
    }

    /// <summary>
    /// Success clears the pending flag; any exception sets it, and RefreshAsync then retries on
    /// each tick until a push succeeds.
    /// </summary>
    private async Task PushSpeedLimiterAsync()
    {
        try
        {
            await _serviceClient.SetSpeedLimiterAsync(_downloadId, _useSpeedLimiter, _maxSpeedKilobytesPerSecond);
            _speedLimiterPending = false;
        }
        catch
        {
            // Service may be busy with finalization; the next toggle or refresh will retry.
            _speedLimiterPending = true;
        }
    }

    private void RememberSpeedLimiterCheckBox_Changed(Object sender, RoutedEventArgs e)
    {
        if (_suppressOptionEvents)
        {
            return;
        }

        _rememberSpeedLimiter = RememberSpeedLimiterCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Turning the dialog option on or off recomputes which completion controls can be edited.
    /// </summary>
    private void ShowDownloadCompleteDialogCheckBox_Changed(Object sender, RoutedEventArgs e)
    {
        if (_suppressOptionEvents)
        {
            return;
        }

        _showDownloadCompleteDialog = ShowDownloadCompleteDialogCheckBox.IsChecked == true;
        ApplyCompletionOptionAvailability();
    }

    private void TurnOffComputerCheckBox_Changed(Object sender, RoutedEventArgs e)
    {
        if (_suppressOptionEvents)
        {
            return;
        }

        _turnOffComputerWhenDone = TurnOffComputerCheckBox.IsChecked == true;
        ApplyCompletionOptionAvailability();
    }

    /// <summary>
    /// Returns the tab control to its first tab.
    /// </summary>
    private void HideTab_Click(Object sender, RoutedEventArgs e)
    {
        MainTabControl.SelectedIndex = 0;
    }

    /// <summary>
    /// The checkboxes are read again at run time, so the latest on-screen state wins over the
    /// fields. The actions run in the order hang-up, power action, then application exit.
    /// </summary>
    private void ExecuteCompletionActions(Models.DownloadItemViewModel item)
    {
        _hangUpModemWhenDone = HangUpModemCheckBox.IsChecked == true;
        _exitManagerWhenDone = ExitManagerCheckBox.IsChecked == true;
        _turnOffComputerWhenDone = TurnOffComputerCheckBox.IsChecked == true;
        _forceProcessesToTerminate = ForceProcessesCheckBox.IsChecked == true;

        if (_hangUpModemWhenDone)
        {
            TryStartProcess("rasdial.exe", "/disconnect");
        }

        if (_turnOffComputerWhenDone)
        {
            // An empty selection falls back to "Shut down", and any label other than Sleep or
            // Hibernate takes the shutdown branch.
            var action = (CompletionPowerActionComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Shut down";
            switch (action)
            {
                case "Sleep":
                    NativePowerInterop.Suspend(hibernate: false);
                    break;
                case "Hibernate":
                    NativePowerInterop.Suspend(hibernate: true);
                    break;
                default:
                    var forceArg = _forceProcessesToTerminate ? " /f" : "";
                    // "/s /t 0" requests an immediate shutdown, and "/f" is added only when
                    // forcing running applications to close.
                    TryStartProcess("shutdown.exe", $"/s /t 0{forceArg}");
                    break;
            }
        }

        if (_exitManagerWhenDone)
        {
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Launches through the shell and swallows every exception, so a missing tool or a refused
    /// launch does not stop the remaining completion actions.
    /// </summary>
    private static void TryStartProcess(String fileName, String arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch
        {
            // Ignore failures: completion actions are best-effort.
        }
    }

    /// <summary>
    /// Wraps the SetSuspendState export of powrprof.dll: hibernate true hibernates and false
    /// sleeps, with the other two flags passed as false. The return value is not checked, and call
    /// exceptions are swallowed.
    /// </summary>
    private static class NativePowerInterop
    {
        [DllImport("powrprof.dll", SetLastError = true)]
        private static extern Boolean SetSuspendState(Boolean hibernate, Boolean forceCritical, Boolean disableWakeEvent);

        internal static void Suspend(Boolean hibernate)
        {
            try
            {
                SetSuspendState(hibernate, false, false);
            }
            catch
            {
                // Suspend is best-effort; the OS may block it via policy.
            }
        }
    }

    /// <summary>
    /// Grid row of display strings; a property raises PropertyChanged only when its text changes
    /// under ordinal comparison, so rewriting identical values each tick raises no events.
    /// </summary>
    public sealed class ConnectionRow : INotifyPropertyChanged
    {
        private String _index;
        private String _downloaded;
        private String _info;

        public ConnectionRow(String index, String downloaded, String info)
        {
            _index = index;
            _downloaded = downloaded;
            _info = info;
        }

        public String Index { get => _index; set => SetField(ref _index, value); }
        public String Downloaded { get => _downloaded; set => SetField(ref _downloaded, value); }
        public String Info { get => _info; set => SetField(ref _info, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter can call this
        /// without passing its own name.
        /// </summary>
        private void SetField(ref String field, String value, [CallerMemberName] String propertyName = null)
        {
            if (String.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Strip cell whose Index is fixed at construction; ProgressPercent changes of less than 0.01
    /// points are ignored, so a move from 50.0 to 50.004 raises no notification.
    /// </summary>
    public sealed class SegmentStripItem : INotifyPropertyChanged
    {
        private Double _progressPercent;

        public SegmentStripItem(int index, double progressPercent)
        {
            Index = index;
            _progressPercent = progressPercent;
        }

        public int Index { get; }
        public double ProgressPercent { get => _progressPercent; set { if (Math.Abs(_progressPercent - value) < 0.01) return; _progressPercent = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressPercent))); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
