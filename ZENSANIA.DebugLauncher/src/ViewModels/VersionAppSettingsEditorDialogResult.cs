namespace ZENSANIA.DebugLauncher.ViewModels;

/// <summary>
/// Dialog result for VersionAppSettingsEditorDialog
/// </summary>
public enum VersionAppSettingsEditorDialogResult
{
    /// <summary>
    /// Close is the dialog's only outcome.
    /// </summary>
    Close
}
