/*
 * Reusable dialog for editing a block of text. The caller sets the title, description and starting
 * text, and after ShowDialog returns true reads the trimmed text from ResultText, which stays
 * empty on cancel.
 */
using System.Windows;

namespace DownloadManager.UI;

public partial class AddListWindow : Window
{
    public string ResultText { get; private set; } = string.Empty;

    public AddListWindow(string title, string description, string initialText)
    {
        InitializeComponent();
        Title = title;
        HeaderTextBlock.Text = title;
        DescriptionTextBlock.Text = description;
        EntriesTextBox.Text = initialText;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ResultText = EntriesTextBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
