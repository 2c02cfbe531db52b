/*
 * Outcome of the dialog for copying a settings profile.
 */
namespace ZENSANIA.DebugLauncher.ViewModels;

public enum CopyAppSettingsProfileDialogResult
{
    Copy,
    Cancel
}
