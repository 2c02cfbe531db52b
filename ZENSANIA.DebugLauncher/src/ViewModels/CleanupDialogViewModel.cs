/*
 * Backs the cleanup dialog, holding two numeric options that default to keeping 2 versions and a
 * 7-day threshold. Each of the three commands records a DialogResult and raises DialogClosed; the
 * caller reads the chosen result and option values. Clean All first asks for confirmation and
 * closes only if the user accepts.
 */
using System.Windows.Input;
using ZENSANIA.DebugLauncher.Helpers;
using Wpf.Ui.Controls;

namespace ZENSANIA.DebugLauncher.ViewModels
{
	public class CleanupDialogViewModel : ViewModelBase, IDisposable
	{
		#region Backing Fields

		private int _maxVersionsToKeep = 2;
		private int _daysThreshold = 7;
		private bool _disposed = false;

		#endregion

		#region Constructors

		public CleanupDialogViewModel()
		{
			StartCleanupCommand = new RelayCommand(StartCleanup);
			CleanAllCommand = new RelayCommand(CleanAll);
			CancelCommand = new RelayCommand(Cancel);
		}

		#endregion

		#region Public Members

		public event EventHandler<CleanupDialogResult> DialogClosed;

		public int MaxVersionsToKeep
		{
			get => _maxVersionsToKeep;
			set => SetProperty(ref _maxVersionsToKeep, value);
		}

		public int DaysThreshold
		{
			get => _daysThreshold;
			set => SetProperty(ref _daysThreshold, value);
		}

		/// <summary>
		/// Set before DialogClosed is raised, so handlers can read it from either the event
		/// argument or this property.
		/// </summary>
		public CleanupDialogResult DialogResult { get; private set; }

		public ICommand StartCleanupCommand { get; }
		public ICommand CleanAllCommand { get; }
		public ICommand CancelCommand { get; }

		#endregion

		#region IDisposable

		/// <summary>
		/// Only marks the instance as disposed; a second call returns immediately.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
				return;

			_disposed = true;
		}

		#endregion

		#region Private Methods

		private void StartCleanup()
		{
			DialogResult = CleanupDialogResult.StartCleanup;
			DialogClosed?.Invoke(this, DialogResult);
		}

		/// <summary>
		/// Declared async void so it can be passed to RelayCommand as a plain action while awaiting
		/// the confirmation box.
		/// </summary>
		private async void CleanAll()
		{
			var confirmDialog = new MessageBox
			{
				Title = "Confirm Complete Cleanup",
				Content = "This will delete ALL local versions of ALL build configurations.\n\n" +
						 "This action cannot be undone. Are you sure you want to continue?",
				PrimaryButtonText = "Yes, Delete All",
				CloseButtonText = "Cancel",
			};

			var result = await confirmDialog.ShowDialogAsync();

			// Any answer other than the primary button leaves the dialog open and DialogResult
			// unchanged.
			if (result == MessageBoxResult.Primary)
			{
				DialogResult = CleanupDialogResult.CleanAll;
				DialogClosed?.Invoke(this, DialogResult);
			}
		}

		private void Cancel()
		{
			DialogResult = CleanupDialogResult.Cancel;
			DialogClosed?.Invoke(this, DialogResult);
		}

		#endregion
	}
}
