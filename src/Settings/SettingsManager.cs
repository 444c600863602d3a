/*
 * Persists launcher settings as indented JSON in settings.json and creates its folder on
 * construction. Loading never throws for a missing, unreadable or unparseable file; each case
 * returns the built-in defaults instead.
 */
using System.Text.Json;

namespace PelvaVex.Settings;

public class SettingsManager
{
    private readonly string _settingsPath;
    private const string SettingsFileName = "settings.json";

    public SettingsManager(string? settingsDirectory = null)
    {
        if (string.IsNullOrEmpty(settingsDirectory))
        {
            settingsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelvaVex"
            );
        }

        Directory.CreateDirectory(settingsDirectory);
        _settingsPath = Path.Combine(settingsDirectory, SettingsFileName);
    }

    public async Task<LauncherSettings> LoadSettingsAsync()
    {
        if (!File.Exists(_settingsPath))
        {
            return GetDefaultSettings();
        }

        try
        {
            var json = await File.ReadAllTextAsync(_settingsPath);
            var settings = JsonSerializer.Deserialize<LauncherSettings>(json);
            // The JSON literal null deserializes to null, which also falls back to defaults.
            return settings ?? GetDefaultSettings();
        }
        catch
        {
            return GetDefaultSettings();
        }
    }

    public async Task SaveSettingsAsync(LauncherSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // Overwrites the whole file; the constructor already created the directory, so no check is
        // needed here.
        await File.WriteAllTextAsync(_settingsPath, json);
    }

    private LauncherSettings GetDefaultSettings()
    {
        // The default install path sits under the user's local application data, with automatic
        // update checks turned on.
        return new LauncherSettings(
            InstallPath: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Games",
                "DRANORENZONE"
            ),
            BandwidthLimitKBps: 0,
            AutoUpdateCheck: true
        );
    }
}
