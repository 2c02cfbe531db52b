using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ZENSANIA.DebugLauncher.ViewModels;

namespace ZENSANIA.DebugLauncher.Views.AppSettings;

/// <summary>
/// Dialog that edits the appsettings.local.json of one version
/// </summary>
public partial class VersionAppSettingsEditorDialog
{
    private VersionAppSettingsEditorDialogViewModel? _viewModel;

    /// <summary>
    /// Initializes a new instance of the version appsettings editor dialog
    /// </summary>
    [SuppressMessage("Maintainability", "CA1508:避免声明无法访问的代码", Justification = "Suppress CA warning for Design Constructor")]
    public VersionAppSettingsEditorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initializes a new instance of the version appsettings editor dialog
    /// </summary>
    public VersionAppSettingsEditorDialog(VersionAppSettingsEditorDialogViewModel viewModel) : this()
    {
        SetViewModel(viewModel);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            // Detach before disposing so the released view model can no longer call Close on this
            // already-closed window.
            _viewModel.DialogClosed -= OnDialogClosed;
            _viewModel.Dispose();
            _viewModel = null;
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Sets the view model
    /// </summary>
    public void SetViewModel(VersionAppSettingsEditorDialogViewModel viewModel)
    {
        if (_viewModel is not null)
        {
            // Only the current view model may close this window, so the previous one is detached
            // here.
            _viewModel.DialogClosed -= OnDialogClosed;
        }

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.DialogClosed += OnDialogClosed;
    }

    private void OnDialogClosed(object? sender, VersionAppSettingsEditorDialogResult result)
    {
        // Closing runs OnClosed, which unsubscribes and disposes the view model; the result is not
        // used.
        Close();
    }
}
