/*
 * Window code-behind for the settings-management dialog that guards against losing unsaved
 * changes. While the view model reports HasUnsavedChanges, closing the window, clicking another
 * profile, or moving the list selection by keyboard first asks for confirmation; answering No
 * cancels the close or marks the input handled, so the selection stays. A DialogClosed from the
 * view model closes the window without asking. On close the view model is unhooked and disposed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.ViewModels;

namespace ZENSANIA.DebugLauncher.Views.AppSettings;

public partial class AppSettingsManagementDialog
{
    /// <summary>
    /// Set only in OnDialogClosed, so a close requested by the view model skips the prompt.
    /// </summary>
    private bool _allowCloseWithoutPrompt;
    private AppSettingsManagementDialogViewModel? _viewModel;

    public AppSettingsManagementDialog()
    {
        InitializeComponent();
    }

    public AppSettingsManagementDialog(AppSettingsManagementDialogViewModel viewModel) : this()
    {
        SetViewModel(viewModel);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A missing view model counts as having nothing unsaved.
        if (!_allowCloseWithoutPrompt && (_viewModel?.HasUnsavedChanges ?? false))
        {
            if (!ConfirmDiscardChanges("close the dialog"))
            {
                e.Cancel = true;
                return;
            }
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.DialogClosed -= OnDialogClosed;
            _viewModel.Dispose();
            _viewModel = null;
        }

        base.OnClosed(e);
    }

    public void SetViewModel(AppSettingsManagementDialogViewModel viewModel)
    {
        if (_viewModel is not null)
        {
            // The previous view model is detached so that it can no longer close this window.
            _viewModel.DialogClosed -= OnDialogClosed;
        }

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.DialogClosed += OnDialogClosed;
    }

    private void OnDialogClosed(object? sender, AppSettingsManagementDialogResult result)
    {
        _allowCloseWithoutPrompt = true;
        Close();
    }

    private void OnProfilesListBoxPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel?.HasUnsavedChanges != true || sender is not ListBox listBox)
        {
            return;
        }

        // The click usually lands on text or a border inside the item template, so it walks up to
        // the ListBoxItem whose DataContext is the profile.
        var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (listBoxItem?.DataContext is not AppSettingsLocalProfile profile)
        {
            return;
        }

        // Clicking the profile that is already selected changes nothing, so no prompt is shown.
        if (ReferenceEquals(profile, _viewModel.SelectedProfile))
        {
            return;
        }

        if (ConfirmDiscardChanges("switch profiles"))
        {
            return;
        }

        // Handling the preview event keeps the ListBox from selecting the clicked item.
        e.Handled = true;
    }

    private void OnProfilesListBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_viewModel?.HasUnsavedChanges != true || sender is not ListBox listBox || listBox.Items.Count == 0)
        {
            return;
        }

        var currentIndex = listBox.Items.IndexOf(_viewModel.SelectedProfile);
        // Maps navigation keys to a target index, or -1 when the key cannot move: with 5 items and
        // the selection at index 4, PageDown gives -1 and Home gives 0.
        var attemptedIndex = e.Key switch
        {
            Key.Up when currentIndex > 0 => currentIndex - 1,
            Key.Down when currentIndex < listBox.Items.Count - 1 => currentIndex + 1,
            Key.Home when listBox.Items.Count > 0 => 0,
            Key.End when listBox.Items.Count > 0 => listBox.Items.Count - 1,
            Key.PageUp when currentIndex > 0 => 0,
            Key.PageDown when currentIndex < listBox.Items.Count - 1 => listBox.Items.Count - 1,
            _ => -1
        };

        // Home while already at 0, for example, gives the current index and so shows no prompt.
        if (attemptedIndex < 0 || attemptedIndex == currentIndex)
        {
            return;
        }

        if (ConfirmDiscardChanges("switch profiles"))
        {
            return;
        }

        e.Handled = true;
    }

    private bool ConfirmDiscardChanges(string actionDescription)
    {
        var result = MessageBox.Show(
            this,
            $"You have unsaved changes. If you {actionDescription}, those changes will be lost.\n\nDiscard changes?",
            "Unsaved changes",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Only Yes counts as consent to discard.
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Walks up from the element to the nearest ancestor of type T; content elements such as a
    /// Run are left through their logical parent, since they are not part of the visual tree.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null and not T)
        {
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return current as T;
    }
}
