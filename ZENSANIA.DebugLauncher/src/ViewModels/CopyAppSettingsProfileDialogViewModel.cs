/*
 * Backs the dialog for choosing a profile to copy from a list supplied by the caller. The choice
 * is held as a profile name rather than an instance, and CanCopy depends only on that name. The
 * constructor fills the observable collection and preselects the first profile, so an empty list
 * leaves nothing selected and Copy disabled. Copy raises DialogClosed with Copy and the caller
 * reads SelectedProfileName; Cancel raises it with Cancel.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.ViewModels
{
    public class CopyAppSettingsProfileDialogViewModel : ViewModelBase
    {
        #region Backing Fields

        private string? _selectedProfileName;

        #endregion

        #region Constructors

        public CopyAppSettingsProfileDialogViewModel(
            IEnumerable<AppSettingsLocalProfile> profiles,
            bool showProductBadges = false)
        {
            ShowProductBadges = showProductBadges;

            // The supplied sequence is enumerated once and its items are added in order.
            foreach (var profile in profiles)
                Profiles.Add(profile);

            // Null when the list is empty, which keeps CanCopy false.
            SelectedProfileName = Profiles.FirstOrDefault()?.Name;
            CancelCommand = new RelayCommand(Cancel);
            CopyCommand = new RelayCommand(Copy, () => CanCopy);
        }

        #endregion

        #region Public Members

        public event EventHandler<CopyAppSettingsProfileDialogResult>? DialogClosed;

        /// <summary>
        /// A name made only of whitespace counts as no selection.
        /// </summary>
        public bool CanCopy => !string.IsNullOrWhiteSpace(SelectedProfileName);

        public bool ShowProductBadges { get; }

        public ICommand CancelCommand { get; }

        public ICommand CopyCommand { get; }

        public string? SelectedProfileName
        {
            get => _selectedProfileName;
            set
            {
                if (!SetProperty(ref _selectedProfileName, value))
                    return;

                OnPropertyChanged(nameof(CanCopy));
            }
        }

        public ObservableCollection<AppSettingsLocalProfile> Profiles { get; } = new();

        #endregion

        #region Private Methods

        private void Cancel()
        {
            DialogClosed?.Invoke(this, CopyAppSettingsProfileDialogResult.Cancel);
        }

        private void Copy()
        {
            // Guards direct Execute calls that bypass the can-execute check.
            if (!CanCopy)
                return;

            DialogClosed?.Invoke(this, CopyAppSettingsProfileDialogResult.Copy);
        }

        #endregion
    }
}
