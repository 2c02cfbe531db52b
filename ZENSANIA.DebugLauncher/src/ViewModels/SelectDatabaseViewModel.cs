using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DataTransfer.DTO.Launcher;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;

namespace ZENSANIA.DebugLauncher.ViewModels;

/// <summary>
/// ViewModel for the SelectDatabaseDialog.
/// </summary>
public class SelectDatabaseViewModel : ViewModelBase, IDisposable
{
    private int _checkProgress;
    /// <summary>
    /// Counts the accessibility check runs, so that only the newest one drives the indicator.
    /// </summary>
    private int _checkRun;
    private bool _isCheckingConnections;

    private bool _isLoading;

    private LiveConnectionFavourite? _selectedConnection;

    private readonly IApplicationStateService _applicationStateService;

    private readonly CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// Taken once, because the source's Token can no longer be read after Dispose.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    private readonly IDatabaseConnectionService _databaseConnectionService;

    private readonly ISettingsService _settingsService;

    private string _searchText = string.Empty;

    public event EventHandler<SelectDatabaseDialogResult>? DialogClosed;

    public event EventHandler? FocusSearchRequested;

    /// <summary>
    /// Gets the command to cancel selection.
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Gets or sets progress percentage for accessibility checks (0-100).
    /// </summary>
    public int CheckProgress
    {
        get => _checkProgress;
        set => SetProperty(ref _checkProgress, value);
    }

    /// <summary>
    /// Gets the database connections.
    /// </summary>
    public ObservableCollection<LiveConnectionFavourite> DatabaseConnections { get; }

    /// <summary>
    /// Gets the executable path.
    /// </summary>
    public string? ExecutablePath { get; private set; }

    /// <summary>
    /// Gets the client version.
    /// </summary>
    public string? ClientVersion { get; private set; }

    /// <summary>
    /// Gets the filtered collection view for sorting and filtering.
    /// </summary>
    public ICollectionView FilteredDatabaseConnections { get; }

    /// <summary>
    /// Gets the command to focus search field.
    /// </summary>
    public ICommand FocusSearchCommand { get; }

    /// <summary>
    /// Gets or sets a value indicating whether is checking connections.
    /// </summary>
    public bool IsCheckingConnections
    {
        get => _isCheckingConnections;
        set => SetProperty(ref _isCheckingConnections, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether is loading data.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// When true, the dialog is being used to pick a connection without launching an application.
    /// In this mode, <see cref="IDatabaseConnectionService.StartLBApplicationAsync"/> is skipped.
    /// </summary>
    public bool IsSelectionOnly { get; set; }

    /// <summary>
    /// Gets the command to load database connections.
    /// </summary>
    public ICommand LoadConnectionsCommand { get; }

    /// <summary>
    /// Gets or sets the search text for filtering.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // The filter reads SearchText directly, so the view must be refreshed after every
                // change for the list to follow the typed text.
                FilteredDatabaseConnections.Refresh();
            }
        }
    }

    /// <summary>
    /// Gets the command to select database.
    /// </summary>
    public ICommand SelectDatabaseCommand { get; }

    /// <summary>
    /// Gets or sets the selected database connection.
    /// </summary>
    public LiveConnectionFavourite? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            // Clearing the selection with null also writes null to the application state, so the
            // restore step will not pick a connection on the next load.
            if (SetProperty(ref _selectedConnection, value))
            {
                // Save selected connection ID to app state
                _applicationStateService.CurrentApplicationState.SelectedDatabaseConnectionID = value?.FavouriteId;
            }
        }
    }

    /// <summary>
    /// Gets the selected ConnectionFavourite DTO for backward compatibility.
    /// </summary>
    public ConnectionFavourite? SelectedConnectionFavourite => SelectedConnection;

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectDatabaseViewModel" /> class.
    /// </summary>
    /// <param name="databaseConnectionService">The database connection service.</param>
    /// <param name="applicationStateService">The application state service.</param>
    /// <param name="settingsService">The settings service.</param>
    public SelectDatabaseViewModel(
        IDatabaseConnectionService databaseConnectionService,
        IApplicationStateService applicationStateService,
        ISettingsService settingsService)
    {
        _databaseConnectionService = databaseConnectionService ??
                                     throw new ArgumentNullException(nameof(databaseConnectionService));
        _applicationStateService = applicationStateService ??
                                   throw new ArgumentNullException(nameof(applicationStateService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

        _cancellationTokenSource = new CancellationTokenSource();
        _cancellationToken = _cancellationTokenSource.Token;

        DatabaseConnections = new ObservableCollection<LiveConnectionFavourite>();
        FilteredDatabaseConnections = CollectionViewSource.GetDefaultView(DatabaseConnections);
        // The default view is shared by every consumer of this collection, so this filter and the
        // saved sort also apply to any other binding to DatabaseConnections.
        FilteredDatabaseConnections.Filter = FilterConnections;
        SelectDatabaseCommand = new RelayCommand(SelectDatabase, CanSelectDatabase);
        CancelCommand = new RelayCommand(Cancel);
        FocusSearchCommand = new RelayCommand(FocusSearch);
        LoadConnectionsCommand = new AsyncRelayCommand(LoadConnectionsAsync);

        // Start loading connections in background
        _ = Task.Run(async () => await LoadConnectionsAsync(), _cancellationToken);
    }

    /// <summary>
    /// Disposes resources.
    /// </summary>
    public void Dispose()
    {
        // The source is cancelled before it is disposed, so any holder of its token sees the
        // cancellation first.
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
        GC.SuppressFinalize(this);
    }

    public void SetExecutablePath(string executablePath)
    {
        ExecutablePath = executablePath;
    }

    public void SetClientVersion(string clientVersion)
    {
        ClientVersion = clientVersion;
    }

    public async Task SaveSortOrderAsync(string? sortColumn, ListSortDirection? sortDirection)
    {
        try
        {
            _settingsService.Settings.DatabaseSelectorSortColumn = sortColumn;
            // The direction is stored as the enum name, which ApplySavedSortOrder parses back with
            // Enum.TryParse.
            _settingsService.Settings.DatabaseSelectorSortDirection = sortDirection?.ToString();
            await _settingsService.SaveSettingsAsync();
        }
        catch (Exception)
        {
            // Silently fail - sort order is not critical
        }
    }

    private void Cancel()
    {
        // Cancellation is signalled before the close event, so anything watching the token stops
        // before the dialog closes.
        _cancellationTokenSource.Cancel();
        DialogClosed?.Invoke(this, SelectDatabaseDialogResult.Cancel);
    }

    private bool CanSelectDatabase() => SelectedConnection != null;

    private async Task CheckConnectionsAccessibilityAsync()
    {
        // An empty list returns before the indicator is turned on, so IsCheckingConnections is
        // never left true.
        if (DatabaseConnections.Count == 0) return;

        // Show loading indicator
        var run = 0;
        Application.Current.Dispatcher.Invoke(() =>
        {
            run = ++_checkRun;
            IsCheckingConnections = true;
            CheckProgress = 0;
        });

        // The checks run on a snapshot, so a reload that clears DatabaseConnections during the
        // checks does not disturb this enumeration. Results are still written to the old objects.
        var connections = DatabaseConnections.ToList();
        var completed = 0;

        // Run all checks in parallel
        await Task.WhenAll(connections.Select(async connection =>
        {
            try
            {
                // Set checking status on UI thread
                Application.Current.Dispatcher.Invoke(() => { connection.IsChecking = true; });

                // Check SQL Server accessibility without showing dialogs (for background check)
                var accessibilityResult = await _databaseConnectionService.CheckConnectionAccessibilityAsync(connection, _cancellationToken);

                // A failed result and a successful result whose Value is false both count as not
                // accessible.
                var isAccessible = accessibilityResult is { Successful: true, Value: true };

                // If accessible, fetch LeegooInformation
                Result<LeegooInformation?> leegooInformationResult;
                if (isAccessible)
                {
                    leegooInformationResult = await _databaseConnectionService.GetLeegooInformationAsync(connection, _cancellationToken);
                }
                else
                {
                    // Unreachable servers get a successful null result, so they skip the
                    // information query and their LeegooInformation is cleared below.
                    leegooInformationResult = new Ok<LeegooInformation?>(null);
                }

                // Update on UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Both properties are set in one UI dispatch so the row never shows a mixed
                    // state. A failed information lookup clears the information but keeps the
                    // server marked as accessible.
                    connection.Accessible = isAccessible;
                    connection.LeegooInformation = leegooInformationResult is { Successful: true }
                        ? leegooInformationResult.Value
                        : null;
                });
            }
            catch (Exception)
            {
                // Unexpected error - mark as not accessible
                Application.Current.Dispatcher.Invoke(() =>
                {
                    connection.Accessible = false;
                    connection.LeegooInformation = null;
                });
            }
            finally
            {
                // Clear checking status on UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    connection.IsChecking = false;

                    // Update progress
                    var progress = Interlocked.Increment(ref completed);
                    // The counter is incremented inside the dispatcher callback, so all increments
                    // run on the UI thread in sequence. Example: with 3 connections the progress
                    // goes 33, 66, 100, and integer division rounds each step down. A newer run
                    // owns the indicator, so an older one only finishes its own rows.
                    if (run == _checkRun)
                        CheckProgress = progress * 100 / connections.Count;
                });
            }
        }));

        // Hide loading indicator
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (run == _checkRun)
                IsCheckingConnections = false;
        });
    }

    private static LiveConnectionFavourite CopyToLiveConnection(ConnectionFavourite source)
        => new()
        {
            FavouriteId = source.FavouriteId,
            Description = source.Description,
            SqlServer = source.SqlServer,
            Database = source.Database,
            DoNotTrustCertificate = source.DoNotTrustCertificate
        };

    private bool FilterConnections(object obj)
    {
        if (obj is not LiveConnectionFavourite connection)
            return false;

        // A null or empty search text shows every connection. Whitespace is not trimmed, so a
        // single space filters on a space.
        if (string.IsNullOrEmpty(SearchText))
            return true;

        // ToLower follows the current culture, so matching can differ between locales. All three
        // fields are lowered the same way, which keeps them consistent with each other.
        var searchLower = SearchText.ToLower();

        // Search in server name
        if (connection.SqlServer?.ServerName?.ToLower().Contains(searchLower) == true)
            return true;

        // Search in database name
        if (connection.Database?.DatabaseName?.ToLower().Contains(searchLower) == true)
            return true;

        // Search in description
        if (connection.Description?.ToLower().Contains(searchLower) == true)
            return true;

        return false;
    }

    private void FocusSearch()
    {
        FocusSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadConnectionsAsync()
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = true;
                DatabaseConnections.Clear();
            });

            Result<List<ConnectionFavourite>> connectionsResult = await _databaseConnectionService
                .LoadDatabaseConnectionsAsync();

            // Update on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (connectionsResult.Successful)
                {
                    // Copy values of the list to list of live connections
                    var mappedConnections = connectionsResult.Value.Select(CopyToLiveConnection).ToList();
                    // Items are added one by one, and each Add raises its own change notification
                    // on the collection view.
                    foreach (var conn in mappedConnections)
                        DatabaseConnections.Add(conn);

                    // Restore selected connection from app state
                    RestoreSelectedConnection();

                    // Apply sort order from settings
                    ApplySavedSortOrder();

                    // Start silent accessibility checks in background
                    _ = Task.Run(async () => await CheckConnectionsAccessibilityAsync(), _cancellationToken);
                }
                else
                {
                    // A failed load leaves the list empty, and IsLoading is still reset in the
                    // finally block.
                    ResultValidator.Validate(connectionsResult);
                }
            });
        }
        catch (Exception ex)
        {
            Application.Current.Dispatcher.Invoke(() => { ResultValidator.Validate(new Error(ex)); });
        }
        finally
        {
            Application.Current.Dispatcher.Invoke(() => { IsLoading = false; });
        }
    }

    private void RestoreSelectedConnection()
    {
        try
        {
            var appState = _applicationStateService.CurrentApplicationState;
            if (appState.SelectedDatabaseConnectionID != null)
            {
                var matchedConnection = DatabaseConnections.FirstOrDefault(c =>
                    c.FavouriteId == appState.SelectedDatabaseConnectionID);
                if (matchedConnection != null)
                {
                    SelectedConnection = matchedConnection;
                }
            }
        }
        catch (Exception)
        {
            // Silently fail - selection restoration is not critical
        }
    }

    private void ApplySavedSortOrder()
    {
        try
        {
            // An empty column means no saved sort, and the list keeps the order in which the
            // connections were loaded.
            var sortColumn = _settingsService.Settings.DatabaseSelectorSortColumn;
            if (string.IsNullOrEmpty(sortColumn))
                return;

            var sortDirection = ListSortDirection.Ascending;
            // A missing or unparsable direction falls back to ascending rather than dropping the
            // sort.
            if (!string.IsNullOrEmpty(_settingsService.Settings.DatabaseSelectorSortDirection) &&
                Enum.TryParse<ListSortDirection>(_settingsService.Settings.DatabaseSelectorSortDirection,
                    out var savedDirection))
            {
                sortDirection = savedDirection;
            }

            FilteredDatabaseConnections.SortDescriptions.Clear();
            FilteredDatabaseConnections.SortDescriptions.Add(new SortDescription(sortColumn, sortDirection));
        }
        catch (Exception)
        {
            // Silently fail - sort order restoration is not critical
            FilteredDatabaseConnections.SortDescriptions.Clear();
        }
    }

    private async void SelectDatabase()
    {
        if (SelectedConnection == null)
            return;

        // In selection-only mode we never start the LB application.
        if (!IsSelectionOnly && string.IsNullOrEmpty(ExecutablePath))
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ResultValidator.Validate(new Error("Executable path not set. Please contact support."));
            });
            return;
        }

        var clientVersionParsed = TryParseVersionLoose(ClientVersion);
        var minimalRequiredParsed = TryParseVersionLoose(SelectedConnection.LeegooInformation?.MinimalRequiredClientVersion);
        var lastConnectedParsed = TryParseVersionLoose(SelectedConnection.LeegooInformation?.LastConnectedClientVersion);

        // Special debug-version sentinel: 99.99.99.99 may mutate the database via migrations.
        if (clientVersionParsed is not null && clientVersionParsed == new Version(99, 99, 99, 99))
        {
            var confirmation = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Debug/Nightly Client Version",
                Content = "You are about to connect with a debug/nightly client version (99.99.99.99).\n\nThis client may execute SQL scripts/migrations that can change the database and potentially make it unusable for normal release versions.\n\nDo you want to proceed?",
                PrimaryButtonText = "Proceed",
                CloseButtonText = "Cancel",
                IsSecondaryButtonEnabled = false,
                PrimaryButtonAppearance = Wpf.Ui.Controls.ControlAppearance.Caution
            };

            var confirmationResult = await confirmation.ShowDialogAsync();
            if (confirmationResult != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }
        }

        // Hard block: selected client is older than required minimal server version.
        // Same rule applies in either mode: refuse to commit to a build that can't authenticate.
        if (clientVersionParsed is not null && minimalRequiredParsed is not null && clientVersionParsed.CompareTo(minimalRequiredParsed) < 0)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ResultValidator.Validate(new Error(
                    $"The selected database requires at least client version {minimalRequiredParsed}, but the selected build is {clientVersionParsed}.\n\nPlease select a newer build."));
            });
            return;
        }

        // Optional guardrail: selected client is newer than last used version.
        if (_settingsService.Settings.EnableDatabaseVersionMismatchWarning &&
            clientVersionParsed is not null && lastConnectedParsed is not null &&
            lastConnectedParsed.CompareTo(clientVersionParsed) < 0)
        {
            var confirmation = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Potential Version Mismatch",
                Content = $"The selected database was last used with client version {lastConnectedParsed}, but you are about to start client version {clientVersionParsed}.\n\nConnecting with a newer version may alter the database structure and could make starting with older versions impossible.\n\nDo you want to proceed?",
                PrimaryButtonText = "Proceed",
                CloseButtonText = "Cancel",
                IsSecondaryButtonEnabled = false,
                PrimaryButtonAppearance = Wpf.Ui.Controls.ControlAppearance.Caution
            };

            var confirmationResult = await confirmation.ShowDialogAsync();
            if (confirmationResult != Wpf.Ui.Controls.MessageBoxResult.Primary)
            {
                return;
            }
        }

        try
        {
            if (IsSelectionOnly)
            {
                // Bypass StartLBApplicationAsync entirely: return the chosen connection to the caller.
                DialogClosed?.Invoke(this, SelectDatabaseDialogResult.Ok);
                return;
            }

            // ExecutablePath is known to be set here, because the early return above covers the
            // launch mode.
            var result = await _databaseConnectionService.StartLBApplicationAsync(SelectedConnection, ExecutablePath!);

            if (result.Successful)
            {
                // The result is raised before any shutdown, so listeners run while the application
                // is still alive.
                DialogClosed?.Invoke(this, SelectDatabaseDialogResult.Ok);

                // Close launcher after successful application launch if setting is enabled
                if (_settingsService.Settings.CloseLauncherAfterSuccessfulLaunch)
                {
                    await Application.Current.Dispatcher.BeginInvoke(() => { Application.Current.Shutdown(); });
                }
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => ResultValidator.Validate(result));
            }
        }
        catch (Exception ex)
        {
            Application.Current.Dispatcher.Invoke(() => ResultValidator.Validate(new Error(ex)));
        }
    }

    private static Version? TryParseVersionLoose(string? versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
            return null;

        // The match is anchored only at the start, so trailing text is ignored. Example:
        // "5.3.1-beta" gives 5.3.1, and "v5.3" gives null.
        var match = Regex.Match(versionString.Trim(), @"^(?<major>\d+)(?:\.(?<minor>\d+))?(?:\.(?<build>\d+))?(?:\.(?<revision>\d+))?");
        if (!match.Success)
            return null;

        // int.TryParse fails on digit runs longer than int.MaxValue, so an overflowing part makes
        // the whole version null rather than throwing.
        if (!int.TryParse(match.Groups["major"].Value, out var major))
            return null;

        // Minor is required: a bare "7" fails here because an empty group does not parse, so a
        // one-part version is treated as unknown and every version check below is skipped.
        // Example: "7" gives null, while "7.2" gives 7.2.
        if (!int.TryParse(match.Groups["minor"].Value, out var minor))
            return null;

        // The build and revision parts are kept only when present, so "5.3" compares as 5.3 with
        // build and revision of -1. As a result, 5.3 is less than 5.3.0.
        if (int.TryParse(match.Groups["build"].Value, out var build))
        {
            if (int.TryParse(match.Groups["revision"].Value, out var revision))
                return new Version(major, minor, build, revision);

            return new Version(major, minor, build);
        }

        return new Version(major, minor);
    }
}
