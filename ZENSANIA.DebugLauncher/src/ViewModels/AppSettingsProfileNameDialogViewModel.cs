/*
 * Backs the dialog that asks for a new profile's name and type. CanCreate needs a non-blank name
 * and a chosen type, and both setters raise it when they change. Create trims the name before
 * raising DialogClosed, so a caller reading ProfileName afterwards sees the trimmed value; Cancel
 * raises DialogClosed with Cancel.
 */
using System.Windows.Input;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.ViewModels
{
    public class AppSettingsProfileNameDialogViewModel : ViewModelBase
    {
        #region Backing Fields

        private string _profileName = string.Empty;
        private AppSettingsProfileType? _selectedType;

        #endregion

        #region Constructors

        public AppSettingsProfileNameDialogViewModel()
        {
            CancelCommand = new RelayCommand(Cancel);
            // Create is enabled only while CanCreate holds.
            CreateCommand = new RelayCommand(Create, () => CanCreate);
        }

        #endregion

        #region Public Members

        public event EventHandler<AppSettingsProfileNameDialogResult>? DialogClosed;

        public bool CanCreate => !string.IsNullOrWhiteSpace(ProfileName) && SelectedType.HasValue;

        public AppSettingsProfileType? SelectedType
        {
            get => _selectedType;
            set
            {
                if (!SetProperty(ref _selectedType, value))
                    return;

                OnPropertyChanged(nameof(CanCreate));
                // Forces WPF to re-query CanExecute so the Create button reacts to a type change;
                // the ProfileName setter does not call it.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Type labels come from the shared AppSettingsLocalProfile.TypeLabels table, keyed by
        /// profile type.
        /// </summary>
        public IReadOnlyDictionary<AppSettingsProfileType, string> ProfileTypes => AppSettingsLocalProfile.TypeLabels;

        public ICommand CancelCommand { get; }

        public ICommand CreateCommand { get; }

        public string ProfileName
        {
            get => _profileName;
            set
            {
                if (!SetProperty(ref _profileName, value))
                    return;

                OnPropertyChanged(nameof(CanCreate));
            }
        }

        #endregion

        #region Private Methods

        private void Cancel()
        {
            DialogClosed?.Invoke(this, AppSettingsProfileNameDialogResult.Cancel);
        }

        private void Create()
        {
            // Guards direct Execute calls that bypass the can-execute check.
            if (!CanCreate)
                return;

            // For example, "  dev  " becomes "dev" before the dialog closes.
            ProfileName = ProfileName.Trim();
            DialogClosed?.Invoke(this, AppSettingsProfileNameDialogResult.Create);
        }

        #endregion
    }
}
