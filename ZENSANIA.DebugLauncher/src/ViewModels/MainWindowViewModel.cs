/*
 * Gathers build configurations from a local store and from remote sources into one list, filters
 * and sorts that list for display, and lets the user copy, delete, open, clean up and launch build
 * versions. Two loaders run as separate tasks in parallel and merge their results into
 * Configurations through Dispatcher.Invoke. UpdateLoadingState joins their two flags into
 * IsLoading and filters again once both have ended. SelectedConfiguration drives Versions and
 * SelectedVersion, and most Can* properties are computed from those two and IsCopying. Protocol
 * open requests reuse the same load, select, copy and open steps.
 */
using DryIoc;
using ZENSANIA.BasicHelpers.Extensions;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;
using ZENSANIA.DebugLauncher.Views;
using ZENSANIA.DebugLauncher.Views.AppSettings;
using ZENSANIA.DebugLauncher.Views.Cleanup;
using ZENSANIA.DebugLauncher.Views.SelectDatabase;
using Force.DeepCloner;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace ZENSANIA.DebugLauncher.ViewModels
{
    /// <summary>
    /// Setters here raise their dependent notifications only when SetProperty reports a change, so
    /// assigning an unchanged value triggers no follow-up work such as filtering or rebuilding
    /// Versions.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly IApplicationStateService _applicationStateService;
        private readonly IAppSettingsLocalService _appSettingsLocalService;
        private readonly IBuildsService _buildsService;
        private readonly ILbCacheService _lbCacheService;
        private readonly IContainer _container;
        /// <summary>
        /// The two loader flags are set and cleared only inside Dispatcher.Invoke blocks.
        /// UpdateLoadingState ORs them into IsLoading, so IsLoading stays true while either loader
        /// is still running.
        /// </summary>
        private bool _isLoadingLocal;
        private bool _isLoadingRemote;
        /// <summary>
        /// Stays null when the container has no IProtocolHandlerService registration. In that case
        /// protocol URLs are ignored and SettingsViewModel receives null.
        /// </summary>
        private IProtocolHandlerService? _protocolHandlerService;

        public bool CanEditVersionAppSettings
        {
            get
            {
                // The editor works on files under LocalPath, so it needs a downloaded version
                // whose path is not blank. A remote-only version, or a local one with an empty
                // path, gives false.
                return SelectedVersion != null && SelectedVersion.IsLocal && !string.IsNullOrWhiteSpace(SelectedVersion.LocalPath);
            }
        }

        public bool ShowProductBadges
        {
            get
            {
                // Joins the primary repository with the additional ones. Badges show only when the
                // enabled repositories cover both products. For example, an enabled Desktop
                // repository and a disabled Web repository give false, because the second Any
                // finds no enabled Web entry.
                var repositories = new[] { _settingsService.Settings.GitHubSettings }
                    .Concat(_settingsService.Settings.AdditionalGitHubRepositories);

                return repositories.Any(repository => repository.Enabled
                    && repository.Product == BuildProduct.Desktop)
                    && repositories.Any(repository => repository.Enabled
                        && repository.Product == BuildProduct.Web);
            }
        }

        public ICommand OpenAppSettingsManagementCommand { get; }
        public ICommand OpenVersionAppSettingsEditorCommand { get; }

        /// <summary>
        /// Declared async void because it is the RelayCommand action. Every failure, including one
        /// from InitializeAsync, is caught here and reported through ResultValidator, because an
        /// exception leaving an async void method has no caller to observe it.
        /// </summary>
        private async void OpenAppSettingsManagement()
        {
            try
            {
                var viewModel = new AppSettingsManagementDialogViewModel(_appSettingsLocalService, ShowProductBadges);
                // InitializeAsync must complete before the modal dialog opens, so the dialog is
                // created only after its view model holds data.
                await viewModel.InitializeAsync();

                var dialog = new AppSettingsManagementDialog(viewModel)
                {
                    Owner = Application.Current.MainWindow,
                };
                // ShowDialog blocks until the user closes the dialog; nothing follows it, so the
                // main window's state is left unchanged.
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new ZENSANIA.DataTransfer.DTO.Common.Error(ex));
            }
        }

        private async void OpenVersionAppSettingsEditor()
        {
            try
            {
                // Repeats the CanEditVersionAppSettings test, so a call that bypasses CanExecute
                // gets a message instead of reaching the editor with no path.
                if (SelectedVersion is null || !SelectedVersion.IsLocal || string.IsNullOrWhiteSpace(SelectedVersion.LocalPath))
                {
                    ResultValidator.Validate(
                        new ZENSANIA.DataTransfer.DTO.Common.Error("Please select a local version to edit appsettings.local.json."));
                    return;
                }

                // Serves only as a label for the dialog. With no selected configuration and no
                // BuildInfo, it becomes "Unknown - " followed by nothing, because a null
                // interpolated value formats as empty text.
                var versionDescription = $"{SelectedConfiguration?.Name ?? "Unknown"} - {SelectedVersion.BuildInfo?.Created:yyyy-MM-dd HH:mm}";
                var viewModel = new VersionAppSettingsEditorDialogViewModel(
                    _appSettingsLocalService,
                    SelectedVersion.LocalPath,
                    versionDescription,
                    SelectedConfiguration.Product,
                    ShowProductBadges);
                await viewModel.InitializeAsync();

                var dialog = new VersionAppSettingsEditorDialog(viewModel)
                {
                    Owner = Application.Current.MainWindow,
                };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new ZENSANIA.DataTransfer.DTO.Common.Error(ex));
            }
        }

        public bool CanCopyVersion
        {
            get
            {
                // Only remote versions can be copied, and never while a copy runs, so this command
                // starts at most one copy at a time.
                return SelectedVersion is { IsLocal: false } && !_isCopying;
            }
        }

        public bool CanDeleteVersion
        {
            get
            {
                // Deleting applies only to versions that already exist locally; remote-only
                // entries have nothing on disk to remove.
                return SelectedVersion is { IsLocal: true };
            }
        }

        public bool CanRefresh
        {
            get
            {
                // Refresh clears Configurations and restarts both loaders, so it is blocked while
                // either loader is still merging into those collections.
                return !IsLoading;
            }
        }

        public bool CanStartLauncher
        {
            get
            {
                // Only non-Web configurations use the desktop launcher executable. Web builds go
                // through CanStartWeb and StartWebAsync instead.
                return !IsWebSelected && SelectedVersion is { IsLocal: true };
            }
        }

        public bool CanSelectDatabase
        {
            get
            {
                // The database dialog needs files on disk. It is also blocked during a copy,
                // because the copy changes which versions are local.
                return SelectedVersion is { IsLocal: true } && !IsCopying;
            }
        }
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// Holds the full, unfiltered merge of local and remote results. FilteredConfigurations is
        /// always rebuilt from it and never edited on its own.
        /// </summary>
        public ObservableCollection<BuildConfiguration> Configurations { get; }
        public ICommand CopyRemoteBuildToLocalCommand { get; }
        public ICommand ClearCacheCommand { get; }
        public ICommand DeleteLocalVersionCommand { get; }
        public ObservableCollection<BuildConfiguration> FilteredConfigurations { get; }
        private bool _isCopying;

        public bool IsCopying
        {
            get
            {
                return _isCopying;
            }
            private set
            {
                // Each Can* flag below reads IsCopying directly or through the selection, so they
                // are all re-announced together whenever a copy starts or ends.
                if (SetProperty(ref _isCopying, value))
                {
                    OnPropertyChanged(nameof(CanCopyVersion));
                    OnPropertyChanged(nameof(CanDeleteVersion));
                    OnPropertyChanged(nameof(CanEditVersionAppSettings));
                    OnPropertyChanged(nameof(CanStartLauncher));
                    OnPropertyChanged(nameof(CanStartWeb));
                    OnPropertyChanged(nameof(CanSelectDatabase));
                }
            }
        }

        private bool _isLoading;

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // Only CanRefresh depends on IsLoading here. FilterConfigurations reads IsLoading
                // as well, to decide whether a missing selection may still arrive.
                if (SetProperty(ref _isLoading, value))
                {
                    OnPropertyChanged(nameof(CanRefresh));
                }
            }
        }

        public bool IsPlaceholderVisible
        {
            get
            {
                return SelectedConfiguration == null;
            }
        }
        public bool IsProgressIndeterminate
        {
            get
            {
                // Exactly zero means no measured progress yet. Loads and copies set ProgressValue
                // to 0 before their first report, so the bar starts indeterminate. For example,
                // after 1 of 4 configurations it switches to a value of 25.
                return ProgressValue == 0;
            }
        }
        private bool _isProgressVisible;

        public bool IsProgressVisible
        {
            get => _isProgressVisible;
            set => SetProperty(ref _isProgressVisible, value);
        }

        public bool IsVersionSelected => SelectedVersion != null;

        public ICommand LoadConfigurationCommand { get; }
        public ICommand OpenDatabaseSelectionCommand { get; }
        public ICommand OpenCleanupDialogCommand { get; }
        public ICommand OpenLocalVersionDirectoryCommand { get; }
        public ICommand OpenGitHubPullRequestCommand { get; }
        public ICommand OpenSettingsCommand { get; }
        private string _progressText;

        public string ProgressText
        {
            get => _progressText;
            set => SetProperty(ref _progressText, value);
        }

        private double _progressValue;

        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                if (SetProperty(ref _progressValue, value))
                {
                    OnPropertyChanged(nameof(IsProgressIndeterminate));
                }
            }
        }

        public ICommand RefreshCommand { get; }
        private string _searchText;

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Every change, including each keystroke, rebuilds FilteredConfigurations, which
                // may also move SelectedConfiguration to another entry.
                if (SetProperty(ref _searchText, value))
                {
                    FilterConfigurations();
                }
            }
        }

        private BuildConfiguration? _selectedConfiguration;

        public BuildConfiguration? SelectedConfiguration
        {
            get
            {
                return _selectedConfiguration;
            }
            set
            {
                // Order matters here: Versions is rebuilt before the new value is stored in the
                // application state. Assigning null also stores null, which Refresh works around.
                if (SetProperty(ref _selectedConfiguration, value))
                {
                    OnPropertyChanged(nameof(IsPlaceholderVisible));
                    OnSelectedConfigurationChanged();
                    _applicationStateService.CurrentApplicationState.SelectedBuildConfiguration = value;
                }
            }
        }
        /// <summary>
        /// Starts as a separate pair with the same key and null value as the first ProductFilters
        /// entry, so "All Types" applies until the user picks another filter.
        /// </summary>
        private KeyValuePair<string, BuildProduct?> _selectedProductFilter = new("All Types", null);

        public KeyValuePair<string, BuildProduct?> SelectedProductFilter
        {
            get
            {
                return _selectedProductFilter;
            }
            set
            {
                if (SetProperty(ref _selectedProductFilter, value))
                {
                    FilterConfigurations();
                }
            }
        }

        private BuildVersion? _selectedVersion;

        public BuildVersion? SelectedVersion
        {
            get
            {
                return _selectedVersion;
            }
            set
            {
                // Several Can* flags depend on whether the selected version is local, so all of
                // them are re-announced whenever the selection changes.
                if (SetProperty(ref _selectedVersion, value))
                {
                    OnPropertyChanged(nameof(IsVersionSelected));
                    OnPropertyChanged(nameof(CanCopyVersion));
                    OnPropertyChanged(nameof(CanDeleteVersion));
                    OnPropertyChanged(nameof(CanEditVersionAppSettings));
                    OnPropertyChanged(nameof(CanStartLauncher));
                    OnPropertyChanged(nameof(CanStartWeb));
                    OnPropertyChanged(nameof(CanSelectDatabase));
                }
            }
        }

        public ICommand StartLauncherCommand { get; }
        private string _statusMessage;

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private string _title;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public ObservableCollection<BuildVersion> Versions { get; }

        /// <summary>
        /// A null Value is passed unchanged to MatchesFilter as the product, which stands for no
        /// product restriction; the keys are the texts shown to the user.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, BuildProduct?>> ProductFilters { get; } = new[]
        {
            new KeyValuePair<string, BuildProduct?>("All Types", null),
            new KeyValuePair<string, BuildProduct?>("LB Desktop", BuildProduct.Desktop),
            new KeyValuePair<string, BuildProduct?>("LB Web", BuildProduct.Web)
        };

        public MainWindowViewModel(
            ISettingsService settingsService,
            IBuildsService buildsService,
            IAppSettingsLocalService appSettingsLocalService,
            ILbCacheService lbCacheService,
            IContainer container,
            IApplicationStateService applicationStateService)
        {
            // Each dependency is required. A missing one fails construction at once instead of
            // failing later inside a command.
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _buildsService = buildsService ?? throw new ArgumentNullException(nameof(buildsService));
            _appSettingsLocalService = appSettingsLocalService ?? throw new ArgumentNullException(nameof(appSettingsLocalService));
            _lbCacheService = lbCacheService ?? throw new ArgumentNullException(nameof(lbCacheService));
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _applicationStateService = applicationStateService ?? throw new ArgumentNullException(nameof(applicationStateService));
            // Set the app version in the title
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
            // Falls back to "Unknown" when the assembly has no version, giving "ZENSANIA Debug
            // Launcher - vUnknown".
            _title = $"ZENSANIA Debug Launcher - v{version}";
            _statusMessage = "Ready";
            _progressText = string.Empty;
            _searchText = string.Empty;
            Configurations = new ObservableCollection<BuildConfiguration>();
            FilteredConfigurations = new ObservableCollection<BuildConfiguration>();
            Versions = new ObservableCollection<BuildVersion>();
            // All commands are created before the loaders start, because the loaders raise Can*
            // notifications that the bound commands react to.
            RefreshCommand = new RelayCommand(Refresh, () => CanRefresh);
            OpenAppSettingsManagementCommand = new RelayCommand(OpenAppSettingsManagement);
            OpenSettingsCommand = new RelayCommand(OpenSettings);
            OpenCleanupDialogCommand = new RelayCommand(OpenCleanupDialog);
            LoadConfigurationCommand = new RelayCommand(LoadConfiguration);
            CopyRemoteBuildToLocalCommand = new RelayCommand(StartCopyRemoteBuildToLocal, () => CanCopyVersion);
            ClearCacheCommand = new AsyncRelayCommand(ClearCacheAsync);
            DeleteLocalVersionCommand = new AsyncRelayCommand(StartDeleteLocalVersion, () => CanDeleteVersion);
            OpenVersionAppSettingsEditorCommand = new RelayCommand(OpenVersionAppSettingsEditor, () => CanEditVersionAppSettings);
            StartLauncherCommand = new RelayCommand(StartLauncher, () => CanStartLauncher);
            // Assigns SetWebLaunchModeCommand and StartWebCommand. Their properties start as
            // null!, so this call must stay inside the constructor.
            InitializeWebCommands();
            OpenDatabaseSelectionCommand = new RelayCommand(OpenDatabaseSelection, () => CanSelectDatabase);
            OpenLocalVersionDirectoryCommand = new RelayCommand<BuildVersion?>(OpenLocalVersionDirectory, CanOpenLocalVersionDirectory);
            OpenGitHubPullRequestCommand = new RelayCommand<BuildConfiguration?>(OpenGitHubPullRequest, CanOpenGitHubPullRequest);
            // Both loads start without waiting; the constructor returns while they run. The
            // persisted selection is restored right afterwards, and FilterConfigurations later
            // matches it against the loaded entries.
            StartLoadLocalVersions();
            StartLoadRemoteBuilds();
            if (_applicationStateService.CurrentApplicationState.SelectedBuildConfiguration != null)
            {
                // Setting the restored object fills Versions from its own BuildVersions at once,
                // before any loader has merged matching entries.
                SelectedConfiguration = _applicationStateService.CurrentApplicationState.SelectedBuildConfiguration;
            }
            InitializeProtocolHandler();
        }

        private async Task ClearCacheAsync()
        {
            try
            {
                // Each step returns early when ResultValidator rejects a result. The order is:
                // find the path, ask the user, check for running instances, then delete.
                Result<string> cacheResult = _lbCacheService.GetLeegooBuilderCachePath();
                if (!ResultValidator.Validate(cacheResult))
                {
                    return;
                }

                string cachePath = cacheResult.Value;

                Wpf.Ui.Controls.MessageBox confirmDialog = new Wpf.Ui.Controls.MessageBox
                {
                    Title = "Clear Cache",
                    Content = "This will delete the local cache folder.\n\n"
                        + "All LEEGOO BUILDER instances must be closed.\n\n"
                        + $"Cache folder:\n{cachePath}\n\n"
                        + "Do you want to proceed?",
                    PrimaryButtonText = "Proceed",
                    PrimaryButtonAppearance = ControlAppearance.Danger,
                    CloseButtonText = "Cancel",
                    IsSecondaryButtonEnabled = false
                };

                // Any result other than the primary button counts as cancel, including closing the
                // dialog.
                if (await confirmDialog.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    return;
                }

                // The running check happens after confirmation, so the state it sees is as close
                // as possible to the moment of deletion.
                Result<bool> runningResult = _lbCacheService.IsLeegooBuilderClientGuiShellRunning();
                if (!ResultValidator.Validate(runningResult))
                {
                    return;
                }

                if (runningResult.Value)
                {
                    ResultValidator.Validate(new Error(
                        "All LEEGOO BUILDER instances must be closed before clearing the cache."));
                    return;
                }

                var clearResult = await _lbCacheService.ClearLeegooBuilderCacheAsync();
                // Uses the service's short message as the success text when it has one, otherwise
                // "Cache cleared".
                ResultValidator.Validate(clearResult, true, clearResult.ShortMessage ?? "Cache cleared");
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new Error(ex));
            }
        }

        /// <summary>
        /// Used as CanExecute for the parameterised command, so the button is disabled for null,
        /// remote or pathless versions.
        /// </summary>
        private static bool CanOpenLocalVersionDirectory(BuildVersion? buildVersion)
        {
            return buildVersion != null && buildVersion.IsLocal && !string.IsNullOrWhiteSpace(buildVersion.LocalPath);
        }

        private static bool CanOpenGitHubPullRequest(BuildConfiguration? configuration)
        {
            return configuration?.HasGitHubPullRequestLink == true;
        }

        /// <summary>
        /// The three guards repeat CanOpenLocalVersionDirectory but give a separate message for
        /// each failure, in case the method is reached without CanExecute.
        /// </summary>
        private void OpenLocalVersionDirectory(BuildVersion? buildVersion)
        {
            if (buildVersion == null)
            {
                ResultValidator.Validate(new Error("Please select a version."));
                return;
            }

            if (!buildVersion.IsLocal)
            {
                ResultValidator.Validate(new Error("Please select a local version."));
                return;
            }

            if (string.IsNullOrWhiteSpace(buildVersion.LocalPath))
            {
                ResultValidator.Validate(new Error("Local version path is not set."));
                return;
            }

            try
            {
                string folderPath = buildVersion.LocalPath!;
                if (!Directory.Exists(folderPath))
                {
                    ResultValidator.Validate(new Error($"Local version directory does not exist: {folderPath}"));
                    return;
                }

                // Prefers the Binaries subfolder. When it is missing, the version root opens
                // instead and the message says so. For example, a missing Binaries folder under
                // the local path opens the local path itself.
                string binariesPath = Path.Combine(folderPath, "Binaries");
                if (!Directory.Exists(binariesPath))
                {
                    binariesPath = folderPath;
                    ResultValidator.Validate(new Ok("Binaries folder not found. Opened version folder instead."), true);
                }
                else
                {
                    ResultValidator.Validate(new Ok(), true, "Opened program directory");
                }

                // With UseShellExecute and a folder as FileName, the operating system shell opens
                // the folder instead of starting a program.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = binariesPath,
                    UseShellExecute = true
                };
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new Error(ex));
            }
        }

        private void OpenGitHubPullRequest(BuildConfiguration? configuration)
        {
            // The pattern both tests for a pull request number and extracts it. A configuration
            // without a number, or a null configuration, stops here.
            if (configuration?.GitHubPullRequestNumber is not int pullRequestNumber)
            {
                ResultValidator.Validate(new Error("No GitHub pull request is associated with this configuration."));
                return;
            }

            // Looks for the first repository of the same product whose name equals the
            // configuration's; when the configuration has no repository name, any repository of
            // that product matches. If none matches, the primary GitHubSettings is used.
            var fallbackRepository = new[] { _settingsService.Settings.GitHubSettings }
                .Concat(_settingsService.Settings.AdditionalGitHubRepositories)
                .FirstOrDefault(repository => repository.Product == configuration.Product
                    && (string.IsNullOrWhiteSpace(configuration.RepositoryName)
                        || repository.RepositoryName == configuration.RepositoryName))
                ?? _settingsService.Settings.GitHubSettings;

            // The chosen fallback must carry both owner and name, even when the configuration
            // supplies its own values.
            if (string.IsNullOrWhiteSpace(fallbackRepository.RepositoryOwner)
                || string.IsNullOrWhiteSpace(fallbackRepository.RepositoryName))
            {
                ResultValidator.Validate(new Error("GitHub repository settings are incomplete."));
                return;
            }

            try
            {
                // The configuration's own owner and name take precedence and the fallback fills
                // gaps. For example, a null owner, a set name and number 42 give the fallback
                // owner, the configuration's name and pull 42.
                string url = $"https://github.com/{configuration.RepositoryOwner ?? fallbackRepository.RepositoryOwner}/{configuration.RepositoryName ?? fallbackRepository.RepositoryName}/pull/{pullRequestNumber}";
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new Error(ex));
            }
        }

        /// <summary>
        /// Runs off the UI thread via StartCopyRemoteBuildToLocal or the protocol handler. Each
        /// property change is marshalled with Dispatcher.Invoke, and each exit path clears
        /// IsCopying and the progress fields.
        /// </summary>
        private async Task CopyRemoteBuildToLocal()
        {
            // The selection is taken once, because the user may select another entry while the
            // copy runs.
            var selectedVersion = SelectedVersion;
            var selectedConfiguration = SelectedConfiguration;
            if (selectedVersion == null || selectedConfiguration == null || selectedVersion.IsLocal)
            {
                return;
            }

            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // IsCopying is raised first, so CanCopyVersion turns false before the copy
                    // starts and a second copy cannot be queued.
                    IsCopying = true;
                    IsProgressVisible = true;
                    ProgressValue = 0;
                    ProgressText = "Preparing to copy build...";
                    StatusMessage = "Copying build to local storage...";
                });

                // ToList takes a snapshot before searching. The matching entry inside the
                // configuration may be a different object from the selected one, so both are
                // updated later.
                var selectedBuildVersion = selectedConfiguration.BuildVersions
                    .ToList()
                    .FirstOrDefault(v => IsSameBuildVersion(v, selectedVersion));

                if (selectedBuildVersion == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ResultValidator.Validate(new Error("Could not find matching build version"));
                        IsCopying = false;
                        IsProgressVisible = false;
                        ProgressText = string.Empty;
                    });
                    return;
                }

                // The service reports progress from its own thread. Each report is marshalled to
                // the UI thread before ProgressValue and ProgressText change.
                Result result = await _buildsService.CopyRemoteBuildToLocalAsync(
                    selectedBuildVersion,
                    selectedConfiguration,
                    (progress, message) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ProgressValue = progress;
                            ProgressText = message;
                        });
                    });

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (result.Successful)
                    {
                        ResultValidator.Validate(result, true, "Build copied successfully to local storage");

                        // Update the version's IsLocal property
                        selectedBuildVersion.IsLocal = true;
                        // Both objects are marked local, because the list entry and the
                        // configuration's entry can be distinct instances found only through
                        // IsSameBuildVersion.
                        selectedVersion.IsLocal = true;

                        // Refresh the filtered view
                        FilterConfigurations();

                        // Update CanExecute properties
                        OnPropertyChanged(nameof(CanCopyVersion));
                        OnPropertyChanged(nameof(CanDeleteVersion));
                        OnPropertyChanged(nameof(CanStartLauncher));
                        // Forces WPF to ask all commands again for CanExecute, since the copy ran
                        // off the UI thread.
                        CommandManager.InvalidateRequerySuggested();

                        // Refresh the selected configuration to update folder size
                        OnSelectedConfigurationChanged();
                    }
                    else
                    {
                        ResultValidator.Validate(result);
                    }

                    // Reset in both branches, and again in the catch block, so a failed copy never
                    // leaves IsCopying true and copying blocked.
                    IsCopying = false;
                    IsProgressVisible = false;
                    ProgressText = string.Empty;
                    ProgressValue = 0;
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ResultValidator.Validate(new Error(ex));
                    IsCopying = false;
                    IsProgressVisible = false;
                    ProgressText = string.Empty;
                    ProgressValue = 0;
                });
            }
        }

        private async Task DeleteLocalVersionAsync()
        {
            // The selection is read once, as in the copy, so a change made while the deletion runs
            // does not affect which version is removed.
            var selectedVersion = SelectedVersion;
            var selectedConfiguration = SelectedConfiguration;
            if (selectedVersion == null || selectedConfiguration == null || !selectedVersion.IsLocal)
            {
                return;
            }

            try
            {
                // Finds the configuration's own entry for the selected version, matching by
                // IsSameBuildVersion instead of by reference.
                var selectedBuildVersion = selectedConfiguration.BuildVersions
                    .ToList()
                    .FirstOrDefault(v => IsSameBuildVersion(v, selectedVersion));

                if (selectedBuildVersion == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ResultValidator.Validate(new Error("Could not find matching build version"));
                    });
                    return;
                }

                // The await continues off the UI thread, so every UI change below goes through
                // Dispatcher.Invoke.
                Result result = await _buildsService.DeleteLocalVersionAsync(selectedBuildVersion, selectedConfiguration);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (result.Successful)
                    {
                        // Success is reported before the flags change.
                        // OnSelectedConfigurationChanged then rebuilds Versions, so
                        // SelectedVersion may move to another local version or to the newest
                        // entry.
                        ResultValidator.Validate(result, true, "Local build version deleted successfully");

                        // Update the version's IsLocal property
                        selectedBuildVersion.IsLocal = false;
                        selectedVersion.IsLocal = false;

                        // Check if configuration has any local versions left
                        selectedConfiguration.IsLocal = selectedConfiguration.BuildVersions.ToList().Any(v => v.IsLocal);

                        // Refresh the filtered view
                        FilterConfigurations();

                        // Update CanExecute properties
                        OnPropertyChanged(nameof(CanCopyVersion));
                        OnPropertyChanged(nameof(CanDeleteVersion));
                        OnPropertyChanged(nameof(CanStartLauncher));
                        CommandManager.InvalidateRequerySuggested();

                        // Refresh the selected configuration to update folder size
                        OnSelectedConfigurationChanged();
                    }
                    else
                    {
                        ResultValidator.Validate(result);
                    }
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ResultValidator.Validate(new Error(ex));
                });
            }
        }

        /// <summary>
        /// Rebuilds FilteredConfigurations from Configurations using the search text and product
        /// filter. Local configurations come first, then by the newest version date, descending.
        /// Configurations with no dated version come last, because a null date sorts lowest.
        /// </summary>
        private void FilterConfigurations()
        {
            var searchText = SearchText;
            // The earlier selection is copied before the list is cleared. When nothing is
            // selected, the persisted state is used, which lets Refresh and the constructor
            // restore a selection.
            BuildConfiguration? selectedConfig = (SelectedConfiguration ?? _applicationStateService.CurrentApplicationState.SelectedBuildConfiguration)?.ShallowClone();
            // Clearing and re-adding keeps the same collection instance, so bindings to
            // FilteredConfigurations stay attached.
            FilteredConfigurations.Clear();
            var filtered = Configurations
                .Where(configuration => configuration.MatchesFilter(searchText, SelectedProductFilter.Value))
                .OrderByDescending(configuration => configuration.IsLocal)
                .ThenByDescending(configuration => configuration.BuildVersions
                    .Max(version => version.BuildInfo?.Created));

            foreach (var configuration in filtered)
            {
                FilteredConfigurations.Add(configuration);
            }

            // A previous selection is matched by name, product, category name and repository, with
            // repository compared case-insensitively. When it has been filtered out, the first
            // visible entry is selected instead, but only once loading has ended: while loading, it
            // may still arrive, so it is kept in the persisted state. That setter rebuilds Versions
            // and resets SelectedVersion.
            if (selectedConfig != null)
            {
                // The match uses identity fields only, so a rebuilt object that stands for the
                // same configuration is found again after a reload.
                var match = FilteredConfigurations.FirstOrDefault(configuration =>
                    configuration.Name == selectedConfig.Name
                    && configuration.Product == selectedConfig.Product
                    && configuration.BuildCategory?.Name == selectedConfig.BuildCategory?.Name
                    && string.Equals(configuration.RepositoryName, selectedConfig.RepositoryName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(configuration.RepositoryOwner, selectedConfig.RepositoryOwner, StringComparison.OrdinalIgnoreCase));
                // While a loader still runs, the wanted entry may not have been merged yet. The
                // copy is stored again in the persisted state and the selection is left unchanged.
                if (match == null && IsLoading)
                {
                    _applicationStateService.CurrentApplicationState.SelectedBuildConfiguration = selectedConfig;
                    return;
                }
                // Once loading is over, an unmatched selection falls back to the first visible
                // entry, or to null when the list is empty.
                SelectedConfiguration = match ?? FilteredConfigurations.FirstOrDefault();
            }
        }

        private void LoadConfiguration()
        {
        }

        /// <summary>
        /// Loads local configurations and merges them into Configurations one at a time. Each
        /// lookup and each change runs on the UI thread, because the remote loader changes the same
        /// collections concurrently.
        /// </summary>
        private async Task LoadLocalVersionsAsync()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _isLoadingLocal = true;
                UpdateLoadingState();
                ProgressValue = 0;
                ProgressText = "Loading local versions...";
            });

            // The service call runs without the dispatcher, so the UI stays responsive while local
            // folders are read.
            var result = await _buildsService.LoadLocalVersionsAsync();

            // Handle result on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!result.Successful)
                {
                    _isLoadingLocal = false;
                    UpdateLoadingState();
                    ResultValidator.Validate(result);
                }
            });

            // On failure the flag is cleared and loading stops. UpdateLoadingState then hides
            // progress only if the remote loader has also finished.
            if (!result.Successful)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _isLoadingLocal = false;
                    UpdateLoadingState();
                });
                return;
            }

            // Process local versions
            if (result.Value.HasItems())
            {
                // Drives the progress bar. For example, with 4 local configurations the value goes
                // 25, 50, 75, 100, and the text shows 1/4 up to 4/4.
                int totalConfigurations = result.Value.Count;
                int processedConfigurations = 0;

                foreach (var localConfiguration in result.Value)
                {
                    // A local configuration merges into an existing one when name and product
                    // match. If the local one has no repository name, any repository matches.
                    // Otherwise owner and name must both match, case-insensitively. In the
                    // condition, && binds tighter than ||, so both repository checks form one
                    // alternative. The lookup runs on the UI thread, where the remote loader adds
                    // to the same collections.
                    var existing = Application.Current.Dispatcher.Invoke(() => Configurations.FirstOrDefault(configuration =>
                        configuration.Name == localConfiguration.Name
                        && configuration.Product == localConfiguration.Product
                        && (string.IsNullOrWhiteSpace(localConfiguration.RepositoryName)
                            || string.Equals(configuration.RepositoryName, localConfiguration.RepositoryName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(configuration.RepositoryOwner, localConfiguration.RepositoryOwner, StringComparison.OrdinalIgnoreCase))));

                    if (existing != null)
                    {
                        // The local path replaces any remote path on the merged configuration, so
                        // later file operations use the local copy.
                        existing.IsLocal = true;
                        existing.Path = localConfiguration.Path;

                        foreach (var buildVersion in localConfiguration.BuildVersions.ToList())
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Adds only versions that the existing configuration does not hold
                                // yet, compared with IsSameBuildVersion, so a version also known
                                // remotely is not listed twice.
                                if (!existing.BuildVersions.Any(x => IsSameBuildVersion(x, buildVersion)))
                                {
                                    existing.BuildVersions.Add(buildVersion);
                                }
                            });
                        }
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // A configuration with no match is added as it is. Filtering runs
                            // after each addition, so entries appear one by one during loading.
                            Configurations.Add(localConfiguration);
                            FilterConfigurations();
                        });
                    }

                    processedConfigurations++;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressValue = (double)processedConfigurations / totalConfigurations * 100;
                        ProgressText = $"Processing local versions... {processedConfigurations}/{totalConfigurations}";
                    });
                }
            }

            // Update loading state on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // UpdateLoadingState clears progress only when the remote loader is also done.
                // Otherwise the text below tells the user that remote loading continues.
                _isLoadingLocal = false;
                UpdateLoadingState();

                if (_isLoadingRemote)
                {
                    ProgressText = "Local versions loaded, continuing with remote builds...";
                }

                ResultValidator.Validate(new Ok());
            });
        }

        /// <summary>
        /// Converts each remote result into a BuildVersion and merges it into an existing
        /// configuration, or into a new remote-only configuration. It follows the same dispatcher
        /// rules and progress steps as the local loader.
        /// </summary>
        private async Task LoadRemoteBuildsAsync()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _isLoadingRemote = true;
                UpdateLoadingState();
                ProgressValue = 0;
                // The text reflects whether the local loader is still running at this moment.
                ProgressText = _isLoadingLocal ? "Loading local and remote versions..." : "Loading remote builds...";
            });

            var result = await _buildsService.LoadRemoteBuildsAsync();

            // Handle result on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!result.Successful)
                {
                    _isLoadingRemote = false;
                    UpdateLoadingState();
                    ResultValidator.Validate(result);
                }
            });

            if (!result.Successful)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _isLoadingRemote = false;
                    UpdateLoadingState();
                });
                return;
            }

            // Process remote versions
            if (result.Value.HasItems())
            {
                int totalBuilds = result.Value.Count;
                int processedBuilds = 0;

                foreach (var remoteVersion in result.Value)
                {
                    // The rule is the reverse of the local merge. An existing configuration with
                    // no repository name matches any remote repository; otherwise owner and name
                    // must both match, case-insensitively, against the remote build's repository.
                    var existing = Application.Current.Dispatcher.Invoke(() => Configurations.FirstOrDefault(configuration => configuration.Name == remoteVersion.Name
                        && configuration.Product == remoteVersion.Product
                        && (string.IsNullOrWhiteSpace(configuration.RepositoryName)
                            || string.Equals(configuration.RepositoryName, remoteVersion.GitHubRepository?.RepositoryName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(configuration.RepositoryOwner, remoteVersion.GitHubRepository?.RepositoryOwner, StringComparison.OrdinalIgnoreCase))));
                    // Copies the GitHub identifiers that IsSameBuildVersion compares, and keeps
                    // the remote path as RemotePath, separate from any local path.
                    var newVersion = new BuildVersion
                    {
                        BuildInfo = remoteVersion.BuildInfo,
                        GitHubAssetName = remoteVersion.GitHubAssetName,
                        GitHubArtifactId = remoteVersion.GitHubArtifactId,
                        GitHubReleaseAssetId = remoteVersion.GitHubReleaseAssetId,
                        GitHubFrontendAssetId = remoteVersion.GitHubFrontendAssetId,
                        GitHubRepository = remoteVersion.GitHubRepository,
                        GitHubSourceType = remoteVersion.GitHubSourceType,
                        RemotePath = remoteVersion.Path
                    };

                    if (existing != null)
                    {
                        // Update existing configuration's BuildCategory for label display
                        if (existing.BuildCategory?.Name == remoteVersion.BuildCategory?.Name)
                        {
                            // Replaces the category only when the names match but the shown
                            // description differs, so the label reflects the remote description.
                            if (existing.BuildCategoryDisplayName != remoteVersion.BuildCategory?.Description)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    existing.BuildCategory = remoteVersion.BuildCategory;
                                });
                            }
                        }

                        // A version already present is skipped. The continue also skips the
                        // progress update, so the counter counts only versions that were added.
                        if (Application.Current.Dispatcher.Invoke(() => existing.BuildVersions.Any(x => IsSameBuildVersion(x, newVersion))))
                        {
                            continue;
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            existing.BuildVersions.Add(newVersion);
                        });
                    }
                    else
                    {
                        // A new configuration is remote only. Its repository fields come from the
                        // remote build, and it starts with just this one version.
                        var newConfig = new BuildConfiguration
                        {
                            Name = remoteVersion.Name,
                            Product = remoteVersion.Product,
                            RepositoryOwner = remoteVersion.GitHubRepository?.RepositoryOwner,
                            RepositoryName = remoteVersion.GitHubRepository?.RepositoryName,
                            IsLocal = false,
                            BuildVersions = { newVersion },
                            BuildCategory = remoteVersion.BuildCategory,
                            Path = remoteVersion.Path
                        };

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Configurations.Add(newConfig);
                            FilterConfigurations();
                        });
                    }

                    processedBuilds++;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // For example, with 10 remote builds the value after the third added build
                        // is 3 / 10 * 100 = 30.
                        ProgressValue = (double)processedBuilds / totalBuilds * 100;
                        ProgressText = $"Processing builds... {processedBuilds}/{totalBuilds}";
                    });
                }
            }

            // Update loading state on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Clearing the flag here, as the last step, lets UpdateLoadingState apply the
                // final filtering once both loaders are idle.
                _isLoadingRemote = false;
                UpdateLoadingState();
                ResultValidator.Validate(new Ok());
            });
        }

        /// <summary>
        /// Rebuilds Versions from the selected configuration, newest first, and picks a default
        /// version. It is called from the setter and again after copy or delete, to reflect changed
        /// local flags.
        /// </summary>
        private void OnSelectedConfigurationChanged()
        {
            OnPropertyChanged(nameof(IsWebSelected));
            OnPropertyChanged(nameof(CanStartWeb));

            Versions.Clear();
            // Setting null first makes the default pick below a real change, so all
            // version-dependent notifications fire even when the same object is picked again.
            SelectedVersion = null;

            if (SelectedConfiguration == null)
            {
                return;
            }

            // ToList takes a snapshot, because loaders may add to BuildVersions while it is
            // enumerated. Versions without a date come last.
            foreach (var version in SelectedConfiguration.BuildVersions.ToList().OrderByDescending(x => x.BuildInfo?.Created))
            {
                Versions.Add(version);
            }

            if (Versions.Count > 0)
            {
                // Prefers the newest local version, then the newest version overall. For example,
                // versions dated newest-remote, older-local select the older local one.
                SelectedVersion = Versions.FirstOrDefault(v => v.IsLocal) ?? Versions.FirstOrDefault();
            }
        }

        /// <summary>
        /// Two branches: a Web version picks a connection, writes it into the version's local
        /// settings and launches Web; a desktop version opens the full database dialog with the
        /// launcher executable path.
        /// </summary>
        private async void OpenDatabaseSelection()
        {
            if (SelectedVersion == null || SelectedConfiguration == null || !SelectedVersion.IsLocal)
            {
                ResultValidator.Validate(new Error("Please select a local version to open database selection."));
                return;
            }

            try
            {
                if (IsWebSelected)
                {
                    string? versionRootPath = SelectedVersion.LocalPath;
                    if (string.IsNullOrWhiteSpace(versionRootPath))
                    {
                        ResultValidator.Validate(new Error("The selected Web version has no local directory."));
                        return;
                    }

                    SelectDatabaseViewModel webConnectionViewModel = _container.Resolve<SelectDatabaseViewModel>();
                    // The dialog only picks a connection here; the result is applied by this
                    // method instead of by the dialog.
                    webConnectionViewModel.IsSelectionOnly = true;
                    webConnectionViewModel.SetClientVersion(SelectedVersion.BuildInfo?.Version);

                    var webConnectionWindow = new SelectDatabaseView(webConnectionViewModel)
                    {
                        Owner = Application.Current.MainWindow,
                    };
                    bool? webResult = webConnectionWindow.ShowDialog();
                    // Anything but a confirmed close with a chosen favourite ends the flow without
                    // writing settings.
                    if (webResult != true || webConnectionViewModel.SelectedConnectionFavourite is null)
                    {
                        return;
                    }

                    IDatabaseConnectionService databaseConnectionService = _container.Resolve<IDatabaseConnectionService>();
                    Result<string> connectionStringResult = databaseConnectionService.CreateWebConnectionString(
                        webConnectionViewModel.SelectedConnectionFavourite);
                    if (!ResultValidator.Validate(connectionStringResult))
                    {
                        return;
                    }

                    // The connection is written before launch, so the processes started by
                    // StartWebAsync read the new setting.
                    Result writeResult = await _appSettingsLocalService.SetWebDatabaseConnectionAsync(
                        versionRootPath,
                        connectionStringResult.Value);
                    if (!ResultValidator.Validate(writeResult))
                    {
                        return;
                    }

                    // Passes the root path explicitly, so the launch does not depend on
                    // CanStartWeb being reevaluated.
                    await StartWebAsync(versionRootPath);
                    return;
                }

                var lbExePathResult = _buildsService.GetLbExePath(SelectedVersion, SelectedConfiguration);
                if (!lbExePathResult.Successful)
                {
                    ResultValidator.Validate(lbExePathResult);
                    return;
                }

                // Resolve SelectDatabaseViewModel from container (transient = new instance each time)
                SelectDatabaseViewModel selectDatabaseViewModel = _container.Resolve<SelectDatabaseViewModel>();
                // The dialog view model receives the executable path and version, and handles the
                // launch itself after the user picks a database.
                selectDatabaseViewModel.SetExecutablePath(lbExePathResult.Value);
                selectDatabaseViewModel.SetClientVersion(SelectedVersion?.BuildInfo?.Version);

                // Create and show the SelectDatabaseView dialog
                var selectDatabaseWindow = new SelectDatabaseView(selectDatabaseViewModel)
                {
                    Owner = Application.Current.MainWindow,
                };
                selectDatabaseWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new Error(ex));
            }
        }

        private void OpenSettings()
        {
            try
            {
                // SettingsViewModel receives the protocol handler service, which may be null when
                // none is registered.
                var settingsWindow = new SettingsView(new SettingsViewModel(_settingsService, _protocolHandlerService))
                {
                    Owner = Application.Current.MainWindow
                };

                var result = settingsWindow.ShowDialog();

                // Reload settings after dialog closes
                if (result == true)
                {
                    ResultValidator.Validate(new Ok(), true, "Settings saved successfully");
                    // ShowProductBadges reads the settings directly, so it is re-announced before
                    // Refresh reloads data under the new repository settings.
                    OnPropertyChanged(nameof(ShowProductBadges));
                    // Refresh data sources based on new settings
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new Error(ex));
            }
        }

        /// <summary>
        /// Runs on the UI thread. The awaits resume there, so progress fields can be set directly.
        /// Both cleanup modes share the same reporting and end with Refresh.
        /// </summary>
        private async void OpenCleanupDialog()
        {
            try
            {
                var viewModel = new CleanupDialogViewModel();
                var dialog = new CleanupDialog(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };

                dialog.ShowDialog();

                // None and Cancel both mean the user took no action, so nothing is deleted.
                if (viewModel.DialogResult == CleanupDialogResult.Cancel || viewModel.DialogResult == CleanupDialogResult.None)
                {
                    return;
                }

                // The snapshot is handed to the service, so the cleanup works on a fixed list even
                // if Configurations changes.
                var configurations = Configurations.ToList();
                if (configurations.Count == 0)
                {
                    ResultValidator.Validate(new Error("No configurations available to clean up"));
                    return;
                }

                IsProgressVisible = true;
                ProgressValue = 0;

                if (viewModel.DialogResult == CleanupDialogResult.StartCleanup)
                {
                    ProgressText = "Starting cleanup...";

                    var cleanupResult = await _buildsService.CleanupAllBuildsAsync(
                        viewModel.MaxVersionsToKeep,
                        viewModel.DaysThreshold,
                        configurations,
                        (progress, message) =>
                        {
                            ProgressValue = progress;
                            ProgressText = message;
                        });

                    IsProgressVisible = false;
                    ProgressText = string.Empty;

                    if (ResultValidator.Validate(cleanupResult))
                    {
                        var cleanupInfo = cleanupResult.Value;
                        // Converts bytes to mebibytes. For example, 5,242,880 bytes give 5.00 MB
                        // in the F2 format.
                        double spaceFreedMB = cleanupInfo.SpaceFreedBytes / (1024.0 * 1024.0);
                        string message = $"Cleanup completed successfully!\n" +
                            $"Configurations processed: {cleanupInfo.ConfigurationsProcessed}\n" +
                            $"Versions deleted: {cleanupInfo.VersionsDeleted}\n" +
                            $"Space freed: {spaceFreedMB:F2} MB";

                        // Errors do not fail the cleanup; they add a warning count to the success
                        // message.
                        if (cleanupInfo.Errors.Count > 0)
                        {
                            message += $"\n\nWarnings: {cleanupInfo.Errors.Count} error(s) occurred";
                        }

                        ResultValidator.Validate(new Ok(message, null), true);

                        // Refresh the configurations to show updated state
                        Refresh();
                    }
                }
                else if (viewModel.DialogResult == CleanupDialogResult.CleanAll)
                {
                    ProgressText = "Deleting all versions...";

                    // This mode ignores the keep limits and removes every version of every
                    // configuration passed in.
                    var cleanupResult = await _buildsService.CleanupAllBuildsCompletelyAsync(
                        configurations,
                        (progress, message) =>
                        {
                            ProgressValue = progress;
                            ProgressText = message;
                        });

                    IsProgressVisible = false;
                    ProgressText = string.Empty;

                    if (ResultValidator.Validate(cleanupResult))
                    {
                        var cleanupInfo = cleanupResult.Value;
                        double spaceFreedMB = cleanupInfo.SpaceFreedBytes / (1024.0 * 1024.0);
                        string message = $"All versions deleted successfully!\n" +
                            $"Configurations processed: {cleanupInfo.ConfigurationsProcessed}\n" +
                            $"Versions deleted: {cleanupInfo.VersionsDeleted}\n" +
                            $"Space freed: {spaceFreedMB:F2} MB";

                        if (cleanupInfo.Errors.Count > 0)
                        {
                            message += $"\n\nWarnings: {cleanupInfo.Errors.Count} error(s) occurred";
                        }

                        ResultValidator.Validate(new Ok(message, null), true);

                        // Refresh the configurations to show updated state
                        Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                // Hides progress before reporting, so the bar does not stay visible after a
                // failure.
                IsProgressVisible = false;
                ProgressText = string.Empty;
                ResultValidator.Validate(new Error(ex));
            }
        }

        private void Refresh()
        {
            // Clear all configurations
            Configurations.Clear();
            Versions.Clear();
            // Clearing the selection also writes null into the persisted application state, so the
            // persisted selection is put back for FilterConfigurations to restore after the loads.
            var persistedSelection = _applicationStateService.CurrentApplicationState.SelectedBuildConfiguration;
            SelectedConfiguration = null;
            _applicationStateService.CurrentApplicationState.SelectedBuildConfiguration = persistedSelection;
            SelectedVersion = null;
            // With Configurations empty, this usually empties FilteredConfigurations. When no
            // loader is running, the fallback selection is null, which equals the current value,
            // so the setter skips its state write and the persisted selection survives.
            FilterConfigurations();

            // Start loading both local and remote versions in parallel
            StartLoadLocalVersions();
            StartLoadRemoteBuilds();
        }

        private void StartCopyRemoteBuildToLocal()
        {
            // Checks the same conditions as the copy itself, so no task is started for a local or
            // missing selection.
            if (SelectedVersion == null || SelectedConfiguration == null || SelectedVersion.IsLocal)
            {
                return;
            }

            // The task is not awaited, so the command returns at once. The copy then reports
            // success or failure through ResultValidator.
            Task.Factory.StartNew(async () =>
            {
                await CopyRemoteBuildToLocal();
            });
        }

        private async Task StartDeleteLocalVersion()
        {
            if (SelectedVersion == null || SelectedConfiguration == null || !SelectedVersion.IsLocal)
            {
                return;
            }

            // Show confirmation dialog
            var confirmDialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Confirm Delete",
                Content = $"Are you sure you want to delete the local build version '{SelectedVersion.BuildInfo?.Version}' from {SelectedVersion.BuildInfo?.Created:yyyy-MM-dd}?\n\nThis action cannot be undone."
            };

            confirmDialog.PrimaryButtonText = "Delete";
            confirmDialog.PrimaryButtonAppearance = Wpf.Ui.Controls.ControlAppearance.Danger;
            confirmDialog.CloseButtonText = "Cancel";
            confirmDialog.IsSecondaryButtonEnabled = false;

            // Only the primary button proceeds; closing the dialog or pressing Cancel leaves the
            // files alone.
            if (await confirmDialog.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }

            // The deletion runs as a separate, unawaited task after confirmation, so the UI thread
            // stays free.
            Task.Factory.StartNew(async () =>
            {
                await DeleteLocalVersionAsync();
            });
        }

        private void StartLauncher()
        {
            // Returns silently, because Web configurations launch through StartWebCommand.
            if (IsWebSelected)
            {
                return;
            }

            if (SelectedVersion == null || SelectedConfiguration == null)
            {
                ResultValidator.Validate(new Error("Please select a version and configuration."));
                return;
            }

            try
            {
                // The service resolves the launcher executable from the version and configuration;
                // its failure message is shown unchanged.
                var launcherExePathResult = _buildsService.GetLauncherExePath(SelectedVersion, SelectedConfiguration);
                if (!launcherExePathResult.Successful)
                {
                    ResultValidator.Validate(launcherExePathResult);
                    return;
                }

                var launcherPath = launcherExePathResult.Value;

                // Start the launcher process
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = launcherPath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(launcherPath)
                };

                // The working directory is set to the launcher's folder, so relative paths inside
                // the launcher resolve against its own installation.
                Process.Start(processStartInfo);

                ResultValidator.Validate(new Ok(), true, "LB Launcher started for version " + SelectedVersion?.BuildInfo?.Version);
                if (_settingsService.Settings.CloseLauncherAfterSuccessfulLaunch)
                {
                    // BeginInvoke queues the shutdown, so it runs after the current command
                    // handler has returned.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
                }
            }
            catch (Exception ex)
            {
                ResultValidator.Validate(new Error(ex));
            }
        }

        private void StartLoadLocalVersions()
        {
            // Fire-and-forget. The loader's first steps run on a pool thread, which is why it uses
            // Dispatcher.Invoke for every UI change.
            Task.Factory.StartNew(async () =>
            {
                await LoadLocalVersionsAsync();
            });
        }

        private void StartLoadRemoteBuilds()
        {
            Task.Factory.StartNew(async () =>
            {
                await LoadRemoteBuildsAsync();
            });
        }

        /// <summary>
        /// Two versions are the same when their GitHub identifiers match. When those cannot decide,
        /// the creation time and version number must both match.
        /// </summary>
        private static bool IsSameBuildVersion(BuildVersion left, BuildVersion right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            // The identifier rules apply only when both versions come from a GitHub source. A
            // local version with source None always falls through to the date and version test.
            if (left.GitHubSourceType != GitHubRemoteSourceType.None
                && right.GitHubSourceType != GitHubRemoteSourceType.None)
            {
                // Different GitHub source kinds never match, even when date and version would.
                if (left.GitHubSourceType != right.GitHubSourceType)
                {
                    return false;
                }

                // For example, two pull-request artifacts with artifact ids 7 and 7 match, and 7
                // and 8 do not, whatever their dates. If either id is null, the date test decides.
                if (left.GitHubSourceType == GitHubRemoteSourceType.PullRequestArtifact
                    && left.GitHubArtifactId is not null
                    && right.GitHubArtifactId is not null)
                {
                    return left.GitHubArtifactId == right.GitHubArtifactId;
                }

                if (left.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset
                    && left.GitHubReleaseAssetId is not null
                    && right.GitHubReleaseAssetId is not null)
                {
                    return left.GitHubReleaseAssetId == right.GitHubReleaseAssetId;
                }
            }

            // Null BuildInfo on both sides counts as equal, because both comparisons then compare
            // null with null.
            return left.BuildInfo?.Created == right.BuildInfo?.Created &&
                   left.BuildInfo?.Version == right.BuildInfo?.Version;
        }

        /// <summary>
        /// IsLoading stays true while either loader is still running. Progress is cleared only on
        /// the change from loading to idle, so the first loader to finish does not wipe the other's
        /// progress. That change also filters once more, so a saved selection that never arrived
        /// falls back to the first entry.
        /// </summary>
        private void UpdateLoadingState()
        {
            // The previous value is read before the update, to detect the single change from
            // loading to idle.
            bool wasLoading = IsLoading;
            IsLoading = _isLoadingLocal || _isLoadingRemote;
            // The progress bar is shown exactly while a loader runs; copy and cleanup set it
            // themselves.
            IsProgressVisible = IsLoading;

            // Clear progress when done
            if (wasLoading && !IsLoading)
            {
                ProgressText = string.Empty;
                ProgressValue = 0;
                FilterConfigurations();
            }
        }

        #region Protocol Handler Methods

        /// <summary>
        /// Initializes the protocol handler service.
        /// </summary>
        public void InitializeProtocolHandler()
        {
            // ReturnDefault makes an unregistered service resolve to null instead of throwing,
            // which leaves protocol handling off.
            _protocolHandlerService = _container.Resolve<IProtocolHandlerService>(IfUnresolved.ReturnDefault);
            if (_protocolHandlerService != null)
            {
                ((ProtocolHandlerService)_protocolHandlerService).ProtocolRequestReceived += OnProtocolRequestReceived;
            }
        }

        /// <summary>
        /// Processes a protocol URL (e.g., from deep link when application is already running).
        /// </summary>
        /// <param name="protocolUrl">The protocol URL to process.</param>
        public async Task ProcessProtocolUrlAsync(string protocolUrl)
        {
            if (_protocolHandlerService != null)
            {
                // Only failures are reported here; a successful request produces no message at
                // this point.
                var result = await _protocolHandlerService.ProcessProtocolRequestAsync(protocolUrl);
                if (!result.Successful)
                {
                    ResultValidator.Validate(result);
                }
            }
        }

        /// <summary>
        /// Cleans up protocol handler resources.
        /// </summary>
        private void CleanupProtocolHandler()
        {
            if (_protocolHandlerService != null)
            {
                ((ProtocolHandlerService)_protocolHandlerService).ProtocolRequestReceived -= OnProtocolRequestReceived;
            }
        }

        /// <summary>
        /// Handles opening a specific release.
        /// </summary>
        private async Task HandleOpenBranchRequestAsync(string releaseName)
        {
            await HandleOpenRequestAsync(releaseName, false);
        }

        /// <summary>
        /// Handles opening a GitHub pull request artifact.
        /// </summary>
        private async Task HandleOpenGitHubArtifactRequestAsync(string artifactName)
        {
            await HandleOpenRequestAsync(artifactName, true);
        }

        /// <summary>
        /// Handles an open request for either a release name or a pull-request artifact name.
        /// </summary>
        private async Task HandleOpenRequestAsync(string targetName, bool isGitHubArtifact)
        {
            // Runs the whole sequence off the caller's thread. Every selection and status change
            // goes back to the UI thread through Dispatcher.Invoke.
            await Task.Run(async () =>
            {
                try
                {
                    // This load is awaited, unlike the fire-and-forget starts, so local results
                    // are merged before the first search.
                    await LoadLocalVersionsAsync();

                    // Find the matching local configuration
                    var targetConfiguration = FindConfigurationForProtocolRequest(targetName, isGitHubArtifact, localOnly: true);

                    if (targetConfiguration == null)
                    {
                        // Remote search makes sense only for a source that is enabled: artifacts
                        // need GitHub, release names need the local or network source.
                        if (isGitHubArtifact && !_settingsService.Settings.GitHubSettings.Enabled)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                StatusMessage = $"GitHub source is disabled. Cannot resolve artifact: {targetName}";
                                ResultValidator.Validate(new Error($"GitHub source is disabled. Enable GitHub in Settings to open artifact '{targetName}'."));
                            });
                            return;
                        }

                        if (!isGitHubArtifact && !_settingsService.Settings.LocalBuildsEnabled)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                StatusMessage = $"Local/network source is disabled. Cannot resolve release: {targetName}";
                                ResultValidator.Validate(new Error($"The local/network source is disabled. Enable it in Settings to open release '{targetName}'."));
                            });
                            return;
                        }

                        // No local match; load the remote builds and search again.
                        await Task.Delay(200);
                        // Awaited as well, so the second search sees every remote build. The wider
                        // search accepts configurations without local versions.
                        await LoadRemoteBuildsAsync();
                        targetConfiguration = FindConfigurationForProtocolRequest(targetName, isGitHubArtifact, localOnly: false);
                    }

                    if (targetConfiguration != null)
                    {
                        // Get the immediate result (could be local or most recent remote)
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Setting the configuration rebuilds Versions and picks a default
                            // version. The explicit version choice below then replaces it.
                            SelectedConfiguration = targetConfiguration;
                        });

                        // Get the preferred version (local first, then most recent by creation date)
                        BuildVersion? newestVersion = FindVersionForProtocolRequest(targetConfiguration, targetName, isGitHubArtifact, localOnly: false);

                        if (newestVersion != null)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                SelectedVersion = newestVersion;
                            });

                            // Check if this version is already local
                            bool isLocal = newestVersion.IsLocal;

                            if (!isLocal)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    StatusMessage = $"Downloading latest version for {targetName}...";
                                });

                                // Check if we can execute the download command
                                bool canExecute = false;
                                // CanExecute is read on the UI thread, because it checks
                                // SelectedVersion and IsCopying, which the UI thread owns.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    canExecute = CopyRemoteBuildToLocalCommand.CanExecute(null);
                                });

                                if (canExecute)
                                {
                                    // Execute the download
                                    await CopyRemoteBuildToLocal();

                                    // Load local versions again after copy to update states
                                    await LoadLocalVersionsAsync();

                                    // Now select the local version after State update
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // After the copy and reload, the search runs again for
                                        // local versions only, so the selection points at the
                                        // now-local entry.
                                        var localVersion = FindVersionForProtocolRequest(targetConfiguration, targetName, isGitHubArtifact, localOnly: true);
                                        if (localVersion != null)
                                        {
                                            SelectedVersion = localVersion;
                                        }
                                    });
                                }
                            }

                            // Open database connection dialog (only for local versions)
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Opens the database dialog only when a local version ended up
                                // selected. A skipped or failed copy leaves the request at the
                                // selection.
                                if (SelectedVersion?.IsLocal == true && OpenDatabaseSelectionCommand.CanExecute(null))
                                {
                                    StatusMessage = $"Opening database selection for {targetName}...";
                                    OpenDatabaseSelectionCommand.Execute(null);
                                }
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                StatusMessage = $"No versions found for configuration: {targetName}";
                                ResultValidator.Validate(new Error($"No versions found for configuration: {targetName}"));
                            });
                        }
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StatusMessage = $"Configuration not found: {targetName}";
                            ResultValidator.Validate(new Error($"Configuration not found: {targetName}"));
                        });
                    }
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StatusMessage = $"Error handling protocol request: {ex.Message}";
                        ResultValidator.Validate(new Error($"Error handling protocol request for '{targetName}': {ex.Message}"));
                    });
                }
            });
        }

        /// <summary>
        /// Matches a configuration by name, case-insensitively. For artifacts it also matches by
        /// the asset name of any pull-request artifact version. With localOnly, configurations
        /// without a local version are skipped.
        /// </summary>
        private BuildConfiguration? FindConfigurationForProtocolRequest(string targetName, bool isGitHubArtifact, bool localOnly)
        {
            return Configurations.FirstOrDefault(configuration =>
            {
                if (localOnly && !configuration.BuildVersions.Any(version => version.IsLocal))
                {
                    return false;
                }

                if (string.Equals(configuration.Name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // With localOnly, the matching artifact version must itself be local; another
                // local version of the same configuration is not enough.
                return isGitHubArtifact && configuration.BuildVersions.Any(version =>
                    version.GitHubSourceType == GitHubRemoteSourceType.PullRequestArtifact
                    && string.Equals(version.GitHubAssetName, targetName, StringComparison.OrdinalIgnoreCase)
                    && (!localOnly || version.IsLocal));
            });
        }

        private static BuildVersion? FindVersionForProtocolRequest(
            BuildConfiguration configuration,
            string targetName,
            bool isGitHubArtifact,
            bool localOnly)
        {
            // With localOnly false, this filter passes every version.
            IEnumerable<BuildVersion> versions = configuration.BuildVersions
                .Where(version => !localOnly || version.IsLocal);

            if (isGitHubArtifact)
            {
                // A version with no asset name is compared by its configuration's name instead, so
                // an artifact can be found by configuration name.
                versions = versions.Where(version =>
                    version.GitHubSourceType == GitHubRemoteSourceType.PullRequestArtifact
                    && string.Equals(version.GitHubAssetName ?? configuration.Name, targetName, StringComparison.OrdinalIgnoreCase));
            }

            // Prefers local versions, then the newest. For example, a local version and a newer
            // remote one give the local one.
            return versions
                .OrderByDescending(version => version.IsLocal)
                .ThenByDescending(version => version.BuildInfo?.Created)
                .FirstOrDefault();
        }

        /// <summary>
        /// Event handler for protocol requests.
        /// </summary>
        private void OnProtocolRequestReceived(object? sender, ProtocolRequestEventArgs e)
        {
            // Only the "open" action is handled; any other action is ignored.
            if (e.Action != "open")
            {
                return;
            }

            // Handle the protocol request asynchronously
            _ = Task.Run(async () =>
            {
                try
                {
                    // Wait a moment for the application to fully initialize
                    await Task.Delay(500);

                    // Handle GitHub pull/<assetName> requests
                    if (!string.IsNullOrEmpty(e.GitHubArtifactName))
                    {
                        // An artifact name takes priority; the release name is used only when no
                        // artifact name is given.
                        await HandleOpenGitHubArtifactRequestAsync(e.GitHubArtifactName);
                    }
                    // Handle branch/<releaseName> requests
                    else if (!string.IsNullOrEmpty(e.ReleaseName))
                    {
                        await HandleOpenBranchRequestAsync(e.ReleaseName);
                    }
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ResultValidator.Validate(new Error($"Unhandled exception in protocol handler: {ex.Message}"));
                    });
                }
            });
        }
        #endregion

        #region Web Build Launch
        /// <summary>
        /// True when the selected configuration is a LEEGOO BUILDER Web build.
        /// </summary>
        public bool IsWebSelected => SelectedConfiguration?.Product == BuildProduct.Web;

        /// <summary>
        /// Whether the Launch Web button can be executed.
        /// Requires a Web configuration with a selected local version.
        /// </summary>
        public bool CanStartWeb => IsWebSelected && SelectedVersion?.IsLocal == true;

        /// <summary>
        /// The currently selected Web launch mode (persisted in application state).
        /// </summary>
        public WebLaunchMode WebLaunchMode
        {
            // The mode lives only in the application state, so it keeps its value across restarts
            // without a field here.
            get => _applicationStateService.CurrentApplicationState.WebLaunchMode;
            set
            {
                // Equal values return early, so neither notification fires without a real change.
                if (_applicationStateService.CurrentApplicationState.WebLaunchMode == value)
                {
                    return;
                }

                _applicationStateService.CurrentApplicationState.WebLaunchMode = value;
                OnPropertyChanged(nameof(WebLaunchMode));
                // The button text depends on the mode, so it is re-announced together with it.
                OnPropertyChanged(nameof(WebLaunchButtonText));
            }
        }

        /// <summary>
        /// The label shown on the launch button, reflecting the selected <see cref="WebLaunchMode"/>.
        /// </summary>
        public string WebLaunchButtonText => WebLaunchMode switch
        {
            WebLaunchMode.Api => "Launch API",
            WebLaunchMode.Frontend => "Launch Frontend",
            _ => "Launch API + Frontend",
        };

        public ICommand SetWebLaunchModeCommand { get; private set; } = null!;

        public ICommand StartWebCommand { get; private set; } = null!;

        private void InitializeWebCommands()
        {
            SetWebLaunchModeCommand = new RelayCommand<WebLaunchMode>(mode => WebLaunchMode = mode);
            // The lambda discards the parameter, so the command always launches the selected
            // version's root path.
            StartWebCommand = new AsyncRelayCommand(() => StartWebAsync(), () => CanStartWeb);
        }

        /// <summary>
        /// Launches the Web API and/or Frontend processes according to the selected <see cref="WebLaunchMode"/>.
        /// </summary>
        private async Task StartWebAsync(string? versionRootPath = null)
        {
            // The mode is read once and mapped to the profiles to start; any value other than Api
            // or Frontend starts both.
            var mode = WebLaunchMode;
            AppSettingsProfileType[] profiles = mode switch
            {
                WebLaunchMode.Api => [AppSettingsProfileType.WebApi],
                WebLaunchMode.Frontend => [AppSettingsProfileType.WebFrontend],
                _ => [AppSettingsProfileType.WebApi, AppSettingsProfileType.WebFrontend]
            };

            // An explicit path wins; otherwise the selected version's path is used, but only when
            // CanStartWeb holds.
            string? rootPath = versionRootPath ?? (CanStartWeb ? SelectedVersion?.LocalPath : null);

            if (string.IsNullOrWhiteSpace(rootPath))
            {
                return;
            }

            // Every start command is built before any process starts, so a failure in any profile
            // leaves nothing half-started.
            var commands = new List<ProcessStartInfo>();
            foreach (var profile in profiles)
            {
                var startInfoResult = await WebBuildLayout.CreateStartInfoAsync(rootPath, profile);
                if (!ResultValidator.Validate(startInfoResult))
                    return;

                // Turns the profile's start info into the console start info that is actually run.
                var consoleResult = WebProcessLauncher.CreateStartInfo(startInfoResult.Value, profile);
                if (!ResultValidator.Validate(consoleResult))
                    return;

                commands.Add(consoleResult.Value);
            }

            var startedProcesses = new List<Process>();
            try
            {
                foreach (var command in commands)
                {
                    // Process.Start returning null is treated as a failure, so the catch block can
                    // stop the processes started before it.
                    startedProcesses.Add(
                        Process.Start(command) ?? throw new InvalidOperationException($"Could not start {command.FileName}."));
                }

                ResultValidator.Validate(new Ok(), true, "LB Web consoles opened. Startup output is shown in each console.");
                if (_settingsService.Settings.CloseLauncherAfterSuccessfulLaunch)
                {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                foreach (var process in startedProcesses)
                {
                    try
                    {
                        // Kill(true) stops the whole process tree of each console started so far;
                        // errors during this cleanup are ignored.
                        if (!process.HasExited)
                            process.Kill(true);
                    }
                    catch
                    {
                        // Best-effort cleanup after a failed launch.
                    }
                }

                ResultValidator.Validate(new Error(ex));
            }
            finally
            {
                // Dispose only releases the Process objects; processes that started successfully
                // keep running.
                foreach (var process in startedProcesses)
                    process.Dispose();
            }
        }
        #endregion
    }
}
