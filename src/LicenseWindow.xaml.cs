/*
 * Dialog that activates a license key against a server through LicensingService and shows the
 * current license status and machine ID. A successful activation closes the window with
 * DialogResult true, and Close gives false. An optional Buy button opens the checkout URL.
 */
using System;
using System.Diagnostics;
using System.Windows;
using DownloadManager.UI.Services;

namespace DownloadManager.UI;

public partial class LicenseWindow : Window
{
    private readonly LicensingService _licensingService;
    private readonly string _serverUrl;
    private readonly string _checkoutUrl;

    public LicenseWindow(LicensingService licensingService, string serverUrl, LicenseStatus status)
    {
        InitializeComponent();
        _licensingService = licensingService;
        _serverUrl = serverUrl;
        _checkoutUrl = status.CheckoutUrl;
        StatusText.Text = status.Description;
        MachineIdText.Text = "Machine ID: " + _licensingService.MachineId;
        // The Buy button is made visible only when the status carries a non-blank checkout URL.
        if (!string.IsNullOrWhiteSpace(_checkoutUrl)) BuyButton.Visibility = Visibility.Visible;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks repeated requests while one is pending; the finally block
        // re-enables it even if ActivateAsync throws.
        ActivateButton.IsEnabled = false;
        StatusText.Text = "Contacting the license server...";
        try
        {
            var (success, message) = await _licensingService.ActivateAsync(_serverUrl, LicenseKeyTextBox.Text);
            StatusText.Text = message;
            // On failure the window stays open showing the returned message, so the user can try
            // another key.
            if (success)
            {
                DialogResult = true;
                Close();
            }
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Any error from launching the URL is swallowed, so a failed launch changes nothing and
        // shows no message.
        try { Process.Start(new ProcessStartInfo { FileName = _checkoutUrl, UseShellExecute = true }); }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
