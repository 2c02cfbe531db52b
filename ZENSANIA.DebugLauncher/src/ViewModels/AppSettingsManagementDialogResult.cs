namespace ZENSANIA.DebugLauncher.ViewModels;

/// <summary>
/// Dialog result for AppSettingsManagementDialog
/// </summary>
public enum AppSettingsManagementDialogResult
{
    /// <summary>
    /// Close is the dialog's only outcome.
    /// </summary>
    Close
}
