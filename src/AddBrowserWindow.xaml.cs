/*
 * Dialog that takes a browser name and executable path and, on Add, exposes them as a new custom,
 * enabled BrowserCaptureOption that the caller reads from BrowserOption after ShowDialog returns
 * true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DownloadManager.UI.Models;

namespace DownloadManager.UI;

public partial class AddBrowserWindow : Window
{
    public AddBrowserWindow()
    {
        InitializeComponent();
    }

    public BrowserCaptureOption BrowserOption { get; private set; }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var name = BrowserNameTextBox.Text.Trim();
        var executablePath = ExecutablePathTextBox.Text.Trim();

        // Both fields are checked after trimming, so whitespace-only input keeps the dialog open
        // with BrowserOption still unset.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(executablePath))
        {
            MessageBox.Show(this, "Enter both a browser name and an executable path.", "Add Browser", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // IsInstalled records whether the file exists at the moment of adding; a path that does
        // not exist is still accepted.
        BrowserOption = new BrowserCaptureOption
        {
            Name = name,
            ExecutablePath = executablePath,
            IsEnabled = true,
            IsInstalled = File.Exists(executablePath),
            IsCustom = true
        };

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
