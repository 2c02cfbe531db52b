using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZENSANIA.DebugLauncher.ViewModels;
using Wpf.Ui.Controls;

namespace ZENSANIA.DebugLauncher.Views.SelectDatabase
{
    /// <summary>
    /// Interaction logic for SelectDatabaseView.xaml
    /// </summary>
    public partial class SelectDatabaseView : FluentWindow
    {
        private SelectDatabaseViewModel? _viewModel;
        /// <summary>
        /// Parameterless constructor leaves no view model attached until SetViewModel is called.
        /// </summary>
        public SelectDatabaseView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the SelectDatabaseView class with the specified view model and configures data context and event
        /// handling.
        /// </summary>
        /// <remarks>Use this constructor to initialize the select database dialog with a prepared view
        /// model. The dialog will automatically subscribe to relevant events from the view model, such as dialog
        /// closure and focus requests, ensuring proper interaction and cleanup.</remarks>
        /// <param name="viewModel">The view model to use for data binding and event handling for the select database dialog. Cannot be null.</param>
        public SelectDatabaseView(SelectDatabaseViewModel viewModel) : this()
        {
            SetViewModel(viewModel);
        }

        /// <summary>
        /// Assigns the specified view model to the view and subscribes to its dialog events.
        /// </summary>
        /// <remarks>Any existing view model subscriptions are removed before the new view model is
        /// assigned. This method should be called when switching to a different view model for the view. Ensure that
        /// only one view model is active at a time to prevent event leaks.</remarks>
        /// <param name="viewModel">The view model to bind to the view. Cannot be null.</param>
        public void SetViewModel(SelectDatabaseViewModel viewModel)
        {
            // Detach from the previous view model first so its events cannot close or refocus this
            // window after being replaced.
            if (_viewModel != null)
            {
                _viewModel.DialogClosed -= OnDialogClosed;
                _viewModel.FocusSearchRequested -= OnFocusSearchRequested;
            }

            // Null is rejected before the field is touched, so a failed call leaves the old view
            // model already unsubscribed but still assigned.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;

            // Subscribe to dialog closed event
            _viewModel.DialogClosed += OnDialogClosed;
            _viewModel.FocusSearchRequested += OnFocusSearchRequested;
        }

        /// <summary>
        /// Releases resources used by the current view model and detaches event handlers.
        /// </summary>
        /// <remarks>Call this method to clean up subscriptions and dispose of resources associated with
        /// the active view model. After calling this method, the view model reference is cleared and the dialog should
        /// not be used until a new view model is assigned.</remarks>
        public void DisposeViewModel()
        {
            // Safe to call twice: the second call finds _viewModel null and does nothing.
            if (_viewModel != null)
            {
                _viewModel.DialogClosed -= OnDialogClosed;
                _viewModel.FocusSearchRequested -= OnFocusSearchRequested;
                _viewModel.Dispose();
                _viewModel = null;
            }
        }

        /// <summary>
        /// Handles the closing of the dialog by setting the appropriate result and releasing resources.
        /// </summary>
        /// <remarks>This method is typically called in response to an event indicating the dialog should
        /// close. It sets the dialog result based on the specified value, closes the dialog, and disposes of any
        /// associated view model resources.</remarks>
        /// <param name="sender">The source of the dialog closed event. This parameter can be null if the event has no sender.</param>
        /// <param name="result">The result produced by the dialog when it is closed, indicating whether the user confirmed with OK or
        /// cancelled.</param>
        private void OnDialogClosed(object? sender, SelectDatabaseDialogResult result)
        {
            // DialogResult must be set before Close, and only works when the window was opened
            // with ShowDialog; any result other than Ok becomes false.
            DialogResult = result == SelectDatabaseDialogResult.Ok;
            Close();
            // The view model is disposed after Close, so handlers that run during closing can
            // still read it; afterwards _viewModel is null and all keyboard commands do nothing.
            DisposeViewModel();
        }

        /// <summary>
        /// Restores focus to the search text box when a focus search request is received.
        /// </summary>
        /// <remarks>This method is typically used to ensure that the search text box regains input focus,
        /// such as after a search operation completes. The method has no effect if the SearchTextBox is not found or
        /// not available.</remarks>
        /// <param name="sender">The source of the focus search request. This can be null if the event has no sender.</param>
        /// <param name="e">An EventArgs instance containing event data for the focus search request.</param>
        private void OnFocusSearchRequested(object? sender, EventArgs e)
        {
            (FindName("SearchTextBox") as Wpf.Ui.Controls.TextBox)?.Focus();
        }

        /// <summary>
        /// Handles key down events in the dialog to apply keyboard shortcuts and navigation.
        /// </summary>
        /// <remarks>This method enables the following keyboard shortcuts: Escape executes the cancel
        /// command, Enter executes the select database command, Ctrl+F sets focus on the search text box, and Up or
        /// Down arrow keys adjust the selection in the data grid. Other keys are ignored.</remarks>
        /// <param name="sender">The source of the key down event.</param>
        /// <param name="e">The event data containing information about the key that was pressed and the current keyboard modifiers.</param>
        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl is tested with a mask so Ctrl+Shift+F also focuses the search box.
            if (e.Key == System.Windows.Input.Key.F && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                (FindName("SearchTextBox") as Wpf.Ui.Controls.TextBox)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Execute cancel command when Escape is pressed
                _viewModel?.CancelCommand?.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Execute the select database command when Enter is pressed
                _viewModel?.SelectDatabaseCommand?.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                // Manually handle selection when Up or Down arrow keys are pressed
                if (FindName("DatabaseDataGrid") is Wpf.Ui.Controls.DataGrid dataGrid && dataGrid.Items != null && dataGrid.Items.Count > 0)
                {
                    // Get current selection
                    int currentIndex = dataGrid.SelectedIndex;

                    // Calculate new index
                    int newIndex = currentIndex;
                    // Movement stops at the ends instead of wrapping: Up on row 0 and Down on the
                    // last row leave the selection unchanged.
                    if (e.Key == System.Windows.Input.Key.Up && currentIndex > 0)
                    {
                        // With no selection SelectedIndex is -1, so Up does nothing and Down
                        // selects row 0.
                        newIndex = currentIndex - 1;
                    }
                    else if (e.Key == System.Windows.Input.Key.Down && currentIndex < dataGrid.Items.Count - 1)
                    {
                        newIndex = currentIndex + 1;
                    }

                    // Update selection if it changed
                    if (newIndex != currentIndex)
                    {
                        // Items was already checked non-empty above; this repeats that check
                        // before indexing.
                        if (dataGrid.Items?.Count > 0)
                        {
                            dataGrid.SelectedIndex = newIndex;
                            // ScrollIntoView keeps the newly selected row visible when it lies
                            // outside the viewport.
                            dataGrid.ScrollIntoView(dataGrid.Items[newIndex]);
                        }
                    }
                }
                // Handled even when nothing moved, so the grid's own arrow-key handling never runs
                // on top of this one.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Selects the first row of the database grid when the view is loaded, if the grid has any items.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs once at load; if the list is filled later the grid starts with no selection.
            if (FindName("DatabaseDataGrid") is Wpf.Ui.Controls.DataGrid dataGrid && dataGrid.Items?.Count > 0)
            {
                dataGrid.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Handles the mouse double-click event on the database grid and initiates the select database action if a row is
        /// selected.
        /// </summary>
        /// <remarks>This method is typically used as an event handler for double-click actions on data
        /// grids that trigger database selection commands. If no row is selected, the double-click event is
        /// ignored.</remarks>
        /// <param name="sender">The source of the event, typically the DataGrid control where the mouse double-click occurred.</param>
        /// <param name="e">An object that contains the event data for the mouse double-click event.</param>
        private void DatabaseDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click with no selected row, such as on a header or empty area, does
            // nothing.
            if (sender is Wpf.Ui.Controls.DataGrid dataGrid && dataGrid.SelectedItem != null)
            {
                // Execute the select database command when a row is double-clicked
                _viewModel?.SelectDatabaseCommand?.Execute(null);
            }
        }

        /// <summary>
        /// Handles sorting events for the database grid and persists the current sort order.
        /// </summary>
        /// <remarks>This event handler is typically called when a user clicks a column header to sort
        /// the grid. The sort order is saved asynchronously for future sessions.</remarks>
        /// <param name="sender">The source of the sorting event, typically the DataGrid control.</param>
        /// <param name="e">An object that contains the event data for the grid sorting action, including the sort direction and column being
        /// sorted.</param>
        private async void DatabaseDataGrid_Sorting(object sender, System.Windows.Controls.DataGridSortingEventArgs e)
        {
            // The new direction is the inverse of the column's current SortDirection because
            // Sorting fires before the grid flips it: an unsorted (null) or descending column is
            // saved as ascending, an ascending one as descending.
            if (_viewModel != null && e.Column.SortMemberPath != null)
            {
                // async void event handler: an exception thrown by SaveSortOrderAsync is not
                // observed by the caller and surfaces on the dispatcher.
                await _viewModel.SaveSortOrderAsync(
                    e.Column.SortMemberPath,
                    e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending);
            }
        }
    }
}
