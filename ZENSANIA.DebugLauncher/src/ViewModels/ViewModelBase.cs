using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZENSANIA.DebugLauncher.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // Commands re-query their Can* conditions, which follow these notifications.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Sets the field and notifies; false when the value was already equal.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
