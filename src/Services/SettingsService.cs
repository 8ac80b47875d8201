/*
 * Stores user settings as indented JSON under the local application data folder and keeps the
 * per-user Windows Run registry value in step with the launch-on-startup flag. Load reads the
 * file, lets an existing Run value override the stored flag, and rewrites that value when it
 * points at a different executable. Save writes the file first, then sets or deletes the Run
 * value.
 */
using DownloadManager.UI.Models;
using Microsoft.Win32;
using System.Text.Json;

namespace DownloadManager.UI.Services;

public sealed class SettingsService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "DownloadManagerV2";
    private const string StartupArguments = "--start-in-tray";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public AppSettings Load()
    {
        var settings = LoadFromDisk();
        // A non-blank Run value turns the flag on even if the file said off; with no value, the
        // file's flag stands.
        settings.LaunchOnStartup = ReadLaunchOnStartupFromRegistry(settings.LaunchOnStartup);
        if (settings.LaunchOnStartup)
        {
            // Keep the Run value pointing at the UI that actually exists: magic
            // paths go stale across updates and moves, and a stale value is a
            // silent login failure that the toggle can't fix on its own.
            RepairStartupPath();
        }
        return settings;
    }

    private static void RepairStartupPath()
    {
        var current = ResolveUiExecutablePath();
        if (string.IsNullOrWhiteSpace(current)) return;
        // The path is quoted so that folders containing spaces still launch with the tray
        // argument.
        var desired = $"\"{current}\" {StartupArguments}";
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key is null) return;
        var value = key.GetValue(RunValueName) as string;
        // Only an existing value that differs is rewritten, so repair never turns startup on by
        // itself. The comparison ignores case, as Windows paths do.
        if (value is not null
            && !string.Equals(value, desired, StringComparison.OrdinalIgnoreCase))
        {
            key.SetValue(RunValueName, desired, RegistryValueKind.String);
        }
    }

    public void Save(AppSettings settings)
    {
        // The config folder is created first because WriteAllText does not create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(GetSettingsPath())!);
        File.WriteAllText(GetSettingsPath(), JsonSerializer.Serialize(settings, JsonOptions));
        ApplyLaunchOnStartup(settings.LaunchOnStartup);
    }

    public void ApplyLaunchOnStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (key is null)
        {
            return;
        }

        if (enabled)
        {
            var executable = ResolveUiExecutablePath();
            if (!string.IsNullOrWhiteSpace(executable))
            {
                // If no executable can be resolved, enabling writes nothing and any older value
                // stays.
                key.SetValue(RunValueName, $"\"{executable}\" {StartupArguments}", RegistryValueKind.String);
            }
        }
        else
        {
            // Passing false makes an already missing value a no-op instead of an exception.
            key.DeleteValue(RunValueName, false);
        }
    }

    private static AppSettings LoadFromDisk()
    {
        var path = GetSettingsPath();
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        try
        {
            // A malformed or unreadable file, or one that deserializes to null, silently falls
            // back to default settings.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    private static bool ReadLaunchOnStartupFromRegistry(bool fallback)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var value = key?.GetValue(RunValueName) as string;
        return !string.IsNullOrWhiteSpace(value) || fallback;
    }

    private static string GetSettingsPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunValueName, "config", "settings.json");

    private static string? ResolveUiExecutablePath()
    {
        // Prefers the UI executable beside the app base, then the current process path if that
        // file exists; returns null when neither is found.
        var sibling = Path.Combine(AppContext.BaseDirectory, "DownloadManager.UI.exe");
        if (File.Exists(sibling)) return sibling;
        // Reached via a Run value, the process path IS the install path — this
        // repairs the stale "<repo>\build\..." value that made login-start inert.
        var current = Environment.ProcessPath;
        return string.IsNullOrWhiteSpace(current) || !File.Exists(current) ? null : current;
    }
}
