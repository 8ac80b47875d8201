/*
 * Runs a modal settings editor that loads an AppSettings object into its controls and edits its
 * own copies of the browser list and download categories. It rebuilds a new AppSettings from the
 * controls and those copies whenever Apply or OK is pressed. Category edits pass through the
 * combo-box selection: the selected category drives the file-type and folder fields, and edits to
 * the folder field are written back into that category. A few values the window never shows are
 * carried over unchanged from a clone of the incoming settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DownloadManager.UI.Models;
using DownloadManager.UI.Services;

namespace DownloadManager.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Space-separated list that ResetFileTypes_Click puts back into the auto-start file-types box;
    /// it is only written to the text box, never parsed here.
    /// </summary>
    private const string DefaultFileTypes = "3GP 7Z AAC ACE AIF APK ARJ ASF AVI BIN BZ2 EXE GZ GZIP IMG ISO LZH M4A M4V MKV MOV MP3 MP4 MPA MPE MPEG MPG MSI MSU OGG OGV PDF PLJ PPS PPT QT R0* R1* RA RAR RM RMVB SEA SIT SITX TAR TIF TIFF WAV WMA WMV Z ZIP";
    /// <summary>
    /// Space-separated host list that ResetExcludedSites_Click restores into the excluded-sites
    /// box.
    /// </summary>
    private const string DefaultExcludedSites = "*.update.microsoft.com download.windowsupdate.com *.download.windowsupdate.com sitesell.thawte.com ccimetz.com cimetz.com voice2page.com";

    private readonly BrowserInventoryService _browserInventoryService = new();
    private readonly SettingsService _settingsService = new();
    /// <summary>
    /// Clone of the incoming settings, kept so SaveSettings can copy fields the window has no
    /// controls for, and can fall back to the old default download folder.
    /// </summary>
    private readonly AppSettings _originalSettings;
    private readonly List<BrowserCaptureOption> _browserOptions;
    private readonly List<DownloadCategorySetting> _downloadCategories;
    /// <summary>
    /// Edited only through the AddListWindow dialog, because no text box on this window holds it;
    /// saved as-is, with no trimming.
    /// </summary>
    private string _excludedAddresses = string.Empty;

    /// <summary>
    /// Replaced with a new object on every Apply or OK, so after ShowDialog returns true the caller
    /// reads the values from the last save.
    /// </summary>
    public AppSettings Settings { get; private set; } = new();

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();

        // Because this is a clone, later changes to the caller's object do not reach the
        // carried-over fields.
        _originalSettings = settings.Clone();
        // Materialized into the window's own list so that AddBrowser_Click can append to it and
        // the items control can show it.
        _browserOptions = _browserInventoryService.MergeWithSaved(settings.BrowserCaptureOptions).ToList();
        // The window edits these Clone results, not the caller's category objects.
        _downloadCategories = settings.DownloadCategories.Select(item => item.Clone()).ToList();

        LaunchOnStartupCheckBox.IsChecked = settings.LaunchOnStartup;
        CheckForUpdatesOnStartupCheckBox.IsChecked = settings.CheckForUpdatesOnStartup;
        AutomaticallyInstallUpdatesCheckBox.IsChecked = settings.AutomaticallyInstallUpdates;
        UpdateFeedUrlTextBox.Text = settings.UpdateFeedUrl;
        MonitorIeBrowsersCheckBox.IsChecked = settings.MonitorIeBasedBrowsers;
        ClipboardMonitoringCheckBox.IsChecked = settings.CaptureClipboardUrls;
        AdvancedBrowserIntegrationCheckBox.IsChecked = settings.UseAdvancedBrowserIntegration;
        ShowStartDownloadDialogCheckBox.IsChecked = settings.ShowStartDownloadDialog;
        QueueOnlyWithoutStartingCheckBox.IsChecked = settings.QueueOnlyWithoutStarting;
        ShowDownloadCompleteDialogCheckBox.IsChecked = settings.ShowDownloadCompleteDialog;
        StartImmediatelyWhileShowingDialogCheckBox.IsChecked = settings.StartDownloadingImmediatelyWhileDisplayingDialog;
        ShowQueueSelectionOnDownloadLaterCheckBox.IsChecked = settings.ShowQueueSelectionPanelOnDownloadLater;
        ShowQueueSelectionOnBatchDownloadsCheckBox.IsChecked = settings.ShowQueueSelectionPanelOnBatchDownloads;
        IgnoreFileModificationOnResumeCheckBox.IsChecked = settings.IgnoreFileModificationTimeChangesOnResume;
        ManualDownloadUserAgentTextBox.Text = settings.ManualDownloadUserAgent;
        SelectDuplicateAction(settings.DuplicateDownloadAction);

        CategoryComboBox.ItemsSource = _downloadCategories;
        CategoryComboBox.DisplayMemberPath = nameof(DownloadCategorySetting.Name);
        CategoryComboBox.SelectedValuePath = nameof(DownloadCategorySetting.Name);
        // Selection is matched by Name; if the saved name matches no category, the first one is
        // chosen, and an empty list leaves no selection.
        CategoryComboBox.SelectedValue = settings.SelectedSaveToCategory;
        if (CategoryComboBox.SelectedItem is null && _downloadCategories.Count > 0)
        {
            CategoryComboBox.SelectedIndex = 0;
        }

        ChangeFolderOnLastSelectedCheckBox.IsChecked = settings.ChangeCategoryFolderOnLastSelected;
        SetCreationDateFromServerCheckBox.IsChecked = settings.SetFileCreationDateFromServer;
        // A blank or whitespace-only saved directory is shown as the fixed fallback path that
        // SaveSettings also uses.
        TemporaryDirectoryTextBox.Text = string.IsNullOrWhiteSpace(settings.TemporaryDirectory) ? @"D:\" : settings.TemporaryDirectory;

        AutoStartFileTypesTextBox.Text = settings.AutoStartFileTypes;
        ExcludedSitesTextBox.Text = settings.ExcludedSites;
        _excludedAddresses = settings.ExcludedAddresses;

        BrowserCaptureItemsControl.ItemsSource = _browserOptions;
        // Called explicitly so the file-type and folder fields and the Edit button match the
        // initial selection, including when there is none.
        UpdateSelectedCategoryUi();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings(closeAfterSave: false);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings(closeAfterSave: true);
    }

    private void SaveSettings(bool closeAfterSave)
    {
        // The default folder follows the category named "General", matched in any case; if no such
        // category exists, the previous default is kept.
        var defaultDownloadFolder = ResolveGeneralCategoryFolder(_downloadCategories) ?? _originalSettings.DefaultDownloadFolder;

        // Browser options are copied field by field into new objects and categories are cloned
        // again, so edits made after Apply do not alter the Settings just saved. Checkbox values
        // use == true, so an indeterminate or null state counts as false.
        Settings = new AppSettings
        {
            AutoStartFileTypes = AutoStartFileTypesTextBox.Text.Trim(),
            ExcludedSites = ExcludedSitesTextBox.Text.Trim(),
            ExcludedAddresses = _excludedAddresses,
            BrowserCaptureOptions = _browserOptions.Select(item => new BrowserCaptureOption
            {
                Name = item.Name,
                ExecutablePath = item.ExecutablePath,
                IsEnabled = item.IsEnabled,
                IsInstalled = item.IsInstalled,
                IsCustom = item.IsCustom
            }).ToList(),
            DownloadCategories = _downloadCategories.Select(item => item.Clone()).ToList(),
            LaunchOnStartup = LaunchOnStartupCheckBox.IsChecked == true,
            CheckForUpdatesOnStartup = CheckForUpdatesOnStartupCheckBox.IsChecked == true,
            AutomaticallyInstallUpdates = AutomaticallyInstallUpdatesCheckBox.IsChecked == true,
            LicenseServerUrl = _originalSettings.LicenseServerUrl,
            SkippedUpdateVersion = _originalSettings.SkippedUpdateVersion,
            RemindForUpdateAtUtcEpoch = _originalSettings.RemindForUpdateAtUtcEpoch,
            UpdateFeedUrl = string.IsNullOrWhiteSpace(UpdateFeedUrlTextBox.Text)
                ? "https://updates.example/feed/latest.json"
                : UpdateFeedUrlTextBox.Text.Trim(),
            MonitorIeBasedBrowsers = MonitorIeBrowsersCheckBox.IsChecked == true,
            CaptureClipboardUrls = ClipboardMonitoringCheckBox.IsChecked == true,
            UseAdvancedBrowserIntegration = AdvancedBrowserIntegrationCheckBox.IsChecked == true,
            DefaultDownloadFolder = defaultDownloadFolder,
            ShowStartDownloadDialog = ShowStartDownloadDialogCheckBox.IsChecked == true,
            QueueOnlyWithoutStarting = QueueOnlyWithoutStartingCheckBox.IsChecked == true,
            ShowDownloadCompleteDialog = ShowDownloadCompleteDialogCheckBox.IsChecked == true,
            StartDownloadingImmediatelyWhileDisplayingDialog = StartImmediatelyWhileShowingDialogCheckBox.IsChecked == true,
            ShowQueueSelectionPanelOnDownloadLater = ShowQueueSelectionOnDownloadLaterCheckBox.IsChecked == true,
            ShowQueueSelectionPanelOnBatchDownloads = ShowQueueSelectionOnBatchDownloadsCheckBox.IsChecked == true,
            IgnoreFileModificationTimeChangesOnResume = IgnoreFileModificationOnResumeCheckBox.IsChecked == true,
            DuplicateDownloadAction = GetSelectedDuplicateAction(),
            ManualDownloadUserAgent = ManualDownloadUserAgentTextBox.Text.Trim(),
            SelectedSaveToCategory = GetSelectedCategory()?.Name ?? "General",
            ChangeCategoryFolderOnLastSelected = ChangeFolderOnLastSelectedCheckBox.IsChecked == true,
            SetFileCreationDateFromServer = SetCreationDateFromServerCheckBox.IsChecked == true,
            TemporaryDirectory = string.IsNullOrWhiteSpace(TemporaryDirectoryTextBox.Text)
                ? @"D:\"
                : TemporaryDirectoryTextBox.Text.Trim()
        };

        // On failure the window stays open and shows the message, but Settings has already been
        // replaced by the unsaved values.
        try
        {
            _settingsService.Save(Settings);
            if (closeAfterSave)
            {
                // Setting DialogResult makes ShowDialog return true to the caller; WPF allows this
                // only when the window was opened with ShowDialog.
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save settings.\n\n" + ex.Message, "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Discards unsaved edits only; anything already written by Apply stays saved.
        DialogResult = false;
        Close();
    }

    private void DownloadProgressDialogEdit_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, "Download progress dialog customization will be added in a later UI pass.", "Downloads", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void VirusCheckingSettingsEdit_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, "Virus checker integration settings are reserved for a later milestone.", "Downloads", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedCategoryUi();
    }

    private void BrowseCategoryFolder_Click(object sender, RoutedEventArgs e)
    {
        var category = GetSelectedCategory();
        if (category is null)
        {
            return;
        }

        // The dialog starts in the category's folder when it exists, otherwise in Documents;
        // cancelling leaves the folder unchanged.
        var selectedFolder = BrowseForFolder(category.DefaultFolder);
        if (string.IsNullOrWhiteSpace(selectedFolder))
        {
            return;
        }

        category.DefaultFolder = selectedFolder;
        // Setting the text raises CategoryFolderTextBox_TextChanged, which writes the same value
        // into the category again, trimmed.
        CategoryFolderTextBox.Text = selectedFolder;
    }

    private void NewCategory_Click(object sender, RoutedEventArgs e)
    {
        // New categories start with the General category's folder; the false argument fills the
        // parameter the edit path passes as isNameReadOnly.
        var dialog = new AddCategoryWindow(new DownloadCategorySetting
        {
            DefaultFolder = ResolveGeneralCategoryFolder(_downloadCategories) ?? _originalSettings.DefaultDownloadFolder
        }, false)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Names are compared ignoring case, so adding "music" when "Music" exists is rejected
        // after the dialog has closed, and nothing is added.
        if (_downloadCategories.Any(item => string.Equals(item.Name, dialog.Category.Name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "A category with that name already exists.", "Category", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _downloadCategories.Add(dialog.Category);
        // The plain List raises no change notifications, so the combo box must be refreshed before
        // the new last item can be selected; that selection then updates the fields through
        // SelectionChanged.
        CategoryComboBox.Items.Refresh();
        CategoryComboBox.SelectedItem = _downloadCategories[^1];
    }

    private void EditCategory_Click(object sender, RoutedEventArgs e)
    {
        var category = GetSelectedCategory();
        if (category is null)
        {
            return;
        }

        // The live category is passed in, and its name is read-only when it is built in; values
        // are copied back below only after OK and the duplicate check.
        var dialog = new AddCategoryWindow(category, isNameReadOnly: category.IsBuiltIn)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A rename onto another category's name is rejected as on creation; a change of case
        // alone is kept.
        if (_downloadCategories.Any(item => !ReferenceEquals(item, category) && string.Equals(item.Name, dialog.Category.Name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "A category with that name already exists.", "Category", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        category.Name = dialog.Category.Name;
        category.FileTypes = dialog.Category.FileTypes;
        category.UseSitesOnly = dialog.Category.UseSitesOnly;
        category.SitePatterns = dialog.Category.SitePatterns;
        category.DefaultFolder = dialog.Category.DefaultFolder;
        category.RememberLastSavePath = dialog.Category.RememberLastSavePath;
        // IsBuiltIn can be turned on for a user category but is never cleared here once set.
        if (!category.IsBuiltIn)
        {
            category.IsBuiltIn = dialog.Category.IsBuiltIn;
        }

        // Refresh updates the renamed display text, and the explicit UI update is needed because
        // the selection itself did not change, so no SelectionChanged fires.
        CategoryComboBox.Items.Refresh();
        UpdateSelectedCategoryUi();
    }

    private void BrowseTemporaryDirectory_Click(object sender, RoutedEventArgs e)
    {
        var selectedFolder = BrowseForFolder(TemporaryDirectoryTextBox.Text);
        if (!string.IsNullOrWhiteSpace(selectedFolder))
        {
            TemporaryDirectoryTextBox.Text = selectedFolder;
        }
    }

    private void CategoryFolderTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var category = GetSelectedCategory();
        if (category is not null)
        {
            // This also runs when UpdateSelectedCategoryUi fills the box, so switching categories
            // stores a trimmed copy of the shown folder; with no selection, the typed text goes
            // nowhere.
            category.DefaultFolder = CategoryFolderTextBox.Text.Trim();
        }
    }

    private void AddBrowser_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddBrowserWindow
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true || dialog.BrowserOption is null)
        {
            return;
        }

        // A browser whose name matches an existing one in any case updates that entry in place,
        // keeping the existing name's casing and marking it custom, instead of adding a second
        // entry.
        var existing = _browserOptions.FirstOrDefault(item => string.Equals(item.Name, dialog.BrowserOption.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.ExecutablePath = dialog.BrowserOption.ExecutablePath;
            existing.IsEnabled = dialog.BrowserOption.IsEnabled;
            existing.IsInstalled = dialog.BrowserOption.IsInstalled;
            existing.IsCustom = true;
            BrowserCaptureItemsControl.Items.Refresh();
            return;
        }

        // The new option is added without IsCustom being set here, unlike the update path above.
        _browserOptions.Add(dialog.BrowserOption);
        BrowserCaptureItemsControl.Items.Refresh();
    }

    private void ResetFileTypes_Click(object sender, RoutedEventArgs e)
    {
        AutoStartFileTypesTextBox.Text = DefaultFileTypes;
    }

    private void ResetExcludedSites_Click(object sender, RoutedEventArgs e)
    {
        ExcludedSitesTextBox.Text = DefaultExcludedSites;
    }

    private void EditExcludedAddresses_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddListWindow(
            "Excluded Addresses",
            "Add one address or pattern per line. Automatic download capture will ignore matching addresses.",
            _excludedAddresses)
        {
            Owner = this
        };

        // Only an OK result replaces the stored text, and it reaches Settings only on the next
        // Apply or OK.
        if (dialog.ShowDialog() == true)
        {
            _excludedAddresses = dialog.ResultText;
        }
    }

    private DownloadCategorySetting? GetSelectedCategory()
    {
        return CategoryComboBox.SelectedItem as DownloadCategorySetting;
    }

    private void UpdateSelectedCategoryUi()
    {
        var category = GetSelectedCategory();
        if (category is null)
        {
            CategoryFileTypesTextBox.Text = string.Empty;
            CategoryFolderTextBox.Text = string.Empty;
            EditCategoryButton.IsEnabled = false;
            return;
        }

        CategoryFileTypesTextBox.Text = category.FileTypes;
        CategoryFolderTextBox.Text = category.DefaultFolder;
        // The Edit button is disabled for "General" by name in any case, whatever its IsBuiltIn
        // flag, while New stays usable.
        EditCategoryButton.IsEnabled = !string.Equals(category.Name, "General", StringComparison.OrdinalIgnoreCase);
    }

    private static string? BrowseForFolder(string? initialPath)
    {
        // Directory.Exists returns false for null, empty or missing paths, so those start the
        // dialog in Documents.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder",
            InitialDirectory = Directory.Exists(initialPath)
                ? initialPath
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        return dialog.FolderName;
    }

    private static string? ResolveGeneralCategoryFolder(IEnumerable<DownloadCategorySetting> categories)
    {
        // Returns null when no category is named "General" (in any case), so every caller falls
        // back to the original default folder.
        return categories.FirstOrDefault(item => string.Equals(item.Name, "General", StringComparison.OrdinalIgnoreCase))?.DefaultFolder;
    }

    private string GetSelectedDuplicateAction()
    {
        // The visible text of the chosen item is the stored value, so SelectDuplicateAction can
        // restore it only if the item text stays the same; with nothing selected, the fixed
        // ask-the-user text is used.
        return (DuplicateDownloadActionComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? "Show a dialog and ask what to do.";
    }

    private void SelectDuplicateAction(string value)
    {
        foreach (var item in DuplicateDownloadActionComboBox.Items.OfType<ComboBoxItem>())
        {
            // The match is exact and case-sensitive; a saved value that matches no item selects
            // the first one instead of leaving the box empty.
            if (string.Equals(item.Content?.ToString(), value, StringComparison.Ordinal))
            {
                DuplicateDownloadActionComboBox.SelectedItem = item;
                return;
            }
        }

        DuplicateDownloadActionComboBox.SelectedIndex = 0;
    }
}
