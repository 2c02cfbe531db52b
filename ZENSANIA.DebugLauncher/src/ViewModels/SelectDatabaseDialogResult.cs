namespace ZENSANIA.DebugLauncher.ViewModels;

/// <summary>
/// Dialog result options for SelectDatabaseDialog
/// </summary>
public enum SelectDatabaseDialogResult
{
    /// <summary>
    /// Cancel is the first member and so the default value.
    /// </summary>
    Cancel,
    Ok
}
