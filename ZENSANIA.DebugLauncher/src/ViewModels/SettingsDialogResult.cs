namespace ZENSANIA.DebugLauncher.ViewModels;

/// <summary>
/// Dialog result options for SettingsDialog
/// </summary>
public enum SettingsDialogResult
{
    Ok,
    Cancel,
    /// <summary>
    /// Error reports that the settings could not be handled.
    /// </summary>
    Error
}
