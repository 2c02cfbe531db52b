/*
 * Backs the dialog that lists local appsettings profiles, edits the JSON of the selected one, and
 * creates, deletes, saves or toggles the default profile through IAppSettingsLocalService.
 * InitializeAsync reloads the list from the service and chooses a selection. Setting
 * SelectedProfile refreshes the display properties derived from it and starts loading that
 * profile's JSON. Each changing command calls the service, reports the outcome through
 * ResultValidator, and on success calls InitializeAsync again so the list and selection match the
 * stored state. Edits to JsonContent mark the dialog dirty, except when the load path writes the
 * text, which suppresses that tracking with a flag.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;
using ZENSANIA.DebugLauncher.Views.AppSettings;
using Wpf.Ui.Controls;
using WpfMessageBox = Wpf.Ui.Controls.MessageBox;
using WpfMessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace ZENSANIA.DebugLauncher.ViewModels
{
    public class AppSettingsManagementDialogViewModel : ViewModelBase, IDisposable
    {
        #region Backing Fields

        /// <summary>
        /// Empty JSON object shown when no profile is selected or when loading a profile's JSON
        /// fails.
        /// </summary>
        private const string DefaultJsonContent = "{}";

        private bool _disposed;
        private bool _hasUnsavedChanges;
        /// <summary>
        /// True only while SetJsonContentWithoutDirtyTracking assigns JsonContent, so the setter
        /// can tell a load from a user edit.
        /// </summary>
        private bool _isLoadingJsonContent;

        private readonly IAppSettingsLocalService _appSettingsLocalService;

        private string _jsonContent = DefaultJsonContent;
        private AppSettingsLocalProfile? _selectedProfile;

        #endregion

        #region Constructors

        public AppSettingsManagementDialogViewModel(
            IAppSettingsLocalService appSettingsLocalService,
            bool showProductBadges = false)
        {
            _appSettingsLocalService = appSettingsLocalService
                ?? throw new ArgumentNullException(nameof(appSettingsLocalService));
            ShowProductBadges = showProductBadges;

            CloseCommand = new RelayCommand(Close);
            CreateProfileCommand = new AsyncRelayCommand(CreateProfileAsync);
            // Delete, save and set-default are disabled while nothing is selected;
            // CanSetDefaultSelectedProfile currently tests the same condition as
            // HasSelectedProfile.
            DeleteProfileCommand = new AsyncRelayCommand(DeleteProfileAsync, () => HasSelectedProfile);
            SaveCommand = new AsyncRelayCommand(SaveAsync, () => HasSelectedProfile);
            SetDefaultProfileCommand = new AsyncRelayCommand(SetDefaultProfileAsync, () => CanSetDefaultSelectedProfile);
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Raised only by Close, always with the Close result.
        /// </summary>
        public event EventHandler<AppSettingsManagementDialogResult>? DialogClosed;

        public bool CanSetDefaultSelectedProfile => SelectedProfile is not null;

        public bool ShowProductBadges { get; }

        /// <summary>
        /// The same command unsets the default when the selected profile already is the default, so
        /// the label follows IsDefault.
        /// </summary>
        public string DefaultProfileButtonText =>
            SelectedProfile?.IsDefault == true ? "Unset Default" : "Set Default";

        public ICommand CloseCommand { get; }

        public ICommand CreateProfileCommand { get; }

        public ICommand DeleteProfileCommand { get; }

        public string EditorDescription =>
            SelectedProfile is not null
                ? (SelectedProfile.IsDefault
                    ? "This profile is copied into newly downloaded versions."
                    : "Named profile stored under the launcher appsettings directory.")
                : "Create or select a profile to edit its JSON content.";

        public string EditorTitle => SelectedProfile?.Name ?? "No profile selected";

        public bool HasSelectedProfile => SelectedProfile is not null;

        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set => SetProperty(ref _hasUnsavedChanges, value);
        }

        public string JsonContent
        {
            get => _jsonContent;
            set
            {
                // SetProperty returns false when the text is unchanged, so re-assigning identical
                // content never marks the dialog dirty.
                if (!SetProperty(ref _jsonContent, value))
                    return;

                if (_isLoadingJsonContent)
                    return;

                // Reached only for real edits, which enables the user to see pending changes until
                // a load or save resets the flag.
                HasUnsavedChanges = true;
            }
        }

        public ICommand SaveCommand { get; }

        public AppSettingsLocalProfile? SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                // The five properties raised below are computed from SelectedProfile, so bindings
                // would show stale values without these notifications.
                if (!SetProperty(ref _selectedProfile, value))
                    return;

                OnPropertyChanged(nameof(CanSetDefaultSelectedProfile));
                OnPropertyChanged(nameof(DefaultProfileButtonText));
                OnPropertyChanged(nameof(EditorDescription));
                OnPropertyChanged(nameof(EditorTitle));
                OnPropertyChanged(nameof(HasSelectedProfile));
                // Fire-and-forget load; the JSON arrives after the setter returns, and a fast
                // reselection can start a second load that finishes in either order. Only the
                // load of the profile still selected is applied.
                _ = LoadSelectedProfileAsync();
            }
        }

        public ICommand SetDefaultProfileCommand { get; }

        public ObservableCollection<AppSettingsLocalProfile> Profiles { get; } = new();

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Public Methods

        public async Task InitializeAsync(string? selectedProfileName = null)
        {
            // On a failed load Validate returns false and the current list, selection and editor
            // text are left as they were.
            var loadResult = await _appSettingsLocalService.LoadProfilesAsync();
            if (!ResultValidator.Validate(loadResult))
                return;

            Profiles.Clear();
            foreach (var profile in loadResult.Value)
                Profiles.Add(profile);

            // Fallback order is a case-insensitive name match, then the default profile, then the
            // first profile, then null. For example, passing "dev" selects a profile named "Dev";
            // passing null with no default selects the first profile.
            var selected = Profiles.FirstOrDefault(profile =>
                string.Equals(profile.Name, selectedProfileName, StringComparison.OrdinalIgnoreCase))
                ?? Profiles.FirstOrDefault(profile => profile.IsDefault)
                ?? Profiles.FirstOrDefault();

            SelectedProfile = selected;
            // When the selection was already null, the setter returns early and no load runs, so
            // the editor is reset here directly.
            if (SelectedProfile is null)
            {
                SetJsonContentWithoutDirtyTracking(DefaultJsonContent);
                HasUnsavedChanges = false;
            }
        }

        #endregion

        #region Private Methods

        private void Close()
        {
            DialogClosed?.Invoke(this, AppSettingsManagementDialogResult.Close);
        }

        private async Task CreateProfileAsync()
        {
            var nameDialogViewModel = new AppSettingsProfileNameDialogViewModel();
            // The name dialog is modal and owned by the main window so it stays in front of it.
            var nameDialog = new AppSettingsProfileNameDialog(nameDialogViewModel)
            {
                Owner = Application.Current.MainWindow,
            };

            // ShowDialog returns a nullable bool; false or null (cancel or window closed) abandons
            // creation without calling the service.
            if (nameDialog.ShowDialog() != true)
                return;

            // The null-forgiving access assumes a type was chosen whenever the name dialog returns
            // true, as its CanCreate requires one.
            var createResult = await _appSettingsLocalService.CreateProfileAsync(
                nameDialogViewModel.ProfileName,
                nameDialogViewModel.SelectedType!.Value);
            if (!ResultValidator.Validate(
                createResult,
                showSuccessMessage: true,
                successMessage: $"Profile '{nameDialogViewModel.ProfileName}' created."))
            {
                return;
            }

            // Reloads the list and selects the new profile by the name entered in the dialog.
            await InitializeAsync(nameDialogViewModel.ProfileName);
        }

        private async Task DeleteProfileAsync()
        {
            // The command's can-execute already blocks this, but Execute can still be invoked
            // directly.
            if (SelectedProfile is null)
                return;

            var confirmDialog = new WpfMessageBox
            {
                Title = "Delete appsettings profile",
                Content = $"Delete profile '{SelectedProfile.Name}'?\n\n" +
                          "This removes the profile folder and its appsettings.local.json file.",
                PrimaryButtonText = "Delete",
                PrimaryButtonAppearance = ControlAppearance.Danger,
                CloseButtonText = "Cancel",
                IsSecondaryButtonEnabled = false,
            };

            var result = await confirmDialog.ShowDialogAsync();
            // Only the primary Delete button continues; Cancel or closing the box leaves the
            // profile untouched.
            if (result != WpfMessageBoxResult.Primary)
                return;

            // Captured so the success message names the profile sent to the service even if the
            // selection changes during the awaits.
            var deletedProfileName = SelectedProfile.Name;
            var deleteResult = await _appSettingsLocalService.DeleteProfileAsync(deletedProfileName);
            if (!ResultValidator.Validate(
                deleteResult,
                showSuccessMessage: true,
                successMessage: $"Profile '{deletedProfileName}' deleted."))
            {
                return;
            }

            // No name is passed, so the selection falls back to the default profile, then the
            // first one.
            await InitializeAsync();
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls and calls with disposing false do nothing; disposal only sets the
            // flag.
            if (_disposed || !disposing)
                return;

            _disposed = true;
        }

        private async Task LoadSelectedProfileAsync()
        {
            if (SelectedProfile is null)
            {
                SetJsonContentWithoutDirtyTracking(DefaultJsonContent);
                HasUnsavedChanges = false;
                return;
            }

            // Snapshot taken before the await so the result can be checked against the selection
            // that exists when it arrives.
            var profile = SelectedProfile;
            var loadResult = await _appSettingsLocalService.LoadProfileJsonAsync(profile.Name);
            if (!ReferenceEquals(profile, SelectedProfile))
                return;

            // A failed load shows the empty object and marks the editor clean rather than keeping
            // the previous profile's text.
            if (!ResultValidator.Validate(loadResult))
            {
                SetJsonContentWithoutDirtyTracking(DefaultJsonContent);
                HasUnsavedChanges = false;
                return;
            }

            // Loaded text is written without dirty tracking, and the flag is cleared explicitly in
            // case it was set by earlier edits.
            SetJsonContentWithoutDirtyTracking(loadResult.Value);
            HasUnsavedChanges = false;
        }

        private async Task SaveAsync()
        {
            if (SelectedProfile is null)
                return;

            // The editor text is sent as entered; this method does not parse or check it as JSON.
            var saveResult = await _appSettingsLocalService.SaveProfileJsonAsync(
                SelectedProfile.Name,
                JsonContent);
            if (!ResultValidator.Validate(
                saveResult,
                showSuccessMessage: true,
                successMessage: $"Profile '{SelectedProfile.Name}' saved."))
            {
                return;
            }

            // Refreshes the list so changed state is picked up, keeping the saved profile selected
            // by name.
            await InitializeAsync(SelectedProfile.Name);
        }

        private void SetJsonContentWithoutDirtyTracking(string jsonContent)
        {
            // The finally block clears the flag even if a PropertyChanged handler throws, so later
            // user edits are still tracked.
            try
            {
                _isLoadingJsonContent = true;
                JsonContent = jsonContent;
            }
            finally
            {
                _isLoadingJsonContent = false;
            }
        }

        private async Task SetDefaultProfileAsync()
        {
            if (SelectedProfile is null)
                return;

            var selectedProfileName = SelectedProfile.Name;
            var isDefault = SelectedProfile.IsDefault;
            // A null name clears the default. For example, with "Dev" selected and IsDefault true
            // the service receives null; with IsDefault false it receives "Dev". The profile's
            // Type is passed in both cases.
            var defaultProfileName = isDefault ? null : selectedProfileName;
            var successMessage = isDefault
                ? "Automatic appsettings.local.json copying disabled."
                : $"Profile '{selectedProfileName}' is now the default.";

            var setResult = await _appSettingsLocalService.SetDefaultProfileAsync(
                defaultProfileName,
                SelectedProfile.Type);
            if (!ResultValidator.Validate(
                setResult,
                showSuccessMessage: true,
                successMessage: successMessage))
            {
                return;
            }

            // Reselects by the name captured before the await, since the reload replaces the
            // profile list.
            await InitializeAsync(selectedProfileName);
        }

        #endregion
    }
}
