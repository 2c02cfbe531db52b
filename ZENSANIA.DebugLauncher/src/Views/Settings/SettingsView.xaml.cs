using System.Windows;
using System.Windows.Controls;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.ViewModels;
using ZENSANIA.DebugLauncher.Views.Settings;

namespace ZENSANIA.DebugLauncher.Views;

public partial class SettingsView
{
    private SettingsViewModel? _viewModel;

    public SettingsView(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.DialogClosed += OnDialogClosed;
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

    private void OnDialogClosed(object? sender, SettingsDialogResult result)
    {
        DialogResult = result == SettingsDialogResult.Ok;
        Close();
    }

    /// <summary>
    /// A PasswordBox cannot be bound, so each one shows the secret of the settings object it has
    /// as DataContext and writes changes back to it.
    /// </summary>
    private void OnSecretBoxDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordBox)sender;
        box.Password = e.NewValue switch
        {
            GitHubSettings gitHub => gitHub.PersonalAccessToken ?? string.Empty,
            EspSettings esp => esp.Password ?? string.Empty,
            _ => string.Empty
        };
    }

    private void OnSecretBoxPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        switch (box.DataContext)
        {
            case GitHubSettings gitHub:
                gitHub.PersonalAccessToken = box.Password;
                break;
            case EspSettings esp:
                esp.Password = box.Password;
                break;
        }
    }

    private void OnTokenHelpClick(object sender, RoutedEventArgs e)
    {
        new GitHubTokenHelpWindow { Owner = this }.ShowDialog();
    }
}
