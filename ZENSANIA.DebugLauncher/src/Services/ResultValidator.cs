using Wpf.Ui;

namespace ZENSANIA.DebugLauncher.Services;

/// <summary>
/// Centralized Result validation service following SOLID principles.
/// Provides consistent error handling across the application.
/// </summary>
public static class ResultValidator
{
    /// <summary>
    /// Stays null until SetSnackbarService is called; success messages are silently skipped before
    /// then.
    /// </summary>
    private static ISnackbarService? _snackbarService;

    /// <summary>
    /// Sets the snackbar service for displaying success messages.
    /// Should be called once during application initialization.
    /// </summary>
    public static void SetSnackbarService(ISnackbarService snackbarService)
    {
        _snackbarService = snackbarService;
    }

    /// <summary>
    /// Validates a Result and displays error dialog if operation failed.
    /// </summary>
    public static bool Validate(DataTransfer.DTO.Common.Result result, bool showSuccessMessage = false, string? successMessage = null)
    {
        if (result.Successful)
        {
            if (showSuccessMessage)
                ShowSuccessMessage(successMessage ?? result.ShortMessage ?? "Operation completed successfully");
            return true;
        }

        // Failure always shows a modal dialog, which blocks until the user closes it, then returns
        // false.
        ShowErrorDialog(result);
        return false;
    }

    /// <summary>
    /// Validates a Result<T> and displays error dialog if operation failed.
    /// </summary>
    public static bool Validate<T>(DataTransfer.DTO.Common.Result<T> result, bool showSuccessMessage = false, string? successMessage = null)
    {
        if (result.Successful)
        {
            if (showSuccessMessage)
                ShowSuccessMessage(successMessage ?? result.ShortMessage ?? "Operation completed successfully");
            return true;
        }

        ShowErrorDialog(result);
        return false;
    }

    /// <summary>
    /// Validates an OperationResult and displays error dialog if operation failed.
    /// </summary>
    public static bool Validate(DataTransfer.DTO.Common.OperationResult operationResult, bool showSuccessMessage = false, string? successMessage = null)
    {
        if (operationResult.Successful)
        {
            if (showSuccessMessage)
                ShowSuccessMessage(successMessage ?? operationResult.ShortMessage ?? "Operation completed successfully");
            return true;
        }

        ShowErrorDialog(operationResult);
        return false;
    }

    /// <summary>
    /// Result and Result&lt;T&gt; are passed here too, so they must be usable as an
    /// OperationResult.
    /// </summary>
    private static void ShowErrorDialog(DataTransfer.DTO.Common.OperationResult operationResult)
    {
        // Invoke marshals to the UI thread and waits, so callers on background threads are blocked
        // until the dialog closes.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var errorDialog = new Views.Error.ErrorDialog(
                title: "Error",
                shortMessage: operationResult.ShortMessage ?? "An unknown error occurred",
                detailedMessage: operationResult.DetailedMessage);

            // An owner is only set when the main window is loaded, since an unloaded window cannot
            // own a dialog; early errors show unowned.
            if (System.Windows.Application.Current.MainWindow != null &&
                System.Windows.Application.Current.MainWindow.IsLoaded)
            {
                errorDialog.Owner = System.Windows.Application.Current.MainWindow;
            }

            errorDialog.ShowDialog();
        });
    }

    private static void ShowSuccessMessage(string message)
    {
        // The snackbar is shown on the UI thread; with no service set, the call does nothing and
        // raises no error.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (_snackbarService != null)
                _snackbarService.Show(
                    title: "Success",
                    message: message,
                    appearance: Wpf.Ui.Controls.ControlAppearance.Success,
                    icon: new Wpf.Ui.Controls.SymbolIcon(Wpf.Ui.Controls.SymbolRegular.Checkmark20),
                    timeout: TimeSpan.FromSeconds(3));
        });
    }
}
