/*
 * ICommand implementations that wrap delegates, one without a parameter and one with a typed
 * parameter. Neither raises CanExecuteChanged itself; subscribers are passed to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute when it suggests a requery.
 */
using System.Windows.Input;

namespace ZENSANIA.DebugLauncher.Helpers;

/// <summary>
/// Command for synchronous work; availability is re-queried through the CommandManager.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // The action is required and checked here, at construction.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Without a predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}

/// <summary>
/// Command taking a parameter of type T; null becomes default(T), and text is parsed for an enum T.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The parameter is converted before the predicate runs, so enum text that does not parse
    /// throws here as well.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Convert(parameter));

    /// <summary>
    /// Enum.Parse is case-sensitive here: with an enum member Dark, "Dark" parses but "dark" throws
    /// ArgumentException. A parameter of another type, such as an int when T is string, becomes
    /// default(T).
    /// </summary>
    private static T Convert(object? parameter) => parameter switch
    {
        T value => value,
        string text when typeof(T).IsEnum => (T)Enum.Parse(typeof(T), text),
        _ => default!
    };
}
