using System.Windows;
using DryIoc;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Services;
using ZENSANIA.DebugLauncher.ViewModels;
using ZENSANIA.DebugLauncher.Views.Main;

namespace ZENSANIA.DebugLauncher;

/// <summary>
/// Start of the launcher: registers the services, loads settings and state, applies the saved
/// theme, shows the main window, and hands a protocol URL from the command line on.
/// </summary>
public partial class App : Application
{
    private readonly Container _container = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RegisterServices(_container);

        var settingsService = _container.Resolve<ISettingsService>();
        await settingsService.LoadSettingsAsync();
        // The view model reads the restored state in its constructor, so it is loaded first.
        var stateResult = await _container.Resolve<IApplicationStateService>().LoadStateAsync();
        _container.Resolve<IThemeService>().ApplyTheme(settingsService.Settings.Theme);

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        var viewModel = _container.Resolve<MainWindowViewModel>();
        mainWindow.DataContext = viewModel;
        mainWindow.Show();
        // Reported once the main window is set, so that closing the error dialog does not end the
        // launcher; the default state is kept.
        ResultValidator.Validate(stateResult);

        var protocolUrl = e.Args.FirstOrDefault(arg => arg.StartsWith("easdl://", StringComparison.OrdinalIgnoreCase));
        if (protocolUrl != null)
        {
            await viewModel.ProcessProtocolUrlAsync(protocolUrl);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Run off the UI thread so that waiting here cannot block the save's own continuations.
        var stateService = _container.Resolve<IApplicationStateService>();
        Task.Run(stateService.SaveStateAsync).GetAwaiter().GetResult();
        _container.Dispose();
        base.OnExit(e);
    }

    private static void RegisterServices(Container container)
    {
        container.Register<ISettingsService, SettingsService>(Reuse.Singleton);
        container.Register<IApplicationStateService, ApplicationStateService>(Reuse.Singleton);
        container.Register<IAppSettingsLocalService, AppSettingsLocalService>(Reuse.Singleton);
        container.Register<IEspApiService, EspApiService>(Reuse.Singleton);
        container.Register<IGitHubArtifactsService, GitHubArtifactsService>(Reuse.Singleton);
        container.Register<IBuildsService, BuildsService>(Reuse.Singleton);
        container.Register<ILbCacheService, LbCacheService>(Reuse.Singleton);
        container.Register<IDatabaseConnectionService, DatabaseConnectionService>(Reuse.Singleton);
        container.Register<IProtocolHandlerService, ProtocolHandlerService>(Reuse.Singleton);
        container.Register<IThemeService, ThemeService>(Reuse.Singleton);
        container.Register<SelectDatabaseViewModel>(Reuse.Transient);
        container.Register<MainWindowViewModel>(Reuse.Singleton);
    }
}
