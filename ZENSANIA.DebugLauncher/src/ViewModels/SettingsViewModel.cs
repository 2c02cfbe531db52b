using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;

namespace ZENSANIA.DebugLauncher.ViewModels;

/// <summary>
/// Edits a copy of the launcher settings; only Save writes it back, so Cancel leaves the live
/// settings untouched.
/// </summary>
public class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IProtocolHandlerService? _protocolHandlerService;
    private readonly IThemeService _themeService = new ThemeService();
    private GitHubSettings? _selectedAdditionalRepository;
    private bool _isProtocolHandlerRegistered;

    public SettingsViewModel(ISettingsService settingsService, IProtocolHandlerService? protocolHandlerService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _protocolHandlerService = protocolHandlerService;
        Settings = _settingsService.GetSettingsCopy();
        AdditionalRepositories = new ObservableCollection<GitHubSettings>(Settings.AdditionalGitHubRepositories ?? []);
        _isProtocolHandlerRegistered = _protocolHandlerService?.IsProtocolHandlerRegistered().Value == true;

        SaveCommand = new AsyncRelayCommand(SaveAsync);
        CancelCommand = new RelayCommand(() => DialogClosed?.Invoke(this, SettingsDialogResult.Cancel));
        AddRepositoryCommand = new RelayCommand(AddRepository);
        RemoveRepositoryCommand = new RelayCommand(RemoveRepository, () => SelectedAdditionalRepository != null);
        RegisterProtocolHandlerCommand = new RelayCommand(() => ChangeProtocolHandler(true), () => IsProtocolHandlerAvailable && !IsProtocolHandlerRegistered);
        UnregisterProtocolHandlerCommand = new RelayCommand(() => ChangeProtocolHandler(false), () => IsProtocolHandlerAvailable && IsProtocolHandlerRegistered);
    }

    public event EventHandler<SettingsDialogResult>? DialogClosed;

    public LauncherSettings Settings { get; }

    public IReadOnlyList<BuildProduct> Products { get; } = Enum.GetValues<BuildProduct>();

    public ObservableCollection<GitHubSettings> AdditionalRepositories { get; }

    public GitHubSettings? SelectedAdditionalRepository
    {
        get => _selectedAdditionalRepository;
        set => SetProperty(ref _selectedAdditionalRepository, value);
    }

    public bool IsProtocolHandlerAvailable => _protocolHandlerService != null;

    public bool IsProtocolHandlerRegistered
    {
        get => _isProtocolHandlerRegistered;
        private set => SetProperty(ref _isProtocolHandlerRegistered, value);
    }

    public ICommand SaveCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand AddRepositoryCommand { get; }

    public ICommand RemoveRepositoryCommand { get; }

    public ICommand RegisterProtocolHandlerCommand { get; }

    public ICommand UnregisterProtocolHandlerCommand { get; }

    private async Task SaveAsync()
    {
        try
        {
            Settings.AdditionalGitHubRepositories = AdditionalRepositories.ToList();
            await _settingsService.SaveSettingsAsync(Settings);
            _themeService.ApplyTheme(Settings.Theme);
            DialogClosed?.Invoke(this, SettingsDialogResult.Ok);
        }
        catch (Exception ex)
        {
            ResultValidator.Validate(new Error(ex));
        }
    }

    private void AddRepository()
    {
        var repository = new GitHubSettings { Enabled = true };
        AdditionalRepositories.Add(repository);
        SelectedAdditionalRepository = repository;
    }

    private void RemoveRepository()
    {
        if (SelectedAdditionalRepository != null)
        {
            AdditionalRepositories.Remove(SelectedAdditionalRepository);
            SelectedAdditionalRepository = null;
        }
    }

    private void ChangeProtocolHandler(bool register)
    {
        var result = register ? _protocolHandlerService!.RegisterProtocolHandler() : _protocolHandlerService!.UnregisterProtocolHandler();
        ResultValidator.Validate(result);
        IsProtocolHandlerRegistered = _protocolHandlerService.IsProtocolHandlerRegistered().Value;
    }
}
