/*
 * Decides whether the app may run by combining a server-fetched config, a locally stored signed
 * entitlement and a trial clock that starts on first use. GetStatusAsync fetches the config,
 * falling back to a cached copy, then re-verifies the stored entitlement through
 * TryGetValidEntitlement and TryVerifyEntitlement, and otherwise starts or reads the trial start
 * time. ActivateAsync posts the key and a hashed machine id to the server, checks the returned RSA
 * signature and claims, and persists the entitlement. RefreshEntitlementAsync reuses ActivateAsync
 * for background renewal. All mutable state sits in one LicenseState object that is accessed under
 * _sync and written to license.json after each change.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DownloadManager.UI.Services;

/// <summary>
/// Client-side licensing: online activation against a license server.
///
/// The server signs a small JSON payload with its private key; the client verifies the
/// signature with the public key below before it believes anything.
/// </summary>
public sealed class LicensingService
{
    // Safe to ship: it can only verify, never forge.
    private const string SigningPublicKeyBase64 =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAn+s804hEFMxOHtGnu8qAB0NaKTwQbWmXFJ/rrb/E3mgPRzqp6mm2NE8Cq9OVLj+NgvOLRkyC8bC5kggRmKcqKe5OgHv2WBU5lvyTcxSH5Du7hJSL6rfV9XEnstqcUM5/XnC/wYLxujgaNX4065HNKNM60Ll1YAl1JWiddH4Q5ACUCrPuCIrpjjoXVGmqsXabABGyKKK0WWTxWMZtKACQABNbkNmbpvLuMxNCgR5NG0+gBfARNIRDPP4zwaCtMIifodkRmhyIeRql7fKSyQ58yXbCTAIoBFQoj950GKxJNIcr3phMDzvjV9o6+OolmqW4R4WAkaClfknNmseCfOPvywIDAQAB";

    /// <summary>
    /// One client shared by every call; the five-second timeout bounds how long a status check
    /// waits on an unreachable server before it falls back to the cached config.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Persisted shape of license.json. The entitlement is kept as the exact payload string plus
    /// its signature rather than as parsed fields, so it can be re-verified on every status check.
    /// </summary>
    private sealed class LicenseState
    {
        public string? LicenseKey { get; set; }
        public string? EntitlementPayload { get; set; }
        public string? EntitlementSignature { get; set; }
        public long? TrialStartedUtc { get; set; }
        public RemoteConfig? CachedConfig { get; set; }
    }

    /// <summary>
    /// Server-controlled switches. When no config has ever been fetched, the default instance has
    /// EnforceLicensing false, so the app runs unrestricted; TrialDays is 14 when the JSON omits
    /// it.
    /// </summary>
    public sealed class RemoteConfig
    {
        [JsonPropertyName("enforceLicensing")]
        public bool EnforceLicensing { get; set; }

        [JsonPropertyName("trialDays")]
        public int TrialDays { get; set; } = 14;

        [JsonPropertyName("checkoutUrl")]
        public string CheckoutUrl { get; set; } = string.Empty;
    }

    private sealed class ActivateResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("entitlement")]
        public EntitlementEnvelope? Entitlement { get; set; }
    }

    private sealed class EntitlementEnvelope
    {
        [JsonPropertyName("payload")]
        public string Payload { get; set; } = string.Empty;

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>
    /// Signed claims; both timestamps are Unix seconds and are compared against NowUtc.
    /// </summary>
    private sealed class EntitlementPayload
    {
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("machineId")]
        public string MachineId { get; set; } = string.Empty;

        [JsonPropertyName("plan")]
        public string Plan { get; set; } = string.Empty;

        [JsonPropertyName("issuedUtc")]
        public long IssuedUtc { get; set; }

        [JsonPropertyName("expiresUtc")]
        public long ExpiresUtc { get; set; }
    }

    private LicenseState _state;
    /// <summary>
    /// Set while a background renewal runs, so GetStatusAsync cannot start a second one.
    /// </summary>
    private bool _refreshInFlight;
    /// <summary>
    /// Guards _state and _refreshInFlight, because the fire-and-forget renewal can run alongside
    /// status checks and activation.
    /// </summary>
    private readonly object _sync = new();

    public LicensingService()
    {
        // Loaded once; later changes are made in memory and written back through SaveState.
        _state = LoadState();
    }

    /// <summary>
    /// Recomputed on every access, which reads the registry and hashes again.
    /// </summary>
    public string MachineId => ComputeMachineId();

    /// <summary>
    /// Decides what the app should do right now. The trial clock starts at first run,
    /// not at install time.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(string serverUrl)
    {
        serverUrl = NormalizeServerUrl(serverUrl);
        // An empty URL turns licensing off entirely, with no network call.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return new LicenseStatus(LicenseAccess.NotEnforced, "Licensing is not configured.", 0, "");
        }

        RemoteConfig config = await GetRemoteConfigAsync(serverUrl);
        if (!config.EnforceLicensing)
        {
            return new LicenseStatus(LicenseAccess.NotEnforced, "License enforcement is currently disabled.", 0, "");
        }

        EntitlementPayload? entitlement = TryGetValidEntitlement();
        if (entitlement is not null)
        {
            // Integer division truncates, so an entitlement expiring in 3.9 days gives 3 and
            // triggers renewal. Expired entitlements never reach here because
            // TryGetValidEntitlement rejects them.
            int daysLeft = Math.Max(0, (int)((entitlement.ExpiresUtc - NowUtc()) / 86400));
            if (daysLeft <= 3)
            {
                // Near expiry: quietly renew in the background, the user does nothing.
                _ = RefreshEntitlementAsync(serverUrl);
            }

            return new LicenseStatus(LicenseAccess.Licensed, $"Licensed ({entitlement.Plan}).", 0, config.CheckoutUrl);
        }

        long trialStart;
        // The check and the first save share the lock, so concurrent callers record a single start
        // time.
        lock (_sync)
        {
            if (!_state.TrialStartedUtc.HasValue)
            {
                _state.TrialStartedUtc = NowUtc();
                SaveState(_state);
            }

            trialStart = _state.TrialStartedUtc.Value;
        }

        // The cast to long comes before the multiply. Example: a start of 1,000,000 with 14 days
        // ends at 1,000,000 + 1,209,600 = 2,209,600.
        long trialEnds = trialStart + (long)config.TrialDays * 86400;
        long now = NowUtc();
        if (now < trialEnds)
        {
            // Rounds up and floors at 1, so 0.2 days remaining still reads "1 day(s) left" until
            // the last second.
            int daysLeft = Math.Max(1, (int)Math.Ceiling((trialEnds - now) / 86400d));
            return new LicenseStatus(LicenseAccess.Trial, $"Trial: {daysLeft} day(s) left.", daysLeft, config.CheckoutUrl);
        }

        return new LicenseStatus(
            LicenseAccess.Blocked,
            "The trial has ended. Enter a license key to continue.",
            0,
            config.CheckoutUrl);
    }

    /// <summary>
    /// Called on launch. Shows the activation window whenever the gate is closed and only
    /// lets the app continue once the license has been accepted.
    /// </summary>
    public async Task<bool> EnsureEntitledAsync(System.Windows.Window? owner, string serverUrl)
    {
        // Only Blocked opens the window; NotEnforced, Trial and Licensed all let the app continue.
        LicenseStatus status = await GetStatusAsync(serverUrl);
        if (status.Access != LicenseAccess.Blocked)
        {
            return true;
        }

        bool opened = false;

        // The window is created and shown on the UI thread; ShowDialog blocks inside this callback
        // until closed, and its result is captured in opened.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            LicenseWindow window = new(this, serverUrl, status);
            // An owner is assigned only when it is actually visible.
            if (owner?.IsVisible == true)
            {
                window.Owner = owner;
            }

            opened = window.ShowDialog() == true;
        });

        if (!opened)
        {
            return false;
        }

        // Rechecks status, since a true dialog result alone does not prove a valid entitlement is
        // now stored.
        status = await GetStatusAsync(serverUrl);
        return status.Access != LicenseAccess.Blocked;
    }

    /// <summary>
    /// Validates a key with the server and stores the signed entitlement. The entitlement is
    /// verified locally before it is trusted, so a spoofed server still cannot unlock the
    /// app without holding the signing key.
    /// </summary>
    public async Task<(bool Success, string Message)> ActivateAsync(string serverUrl, string licenseKey)
    {
        serverUrl = NormalizeServerUrl(serverUrl);
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return (false, "No license server is configured.");
        }

        // The normalized key is both sent and compared with the signed LicenseKey, so the server
        // must return it in upper case.
        licenseKey = licenseKey.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return (false, "Enter a license key first.");
        }

        try
        {
            using HttpResponseMessage response = await HttpClient.PostAsJsonAsync(
                serverUrl + "/activate",
                new { key = licenseKey, machineId = MachineId });

            // A non-JSON body throws here and is reported through the catch below with the
            // exception message.
            ActivateResponse? payload = await response.Content.ReadFromJsonAsync<ActivateResponse>();
            if (payload is null || !payload.Ok || payload.Entitlement is null)
            {
                return (false, payload?.Error ?? $"Activation failed ({(int)response.StatusCode}).");
            }

            // The signature is checked before any claim is read.
            if (!TryVerifyEntitlement(payload.Entitlement.Payload, payload.Entitlement.Signature, out EntitlementPayload? verified)
                || verified is null)
            {
                return (false, "The server returned an invalid entitlement.");
            }

            if (!string.Equals(verified.MachineId, MachineId, StringComparison.Ordinal))
            {
                return (false, "The entitlement was issued for a different machine.");
            }

            // Rejects entitlements already expired, issued more than 300 seconds ahead of local
            // time, with a non-positive lifetime, or issued for another key.
            if (verified.ExpiresUtc <= NowUtc()
                || verified.IssuedUtc > NowUtc() + 300
                || verified.ExpiresUtc <= verified.IssuedUtc
                || !string.Equals(verified.LicenseKey, licenseKey, StringComparison.Ordinal))
            {
                return (false, "The entitlement is expired or does not match this license key.");
            }

            lock (_sync)
            {
                // The raw payload string is stored rather than a re-serialized copy, because the
                // signature covers exactly those bytes.
                _state.LicenseKey = licenseKey;
                _state.EntitlementPayload = payload.Entitlement.Payload;
                _state.EntitlementSignature = payload.Entitlement.Signature;
                SaveState(_state);
            }

            return (true, $"Activated ({verified.Plan}).");
        }
        catch (Exception exception)
        {
            return (false, "Could not reach the license server: " + exception.Message);
        }
    }

    /// <summary>
    /// Renewal is a full ActivateAsync with the stored key. On success it overwrites the stored
    /// entitlement; on failure the old one stays until it expires.
    /// </summary>
    private async Task RefreshEntitlementAsync(string serverUrl)
    {
        string? key;
        lock (_sync)
        {
            // A concurrent call returns at once without touching the flag.
            if (_refreshInFlight)
            {
                return;
            }

            _refreshInFlight = true;
            key = _state.LicenseKey;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                // ActivateAsync reports failures in its result rather than throwing, so the result
                // is discarded.
                _ = await ActivateAsync(serverUrl, key);
            }
        }
        catch
        {
            // Background renewal; the next launch will try again.
        }
        finally
        {
            lock (_sync)
            {
                _refreshInFlight = false;
            }
        }
    }

    /// <summary>
    /// The strings are copied under the lock and verified outside it, so the RSA work never holds
    /// _sync.
    /// </summary>
    private EntitlementPayload? TryGetValidEntitlement()
    {
        string? payload, signature;
        lock (_sync)
        {
            payload = _state.EntitlementPayload;
            signature = _state.EntitlementSignature;
        }

        if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(signature))
        {
            return null;
        }

        if (!TryVerifyEntitlement(payload, signature, out EntitlementPayload? parsed) || parsed is null)
        {
            return null;
        }

        // Unlike ActivateAsync, only the machine and expiry are checked here, not the license key
        // or issue time.
        if (!string.Equals(parsed.MachineId, MachineId, StringComparison.Ordinal) || parsed.ExpiresUtc <= NowUtc())
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// The signature is PKCS#1 v1.5 over the SHA-256 of the payload's UTF-8 bytes. Bad base64, a
    /// key import error or invalid JSON all return false with parsed left null.
    /// </summary>
    private static bool TryVerifyEntitlement(string payload, string signature, out EntitlementPayload? parsed)
    {
        parsed = null;
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SigningPublicKeyBase64), out _);
            bool ok = rsa.VerifyData(
                Encoding.UTF8.GetBytes(payload),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            if (!ok)
            {
                return false;
            }

            // Deserialization happens only after the signature passes.
            parsed = JsonSerializer.Deserialize<EntitlementPayload>(payload);
            return parsed is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each successful fetch replaces and persists the cache. On a network error, a timeout or a
    /// null body, the last cached config is used, and with none cached, the defaults.
    /// </summary>
    private async Task<RemoteConfig> GetRemoteConfigAsync(string serverUrl)
    {
        try
        {
            RemoteConfig? fetched = await HttpClient.GetFromJsonAsync<RemoteConfig>(serverUrl + "/config");
            if (fetched is not null)
            {
                lock (_sync)
                {
                    _state.CachedConfig = fetched;
                    SaveState(_state);
                }

                return fetched;
            }
        }
        catch
        {
            // Fall through to the cached copy.
        }

        lock (_sync)
        {
            return _state.CachedConfig ?? new RemoteConfig();
        }
    }

    private static string NormalizeServerUrl(string? serverUrl)
    {
        // Trailing slashes are removed so that appending "/config" or "/activate" yields a single
        // slash.
        return string.IsNullOrWhiteSpace(serverUrl) ? string.Empty : serverUrl.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Whole seconds since the Unix epoch, the unit used by every stored timestamp.
    /// </summary>
    private static long NowUtc() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// A stable, non-reversible machine identifier. The machine GUID is hashed, so the raw
    /// GUID never leaves the machine.
    /// </summary>
    private static string ComputeMachineId()
    {
        // The fixed prefix is hashed together with the machine value.
        string seed = "uadl";
        try
        {
            using RegistryKey? machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            // Uses the machine name when the registry value is missing or not a string. The 64-bit
            // view is opened explicitly so a 32-bit process reads the same key.
            seed += machineKey?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch
        {
            seed += Environment.MachineName;
        }

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Keeps the first 32 hex characters, which is 16 of the 32 hash bytes, in lower case. The
        // same inputs always give the same id, which is what lets it match the id the server
        // signed.
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    private static string StateFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DownloadManagerV2",
        "license.json");

    private static LicenseState LoadState()
    {
        try
        {
            if (File.Exists(StateFilePath))
            {
                // A file containing JSON null also yields a fresh state.
                return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(StateFilePath)) ?? new LicenseState();
            }
        }
        catch
        {
            // A corrupt file just restarts the trial clock rather than crashing the app.
        }

        return new LicenseState();
    }

    private static void SaveState(LicenseState state)
    {
        try
        {
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
            File.WriteAllText(StateFilePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best effort; the worst case is the trial window restarts.
        }
    }
}
