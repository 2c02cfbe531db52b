using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Service for managing application theme
/// </summary>
public interface IThemeService
{
    /// <summary>
    /// Applies the specified theme to the application
    /// </summary>
    /// <param name="theme">The theme to apply</param>
    void ApplyTheme(AppTheme theme);

    /// <summary>
    /// Gets the effective theme (resolves System to Light or Dark)
    /// </summary>
    /// <param name="theme">The theme to resolve</param>
    /// <returns>Resolved theme</returns>
    AppTheme GetEffectiveTheme(AppTheme theme);
}
