using System.Windows;
using DownloadManager.UI.Services;

namespace DownloadManager.UI;

public partial class App : Application
{
    /// <summary>
    /// The argument SettingsService writes into the Run key for a start at login.
    /// </summary>
    private const string StartInTrayArgument = "--start-in-tray";

    private BrowserCapturePipeServer? _capturePipeServer;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = new SettingsService().Load();
        var startInTray = e.Args.Contains(StartInTrayArgument);
        var commandLineUrl = e.Args.FirstOrDefault(argument => argument != StartInTrayArgument);

        // An instance that is already running takes the URL, so this one has nothing left to do.
        if (commandLineUrl is not null
            && await BrowserCapturePipeServer.TrySendAsync(new BrowserCaptureRequest { Url = commandLineUrl, Source = "command line" }))
        {
            Shutdown();
            return;
        }

        // ShutdownMode stays OnExplicitShutdown until here, or closing the licence dialog, the
        // only window so far, would end the app.
        if (!await new LicensingService().EnsureEntitledAsync(null, settings.LicenseServerUrl))
        {
            Shutdown();
            return;
        }

        ServiceClient.EnsureServiceStarted();
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        if (startInTray)
        {
            mainWindow.WindowState = WindowState.Minimized;
        }

        mainWindow.Show();
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // The add flow is posted, not run inline: the pipe's "ok" reply waits for this handler,
        // and the sender gives up after 1.2 s while the add dialog would still be open.
        _capturePipeServer = new BrowserCapturePipeServer(
            Dispatcher,
            capture => Dispatcher.BeginInvoke(() => mainWindow.AddDownloadAsync(capture.Url, capture.FileName)));
        _capturePipeServer.Start();

        if (commandLineUrl is not null)
        {
            await mainWindow.AddDownloadAsync(commandLineUrl, string.Empty);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _capturePipeServer?.Dispose();
        base.OnExit(e);
    }
}
