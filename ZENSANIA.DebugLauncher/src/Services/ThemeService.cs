/*
 * Turns the chosen AppTheme into a WPF-UI ApplicationTheme and applies it with the Mica backdrop
 * and accent update. The System choice is resolved from the Windows personalization registry key.
 * Light results only when AppsUseLightTheme is 1. A missing key or value, a registry error, or an
 * unrecognized enum value all give Dark.
 */
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using Wpf.Ui.Appearance;

namespace ZENSANIA.DebugLauncher.Services;

public class ThemeService : IThemeService
{
    public void ApplyTheme(AppTheme theme)
    {
        var effectiveTheme = GetEffectiveTheme(theme);
        // Only Dark maps to Dark; the effective theme is never System here, so everything else
        // becomes Light.
        var applicationTheme = effectiveTheme == AppTheme.Dark 
            ? ApplicationTheme.Dark 
            : ApplicationTheme.Light;
        
        ApplicationThemeManager.Apply(
            applicationTheme,
            Wpf.Ui.Controls.WindowBackdropType.Mica,
            updateAccent: true
        );
    }
    
    public AppTheme GetEffectiveTheme(AppTheme theme)
    {
        return theme switch
        {
            AppTheme.Light => AppTheme.Light,
            AppTheme.Dark => AppTheme.Dark,
            AppTheme.System => GetSystemTheme(),
            _ => AppTheme.Dark
        };
    }
    
    private static AppTheme GetSystemTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            
            // The value must come back as an int (a DWORD). Any other type or a null key falls
            // through to Dark.
            if (key?.GetValue("AppsUseLightTheme") is int lightTheme)
            {
                return lightTheme == 1 ? AppTheme.Light : AppTheme.Dark;
            }
        }
        catch
        {
            // Fallback if registry access fails
        }
        
        return AppTheme.Dark;
    }
}
