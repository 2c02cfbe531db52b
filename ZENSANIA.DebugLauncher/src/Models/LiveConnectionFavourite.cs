/*
 * Extends a saved connection favourite with live display state: whether it is reachable, whether a
 * check is running, and version information read from it. Each setter raises PropertyChanged for
 * itself and for the computed properties that read it. This lets bindings to StatusText,
 * StatusColor and the version displays refresh without notifications of their own. Assigning an
 * unchanged value raises nothing.
 */
using ZENSANIA.DataTransfer.DTO.Launcher;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZENSANIA.DebugLauncher.Models;

public class LiveConnectionFavourite : ConnectionFavourite, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool? _Accessible;
    public bool? Accessible
    {
        get => _Accessible;
        set
        {
            // Accessible has three states, and null means not yet known, which shows as Unknown in
            // Gray.
            if (_Accessible != value)
            {
                _Accessible = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusColor));
            }
        }
    }

    private bool _IsChecking;
    public bool IsChecking
    {
        get => _IsChecking;
        set
        {
            if (_IsChecking != value)
            {
                _IsChecking = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusColor));
            }
        }
    }

    private LeegooInformation? _LeegooInformation;
    public LeegooInformation? LeegooInformation
    {
        get => _LeegooInformation;
        set
        {
            // Compared by reference, so a new object with equal contents still notifies, while
            // editing the existing object's properties raises nothing.
            if (_LeegooInformation != value)
            {
                _LeegooInformation = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LastConnectedClientVersionDisplay));
                OnPropertyChanged(nameof(MinimalRequiredClientVersionDisplay));
            }
        }
    }

    public string LastConnectedClientVersionDisplay =>
        string.IsNullOrWhiteSpace(LeegooInformation?.LastConnectedClientVersion)
            ? "n/a"
            : LeegooInformation.LastConnectedClientVersion;

    public string MinimalRequiredClientVersionDisplay =>
        string.IsNullOrWhiteSpace(LeegooInformation?.MinimalRequiredClientVersion)
            ? "n/a"
            : LeegooInformation.MinimalRequiredClientVersion;

    public string StatusText
    {
        get
        {
            // A running check takes precedence, so the text is Checking... whatever Accessible
            // holds.
            if (IsChecking)
                return "Checking...";

            return Accessible switch
            {
                true => "Online",
                false => "Offline",
                null => "Unknown"
            };
        }
    }

    public string StatusColor
    {
        get
        {
            // Gray covers both a running check and an unknown result.
            if (IsChecking)
                return "Gray";

            return Accessible switch
            {
                true => "Green",
                false => "Red",
                null => "Gray"
            };
        }
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
