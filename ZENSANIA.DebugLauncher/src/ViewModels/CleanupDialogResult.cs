namespace ZENSANIA.DebugLauncher.ViewModels;

/// <summary>
/// Dialog result options for CleanupDialog
/// </summary>
public enum CleanupDialogResult
{
    None,
    /// <summary>
    /// StartCleanup applies the retention limits; CleanAll deletes all versions.
    /// </summary>
    StartCleanup,
    CleanAll,
    Cancel
}
