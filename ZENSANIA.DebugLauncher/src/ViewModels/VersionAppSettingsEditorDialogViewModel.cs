/*
 * Edits a version's appsettings.local.json for one profile type: text is loaded through
 * IAppSettingsLocalService and can be saved back or replaced by copying a stored profile. Changing
 * SelectedType starts a fresh load. A generation counter, bumped on each load, lets stale loads
 * and late save or copy completions drop their results. CanEditSettings gates both async commands,
 * and each command reloads after success so the editor shows what is on disk. Close raises
 * DialogClosed, and disposal only sets a flag that stops pending work from touching state.
 */
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;
using ZENSANIA.DebugLauncher.Views.AppSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ZENSANIA.DebugLauncher.ViewModels
{
    public class VersionAppSettingsEditorDialogViewModel : ViewModelBase, IDisposable
    {
        private string _jsonContent = "{}";
        private AppSettingsProfileType _selectedType;
        private bool _disposed;
        private bool _isLoaded;
        private bool _isLoading;
        /// <summary>
        /// Bumped at the start of every InitializeAsync; operations keep a snapshot and compare it
        /// in IsCurrentLoad.
        /// </summary>
        private int _loadGeneration;
        private readonly IAppSettingsLocalService _appSettingsLocalService;
        private readonly string _versionDisplayName;
        private readonly string _versionRootPath;

        public event EventHandler<VersionAppSettingsEditorDialogResult>? DialogClosed;

        public VersionAppSettingsEditorDialogViewModel(
            IAppSettingsLocalService appSettingsLocalService,
            string versionRootPath,
            string versionDisplayName,
            BuildProduct product = BuildProduct.Desktop,
            bool showProductBadges = false)
        {
            ShowProductBadges = showProductBadges;
            // For Web, every type label except Desktop is kept; for any other product only Desktop
            // is kept.
            ProfileTypes = AppSettingsLocalProfile.TypeLabels
                .Where(entry => product == BuildProduct.Web ? entry.Key != AppSettingsProfileType.Desktop : entry.Key == AppSettingsProfileType.Desktop)
                .ToDictionary(entry => entry.Key, entry => entry.Value);
            // First() throws if the filter leaves no entries. The field is set directly, so no
            // load starts here, and InitializeAsync must be called separately.
            _selectedType = ProfileTypes.Keys.First();
            _appSettingsLocalService = appSettingsLocalService ?? throw new ArgumentNullException(nameof(appSettingsLocalService));
            _versionRootPath = versionRootPath ?? throw new ArgumentNullException(nameof(versionRootPath));
            _versionDisplayName = versionDisplayName ?? throw new ArgumentNullException(nameof(versionDisplayName));
            CloseCommand = new RelayCommand(Close);
            // CanExecute is re-queried through CommandManager.InvalidateRequerySuggested in the
            // IsLoading and IsLoaded setters.
            CopyFromDefaultCommand = new AsyncRelayCommand(CopyFromDefaultAsync, () => CanEditSettings);
            SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEditSettings);
        }

        public ICommand CloseCommand { get; }

        /// <summary>
        /// True only after a load succeeded and while no newer load is running.
        /// </summary>
        public bool CanEditSettings => _isLoaded && !IsLoading;

        public ICommand CopyFromDefaultCommand { get; }

        public string EditorDescription => _versionDisplayName;

        public string EditorTitle => "Version appsettings.local.json";

        public bool ShowProductBadges { get; }

        public string JsonContent
        {
            get => _jsonContent;
            set => SetProperty(ref _jsonContent, value);
        }

        public ICommand SaveCommand { get; }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // Notifications and requery happen only when the value actually changes.
                if (!SetProperty(ref _isLoading, value))
                    return;

                OnPropertyChanged(nameof(CanEditSettings));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public AppSettingsProfileType SelectedType
        {
            get => _selectedType;
            set
            {
                if (!SetProperty(ref _selectedType, value))
                    return;

                // Fire-and-forget: InitializeAsync catches its own exceptions, and bumping the
                // generation makes any in-flight load stale.
                _ = InitializeAsync();
            }
        }

        public IReadOnlyDictionary<AppSettingsProfileType, string> ProfileTypes { get; }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public async Task InitializeAsync()
        {
            if (_disposed)
                return;

            var requestedType = SelectedType;
            // Example: switching type twice quickly gives loads 1 and 2, and when load 1 finishes,
            // 1 != 2, so its result is discarded.
            var generation = Interlocked.Increment(ref _loadGeneration);
            // Reset before the await so the editor is disabled and old JSON cannot be saved under
            // the new type.
            IsLoaded = false;
            JsonContent = "{}";
            IsLoading = true;

            try
            {
                var loadResult = await _appSettingsLocalService.LoadVersionJsonAsync(_versionRootPath, requestedType);
                if (!IsCurrentLoad(generation, requestedType))
                    return;

                // On a rejected result, content stays "{}" and IsLoaded stays false, so editing
                // remains disabled.
                if (!ResultValidator.Validate(loadResult, false, null))
                    return;

                JsonContent = loadResult.Value;
                IsLoaded = true;
            }
            catch (Exception ex)
            {
                // Exceptions are reported through the same validator, but only for the current
                // load.
                if (IsCurrentLoad(generation, requestedType))
                    ResultValidator.Validate(new Error(ex, false), false, null);
            }
            finally
            {
                // A stale load must not clear IsLoading while a newer load is still running.
                if (IsCurrentLoad(generation, requestedType))
                    IsLoading = false;
            }
        }

        private void Close()
        {
            DialogClosed?.Invoke(this, VersionAppSettingsEditorDialogResult.Close);
        }

        private async Task CopyFromDefaultAsync()
        {
            if (!CanEditSettings)
                return;

            var requestedType = SelectedType;
            // Read without incrementing; a new load or type change during the awaits below makes
            // IsCurrentLoad false and skips the final reload.
            var generation = Volatile.Read(ref _loadGeneration);
            var profilesResult = await _appSettingsLocalService.LoadProfilesAsync();
            if (!ResultValidator.Validate(profilesResult, false, null))
                return;

            // Only profiles of the type captured at the start are offered.
            var profiles = profilesResult.Value
                .Where(profile => profile.Type == requestedType)
                .ToList();
            if (profiles.Count == 0)
            {
                ResultValidator.Validate(new Error("No appsettings.local.json profiles are available to copy."), false, null);
                return;
            }

            var dialogViewModel = new CopyAppSettingsProfileDialogViewModel(profiles, ShowProductBadges);
            // Shown modally over the application's main window.
            var dialog = new CopyAppSettingsProfileDialog(dialogViewModel)
            {
                Owner = Application.Current.MainWindow
            };

            if (dialog.ShowDialog() != true)
                return;

            var selectedProfileName = dialogViewModel.SelectedProfileName;
            // A blank selection is treated like a cancel.
            if (string.IsNullOrWhiteSpace(selectedProfileName))
                return;

            var copyResult = await _appSettingsLocalService.CopyProfileToVersionAsync(selectedProfileName, _versionRootPath, requestedType);
            if (!ResultValidator.Validate(copyResult, true, $"Profile '{selectedProfileName}' copied into the selected version."))
                return;

            // Reloads to show the copied content unless a newer load has started.
            if (IsCurrentLoad(generation, requestedType))
                await InitializeAsync();
        }

        private void Dispose(bool disposing)
        {
            // Only the flag is set; no resources are released.
            if (!_disposed && disposing)
                _disposed = true;
        }

        private async Task SaveAsync()
        {
            if (!CanEditSettings)
                return;

            var requestedType = SelectedType;
            var generation = Volatile.Read(ref _loadGeneration);
            // Captured before the await, so edits typed during the save are not included.
            var json = JsonContent;
            var saveResult = await _appSettingsLocalService.SaveVersionJsonAsync(_versionRootPath, json, requestedType);
            if (!ResultValidator.Validate(saveResult, true, "Version appsettings.local.json saved."))
                return;

            if (IsCurrentLoad(generation, requestedType))
                await InitializeAsync();
        }

        private bool IsCurrentLoad(int generation, AppSettingsProfileType type)
        {
            // A result counts only if the view model is not disposed, no newer load has begun, and
            // the type is unchanged.
            return !_disposed && generation == Volatile.Read(ref _loadGeneration) && type == SelectedType;
        }

        /// <summary>
        /// Private so only this class decides when editing becomes possible; the setter mirrors
        /// IsLoading's notifications.
        /// </summary>
        private bool IsLoaded
        {
            get => _isLoaded;
            set
            {
                if (_isLoaded == value)
                    return;

                _isLoaded = value;
                OnPropertyChanged(nameof(CanEditSettings));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
