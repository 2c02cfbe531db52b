using System.IO;
using System.Text.Json;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using Force.DeepCloner;

namespace ZENSANIA.DebugLauncher.Services;

/// <summary>
/// Loads and saves LauncherSettings as indented JSON in one per-user file and keeps the current
/// instance in memory. The constructor starts from defaults, and LoadSettingsAsync must be called
/// to replace them with the file contents. Settings exposes the live instance. GetSettingsCopy
/// returns a deep clone that can be edited and then committed with SaveSettingsAsync(settings).
/// </summary>
public class SettingsService : ISettingsService
{
    private LauncherSettings _settings;
    private readonly string _settingsFilePath;

    public LauncherSettings Settings => _settings;

    public SettingsService()
    {
        _settings = new LauncherSettings();
        _settingsFilePath = GetSettingsFilePath();
    }

    public LauncherSettings GetSettingsCopy()
    {
        return _settings.DeepClone();
    }

    public async Task LoadSettingsAsync()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                var json = await File.ReadAllTextAsync(_settingsFilePath);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // A file containing just null deserializes to null, so the current settings
                    // are kept.
                    var loaded = JsonSerializer.Deserialize<LauncherSettings>(json);
                    if (loaded != null)
                        _settings = loaded;
                }
            }
        }
        catch (Exception)
        {
            // Any read or parse failure silently resets to defaults, discarding any settings
            // loaded earlier.
            _settings = new LauncherSettings();
        }
    }

    public async Task SaveSettingsAsync()
    {
        await SaveSettingsAsync(_settings);
    }

    public async Task SaveSettingsAsync(LauncherSettings settings)
    {
        // A null argument is ignored without writing anything.
        if (settings == null) return;

        try
        {
            var directory = Path.GetDirectoryName(_settingsFilePath);
            // Recreates the folder if it was removed after the constructor resolved the path.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(settings, options);
            await File.WriteAllTextAsync(_settingsFilePath, json);
            // Adopted only after the write succeeds. A failed write leaves the in-memory settings
            // unchanged and the exception reaches the caller.
            _settings = settings;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Prefers AppData\ZENSANIA\ZENSANIA.DebugLauncher\LauncherSettings.json and creates its folder
    /// as a side effect. If that throws, it uses the executable's base directory instead.
    /// </summary>
    private static string GetSettingsFilePath()
    {
        try
        {
            string userAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZENSANIA",
                "ZENSANIA.DebugLauncher",
                "LauncherSettings.json");
            
            string? directory = Path.GetDirectoryName(userAppData);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
                return userAppData;
            }
        }
        catch
        {
            // Fall back to executable directory if AppData is not accessible
        }
        
        // Fallback to executable directory
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherSettings.json");
    }
}
