/*
 * Runs LicensingService against a LicenseServer on a free loopback port, set up with a 7-day trial
 * and a fixed checkout URL; each test gets a fresh server and a fresh state folder, both disposed
 * afterwards. The tests cover a blank server URL, the trial start written to license.json and
 * reused, an expired trial, refused activation, and enforcement that carries on from the first
 * reply once the server stops.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DownloadManager.UI.Services;
using LicenseServerStandIn;

namespace DownloadManager.UI.Tests;

/// <summary>
/// LicensingService against the licence server stand-in, with license.json starting empty in a
/// temporary LocalApplicationData.
/// </summary>
[Collection(LocalApplicationDataCollection.Name)]
public sealed class LicensingServiceTests : IDisposable
{
    /// <summary>
    /// Given to the server and compared with TrialDaysLeft, so the reported days left come from the
    /// server's trial length.
    /// </summary>
    private const int TrialDays = 7;
    private const string CheckoutUrl = "https://checkout.example.com/buy";

    /// <summary>
    /// Field initializers run before the constructor, so XDG_DATA_HOME already points at the
    /// temporary folder before the server starts or any service reads state.
    /// </summary>
    private readonly TemporaryLocalApplicationData _data = new();
    private readonly LicenseServer _server;
    private readonly string _serverUrl;

    public LicensingServiceTests()
    {
        var port = FindFreePort();
        _serverUrl = $"http://127.0.0.1:{port}/";
        _server = new LicenseServer(port, TrialDays, CheckoutUrl);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        _data.Dispose();
    }

    private string LicenseFilePath => Path.Combine(_data.StateFolder, "license.json");

    [Fact]
    public async Task A_blank_server_url_leaves_licensing_unenforced()
    {
        // A URL of spaces only counts as blank and gives NotEnforced.
        var status = await new LicensingService().GetStatusAsync("  ");

        Assert.Equal(LicenseAccess.NotEnforced, status.Access);
    }

    [Fact]
    public async Task The_first_enforced_launch_starts_a_trial_that_a_later_launch_keeps()
    {
        // The first call with a real URL starts the trial, and the whole status record matches,
        // with all TrialDays left.
        var first = await new LicensingService().GetStatusAsync(_serverUrl);

        Assert.Equal(new LicenseStatus(LicenseAccess.Trial, $"Trial: {TrialDays} day(s) left.", TrialDays, CheckoutUrl), first);
        using (var state = JsonDocument.Parse(File.ReadAllText(LicenseFilePath)))
        {
            // The trial start is stored as a JSON number of Unix seconds, the same form the
            // expired-trial test writes by hand.
            Assert.Equal(JsonValueKind.Number, state.RootElement.GetProperty("TrialStartedUtc").ValueKind);
        }

        // A second service instance reads the saved start and gives an equal status, so the trial
        // is not restarted.
        Assert.Equal(first, await new LicensingService().GetStatusAsync(_serverUrl));
    }

    [Fact]
    public async Task A_trial_older_than_its_length_is_blocked_with_the_checkout_url()
    {
        // One day past the trial length, in Unix seconds: with 7 days this is 8 days ago.
        var started = DateTimeOffset.UtcNow.AddDays(-(TrialDays + 1)).ToUnixTimeSeconds();
        Directory.CreateDirectory(_data.StateFolder);
        // Two dollar signs keep the single JSON braces literal, so only {{started}} is filled in.
        File.WriteAllText(LicenseFilePath, $$"""{"TrialStartedUtc":{{started}}}""");

        var status = await new LicensingService().GetStatusAsync(_serverUrl);

        Assert.Equal(LicenseAccess.Blocked, status.Access);
        Assert.Equal(CheckoutUrl, status.CheckoutUrl);
    }

    [Fact]
    public async Task Activation_is_refused_with_the_server_error_and_a_blank_key_is_not_sent()
    {
        var service = new LicensingService();

        // The server's refusal text comes back as the message, while a key of spaces only gets a
        // separate local message.
        Assert.Equal((false, "This stand-in licence server cannot activate licence keys."), await service.ActivateAsync(_serverUrl, "abcd-1234"));
        Assert.Equal((false, "Enter a license key first."), await service.ActivateAsync(_serverUrl, "   "));
        // Both failed activations leave the trial in force.
        Assert.Equal(LicenseAccess.Trial, (await service.GetStatusAsync(_serverUrl)).Access);
    }

    [Fact]
    public async Task The_cached_config_still_enforces_when_the_server_is_gone()
    {
        await new LicensingService().GetStatusAsync(_serverUrl);
        // Stop only; the Dispose at the end still disposes the server.
        _server.Stop();

        // A new instance with the server down still reports the trial with all days left, from
        // what the first call stored.
        var status = await new LicensingService().GetStatusAsync(_serverUrl);

        Assert.Equal(LicenseAccess.Trial, status.Access);
        Assert.Equal(TrialDays, status.TrialDaysLeft);
    }

    private static int FindFreePort()
    {
        // Port 0 lets the system pick an unused loopback port, which is read back from
        // LocalEndpoint.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
