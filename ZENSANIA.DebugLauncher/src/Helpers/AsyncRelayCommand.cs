/*
 * Wraps an asynchronous delegate as a WPF command that cannot start again while a run is still in
 * progress. Execute sets a busy flag, asks WPF to requery CanExecute and awaits the delegate. It
 * then clears the flag in a finally block, so the bound control is disabled for the whole run and
 * enabled again even when the delegate throws.
 */
using System.Windows.Input;

namespace ZENSANIA.DebugLauncher.Helpers;

public class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Hooks into CommandManager's global requery, so CanExecute is also re-evaluated whenever
        // WPF suggests it.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (_isExecuting)
            return;

        _isExecuting = true;
        RaiseCanExecuteChanged();

        try
        {
            await _execute();
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CommandManager.InvalidateRequerySuggested();
    }
}
