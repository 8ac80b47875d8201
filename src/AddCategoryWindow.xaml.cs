/*
 * Dialog for creating or editing a download category. The constructor fills the form from the
 * Clone of the passed setting, or from a blank one. Save builds a new DownloadCategorySetting from
 * the trimmed fields, and the caller reads it from Category after ShowDialog returns true. On
 * cancel, Category still holds the setting loaded in the constructor.
 */
using System.IO;
using System.Windows;
using DownloadManager.UI.Models;

namespace DownloadManager.UI;

public partial class AddCategoryWindow : Window
{
    public AddCategoryWindow(DownloadCategorySetting? category = null, bool isNameReadOnly = false)
    {
        InitializeComponent();

        // A null argument yields a blank setting, so the same dialog serves both for adding and
        // for editing.
        Category = category?.Clone() ?? new DownloadCategorySetting();
        NameTextBox.Text = Category.Name;
        FileTypesTextBox.Text = Category.FileTypes;
        SitesOnlyCheckBox.IsChecked = Category.UseSitesOnly;
        SitePatternsTextBox.Text = Category.SitePatterns;
        // The pattern box can only be edited while the sites-only box is checked, and
        // SitesOnlyCheckBox_Changed keeps the two in step after loading.
        SitePatternsTextBox.IsEnabled = Category.UseSitesOnly;
        DefaultFolderTextBox.Text = Category.DefaultFolder;
        RememberLastSavePathCheckBox.IsChecked = Category.RememberLastSavePath;
        NameTextBox.IsReadOnly = isNameReadOnly;
    }

    public DownloadCategorySetting Category { get; private set; }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the typed folder when it exists and in Documents otherwise;
        // cancelling it leaves the text unchanged.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder",
            InitialDirectory = Directory.Exists(DefaultFolderTextBox.Text) ? DefaultFolderTextBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            DefaultFolderTextBox.Text = dialog.FolderName;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameTextBox.Text))
        {
            MessageBox.Show(this, "Please enter a category name.", "Category", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // IsBuiltIn has no field on the form, so it is carried over from the setting loaded in the
        // constructor rather than reset.
        Category = new DownloadCategorySetting
        {
            Name = NameTextBox.Text.Trim(),
            FileTypes = FileTypesTextBox.Text.Trim(),
            UseSitesOnly = SitesOnlyCheckBox.IsChecked == true,
            SitePatterns = SitePatternsTextBox.Text.Trim(),
            DefaultFolder = DefaultFolderTextBox.Text.Trim(),
            RememberLastSavePath = RememberLastSavePathCheckBox.IsChecked == true,
            IsBuiltIn = Category.IsBuiltIn
        };

        DialogResult = true;
        Close();
    }

    private void SitesOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        SitePatternsTextBox.IsEnabled = SitesOnlyCheckBox.IsChecked == true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
