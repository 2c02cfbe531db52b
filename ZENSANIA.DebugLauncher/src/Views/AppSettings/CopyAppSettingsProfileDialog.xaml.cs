/*
 * Window code-behind for the copy-profile dialog that binds to its view model and closes when that
 * view model raises DialogClosed. SetViewModel sets DataContext and moves the subscription;
 * OnClosed drops it.
 */
using System;
using ZENSANIA.DebugLauncher.ViewModels;

namespace ZENSANIA.DebugLauncher.Views.AppSettings;

public partial class CopyAppSettingsProfileDialog
{
    private CopyAppSettingsProfileDialogViewModel? _viewModel;

    public CopyAppSettingsProfileDialog()
    {
        InitializeComponent();
    }

    public CopyAppSettingsProfileDialog(CopyAppSettingsProfileDialogViewModel viewModel) : this()
    {
        SetViewModel(viewModel);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.DialogClosed -= OnDialogClosed;
            _viewModel = null;
        }

        base.OnClosed(e);
    }

    public void SetViewModel(CopyAppSettingsProfileDialogViewModel viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.DialogClosed -= OnDialogClosed;
        }

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.DialogClosed += OnDialogClosed;
    }

    private void OnDialogClosed(object? sender, CopyAppSettingsProfileDialogResult result)
    {
        // Copy reports true to the ShowDialog caller; any other result reports false.
        DialogResult = result == CopyAppSettingsProfileDialogResult.Copy;
        Close();
    }
}
