using System.Diagnostics;
using System.Windows;
using DownloadManager.UI.Models;

namespace DownloadManager.UI;

public partial class DownloadCompleteWindow : Window
{
    private readonly string _savedPath;
    private readonly string _folder;

    public DownloadCompleteWindow(DownloadItemViewModel item)
    {
        InitializeComponent();
        _folder = item.OutputPath;
        _savedPath = Path.Combine(item.OutputPath, item.FileName);
        FileNameText.Text = item.FileName;
        // A server that sent no length leaves TotalBytes at 0, so the received bytes give the size.
        SizeText.Text = DownloadProgressWindow.FormatSize(Math.Max(item.TotalBytes, item.DownloadedBytes));
        UrlText.Text = item.Url;
        SavedPathText.Text = _savedPath;
    }

    /// <summary>
    /// Read by the caller after the dialog closes; the caller stores the preference.
    /// </summary>
    public bool DontShowAgain => DontShowAgainCheckBox.IsChecked == true;

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        OpenThroughShell(_savedPath);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenThroughShell(_folder);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OpenThroughShell(string path)
    {
        // The shell picks the program for the file type or opens the folder; a launch failure,
        // such as a file moved since, is ignored as LicenseWindow ignores a failed browser start.
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch { }
        DialogResult = true;
        Close();
    }
}
