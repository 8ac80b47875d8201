/*
 * Dialog for adding one download. The caller may prefill it through Populate, which picks a
 * category by file extension. After ShowDialog returns true, the caller reads the URL, file name,
 * folder, category and start choice from the properties. The category list holds Clone results
 * local to the dialog. ManageCategories can edit or extend that list, and Categories exposes it.
 * The folder box follows the selected category only while it still holds an unchosen value,
 * tracked by _initialOutputPath.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DownloadManager.UI.Models;

namespace DownloadManager.UI;

public partial class AddDownloadWindow : Window
{
    private readonly List<DownloadCategorySetting> _categories;
    /// <summary>
    /// Fallback folder shown until Populate supplies a path, or takes the first category's folder
    /// when none is given; the category handler also treats this value as "not chosen by the user".
    /// </summary>
    private string _initialOutputPath = "C:\\Users\\Public\\Downloads";
    /// <summary>
    /// This has no text box: Populate sets it, and ValidateInput replaces it before either accept
    /// button closes the dialog.
    /// </summary>
    private string _fileName = string.Empty;

    public bool StartImmediately { get; private set; } = true;

    public AddDownloadWindow(IEnumerable<DownloadCategorySetting>? categories = null)
    {
        InitializeComponent();
        _categories = (categories ?? Enumerable.Empty<DownloadCategorySetting>()).Select(item => item.Clone()).ToList();
        CategoryComboBox.ItemsSource = _categories;

        // The path box starts empty, so selecting the first item here lets
        // CategoryComboBox_SelectionChanged fill it with that category's folder.
        if (_categories.Count > 0)
        {
            CategoryComboBox.SelectedIndex = 0;
        }
    }

    public string DownloadUrl => UrlTextBox.Text.Trim();
    public string FileName => _fileName;
    public string OutputPath => OutputPathTextBox.Text.Trim();
    public string ExpectedChecksum => string.Empty;
    public bool RememberPathForCategory => RememberPathForCategoryCheckBox.IsChecked == true;
    public string SelectedCategoryName => (CategoryComboBox.SelectedItem as DownloadCategorySetting)?.Name ?? "General";
    public IReadOnlyList<DownloadCategorySetting> Categories => _categories;

    /// <summary>
    /// A null url or fileName becomes an empty string, and an empty outputPath keeps the folder
    /// already shown. Category matching uses the untrimmed fileName argument.
    /// </summary>
    public void Populate(string url, string fileName, string outputPath)
    {
        UrlTextBox.Text = url?.Trim() ?? string.Empty;
        _fileName = fileName?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            _initialOutputPath = outputPath.Trim();
            OutputPathTextBox.Text = _initialOutputPath;
            PathSummaryText.Text = _initialOutputPath;
        }
        else if (!string.IsNullOrWhiteSpace(OutputPathTextBox.Text))
        {
            // The constructor filled the box with the first category's folder, which the user did
            // not choose either, so the matching category below may still replace it.
            _initialOutputPath = OutputPathTextBox.Text.Trim();
        }

        // Changing the selection can replace the folder just set, because that folder still equals
        // _initialOutputPath. For example, Populate with C:\In and a.zip, where a zip category has
        // folder D:\Zip, ends with D:\Zip. If the match is already selected, no change fires and
        // C:\In stays.
        SelectMatchingCategory(fileName, url);
        UpdateCategorySummary();
    }

    private void StartDownload_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInput())
        {
            return;
        }

        StartImmediately = true;
        DialogResult = true;
        Close();
    }

    private void DownloadLater_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInput())
        {
            return;
        }

        StartImmediately = false;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryComboBox.SelectedItem is not DownloadCategorySetting selected)
        {
            return;
        }

        // Only an empty box, or one still equal to _initialOutputPath ignoring case, is
        // overwritten, so a folder the user typed or browsed survives later category changes.
        if (string.IsNullOrWhiteSpace(OutputPathTextBox.Text) || string.Equals(OutputPathTextBox.Text.Trim(), _initialOutputPath, StringComparison.OrdinalIgnoreCase))
        {
            OutputPathTextBox.Text = selected.DefaultFolder;
        }

        UpdateCategorySummary();
        UpdatePathSummary();
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a download folder",
            InitialDirectory = Directory.Exists(OutputPathTextBox.Text) ? OutputPathTextBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            OutputPathTextBox.Text = dialog.FolderName;
            UpdatePathSummary();
        }
    }

    private void ManageCategories_Click(object sender, RoutedEventArgs e)
    {
        var selected = CategoryComboBox.SelectedItem as DownloadCategorySetting;
        // Built-in categories and an empty selection open the editor on a blank setting that holds
        // the current folder, so the editor starts a new category rather than editing the built-in
        // one.
        var initialCategory = selected is null || selected.IsBuiltIn
            ? new DownloadCategorySetting { DefaultFolder = OutputPathTextBox.Text.Trim() }
            : selected.Clone();
        var dialog = new AddCategoryWindow(initialCategory, isNameReadOnly: false)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            // Names match ignoring case, so saving under an existing name, a built-in one
            // included, updates that entry in place, keeping its Name and IsBuiltIn, instead of
            // adding a duplicate.
            var existing = _categories.FirstOrDefault(item => string.Equals(item.Name, dialog.Category.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.FileTypes = dialog.Category.FileTypes;
                existing.UseSitesOnly = dialog.Category.UseSitesOnly;
                existing.SitePatterns = dialog.Category.SitePatterns;
                existing.DefaultFolder = dialog.Category.DefaultFolder;
                existing.RememberLastSavePath = dialog.Category.RememberLastSavePath;
                // _categories is a plain List, which sends no change notices, so the combo box
                // must be told to redraw its items.
                CategoryComboBox.Items.Refresh();
                CategoryComboBox.SelectedItem = existing;
            }
            else
            {
                dialog.Category.IsBuiltIn = false;
                _categories.Add(dialog.Category);
                CategoryComboBox.Items.Refresh();
                CategoryComboBox.SelectedItem = dialog.Category;
            }

            UpdateCategorySummary();
            UpdatePathSummary();
        }
    }

    private bool ValidateInput()
    {
        // The URL is checked first, then the file name is guessed if needed and passed through
        // DownloadFileName.Resolve, and only then is the folder checked. A rejection for a missing
        // folder therefore still leaves _fileName rewritten.
        if (string.IsNullOrWhiteSpace(DownloadUrl))
        {
            MessageBox.Show(this, "Please enter a URL.", "Missing URL", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_fileName))
        {
            _fileName = GuessFileNameFromUrl(DownloadUrl);
        }

        _fileName = DownloadManager.UI.Services.DownloadFileName.Resolve(DownloadUrl, _fileName);

        if (string.IsNullOrWhiteSpace(OutputPathTextBox.Text))
        {
            MessageBox.Show(this, "Please choose a save location.", "Missing Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// An empty extension falls back to General. Other categories are tried in list order with
    /// General skipped, so the first one listing the extension wins; for example, token ZIP matches
    /// FileTypes "zip rar".
    /// </summary>
    private void SelectMatchingCategory(string fileName, string url)
    {
        var extensionToken = GetExtensionToken(fileName, url);
        if (string.IsNullOrWhiteSpace(extensionToken))
        {
            SelectGeneralCategory();
            return;
        }

        var matching = _categories.FirstOrDefault(category =>
            !string.Equals(category.Name, "General", StringComparison.OrdinalIgnoreCase) &&
            MatchesExtension(extensionToken, category.FileTypes));

        if (matching is not null)
        {
            CategoryComboBox.SelectedItem = matching;
            return;
        }

        SelectGeneralCategory();
    }

    private void SelectGeneralCategory()
    {
        var generalCategory = _categories.FirstOrDefault(item => string.Equals(item.Name, "General", StringComparison.OrdinalIgnoreCase));
        if (generalCategory is not null)
        {
            CategoryComboBox.SelectedItem = generalCategory;
        }
    }

    private void UpdateCategorySummary()
    {
        CategorySummaryText.Text = SelectedCategoryName;
    }

    private void UpdatePathSummary()
    {
        PathSummaryText.Text = string.IsNullOrWhiteSpace(OutputPathTextBox.Text) ? _initialOutputPath : OutputPathTextBox.Text.Trim();
    }

    private static string GuessFileNameFromUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            var candidate = Path.GetFileName(uri.LocalPath);
            return string.IsNullOrWhiteSpace(candidate) ? "download.bin" : candidate;
        }
        catch
        {
            return "download.bin";
        }
    }

    private static string GetExtensionToken(string fileName, string url)
    {
        var candidate = !string.IsNullOrWhiteSpace(fileName) ? fileName : url;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        try
        {
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            {
                candidate = uri.AbsolutePath;
            }
        }
        catch
        {
        }

        var extension = Path.GetExtension(candidate).TrimStart('.');
        return extension.ToUpperInvariant();
    }

    private static bool MatchesExtension(string extension, string fileTypes)
    {
        // FileTypes is split on spaces, commas, semicolons, tabs and newlines. A token ending in *
        // matches by prefix, so MP* matches MP3 and MP4, and a lone * matches any extension. Other
        // tokens must equal the extension, ignoring case.
        var tokens = (fileTypes ?? string.Empty)
            .Split(new[] { ' ', '\r', '\n', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var token in tokens)
        {
            var normalized = token.ToUpperInvariant();
            if (normalized.EndsWith('*'))
            {
                var prefix = normalized.TrimEnd('*');
                if (extension.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (string.Equals(extension, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
