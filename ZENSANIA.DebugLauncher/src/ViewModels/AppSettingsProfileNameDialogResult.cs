/*
 * Outcome of the dialog for naming a new profile.
 */
namespace ZENSANIA.DebugLauncher.ViewModels;

public enum AppSettingsProfileNameDialogResult
{
    Create,
    Cancel
}
