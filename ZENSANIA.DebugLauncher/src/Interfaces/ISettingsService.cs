using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Service for managing settings
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Gets the current settings
    /// </summary>
    LauncherSettings Settings { get; }

    /// <summary>
    /// Returns an independent settings copy for dialogs so Cancel does not roll back app-wide state.
    /// </summary>
    LauncherSettings GetSettingsCopy();

    /// <summary>
    /// Loads settings from encrypted file
    /// </summary>
    Task LoadSettingsAsync();

    /// <summary>
    /// Saves current settings to encrypted file
    /// </summary>
    Task SaveSettingsAsync();

    /// <summary>
    /// Saves the supplied settings copy and publishes it as the current settings.
    /// </summary>
    Task SaveSettingsAsync(LauncherSettings settings);
}
