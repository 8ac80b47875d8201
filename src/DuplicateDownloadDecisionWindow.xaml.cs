/*
 * Modal dialog that asks how to handle a download that already exists. Each choice button stores
 * its own fixed text in Decision, sets DialogResult to true and closes the window. Cancel sets
 * DialogResult to false and leaves Decision empty.
 */
using System.Windows;

namespace DownloadManager.UI;

public partial class DuplicateDownloadDecisionWindow : Window
{
    /// <summary>
    /// Holds the exact text of the chosen option; it stays empty if the user cancels or closes the
    /// window another way.
    /// </summary>
    public string Decision { get; private set; } = string.Empty;

    public DuplicateDownloadDecisionWindow()
    {
        InitializeComponent();
    }

    private void AddNumbered_Click(object sender, RoutedEventArgs e)
    {
        Decision = "Add the duplicate with a numbered file name";
        DialogResult = true;
        Close();
    }

    private void Overwrite_Click(object sender, RoutedEventArgs e)
    {
        Decision = "Add the duplicate and overwrite the existing file";
        DialogResult = true;
        Close();
    }

    private void ResumeExisting_Click(object sender, RoutedEventArgs e)
    {
        Decision = "If existing file is complete, show download complete dialog; otherwise resume it.";
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
