/*
 * Converts between the AppTheme enum and an integer index for WPF bindings in both directions:
 * System is 0, Light is 1 and Dark is 2. An unknown enum value, an out-of-range index or input of
 * the wrong type falls back to System or 0 instead of throwing.
 */
using System.Globalization;
using System.Windows.Data;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Helpers;

public class AppThemeToIndexConverter : IValueConverter
{
    /// <summary>
    /// Shared instance, so XAML can reference the converter without declaring a resource.
    /// </summary>
    public static readonly AppThemeToIndexConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is AppTheme theme)
        {
            return theme switch
            {
                AppTheme.System => 0,
                AppTheme.Light => 1,
                AppTheme.Dark => 2,
                _ => 0
            };
        }

        return 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int index)
        {
            return index switch
            {
                0 => AppTheme.System,
                1 => AppTheme.Light,
                2 => AppTheme.Dark,
                _ => AppTheme.System
            };
        }

        return AppTheme.System;
    }
}
