/*
 * Window code-behind for the cleanup dialog that binds to its view model and closes when that view
 * model raises DialogClosed, whatever the result. On close the view model is unhooked and
 * disposed, so it cannot be reused afterwards.
 */
using System;
using ZENSANIA.DebugLauncher.ViewModels;

namespace ZENSANIA.DebugLauncher.Views.Cleanup;

public partial class CleanupDialog
{
    private CleanupDialogViewModel? _viewModel;

    public CleanupDialog()
    {
        InitializeComponent();
    }

    public CleanupDialog(CleanupDialogViewModel viewModel) : this()
    {
        SetViewModel(viewModel);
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

    public void SetViewModel(CleanupDialogViewModel viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.DialogClosed -= OnDialogClosed;
        }

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.DialogClosed += OnDialogClosed;
    }

    private void OnDialogClosed(object? sender, CleanupDialogResult result)
    {
        Close();
    }
}
