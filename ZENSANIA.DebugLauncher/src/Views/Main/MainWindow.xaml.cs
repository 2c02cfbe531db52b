using ZENSANIA.DebugLauncher.Services;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace ZENSANIA.DebugLauncher.Views.Main
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FluentWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            // Passing true also updates the window accent, and Mica is reapplied whenever the
            // system theme changes.
            SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.Mica, true);

            SetupSnackbarService();
        }

        private void SetupSnackbarService()
        {
            var snackbarService = new SnackbarService();
            // We need to get the SnackbarPresenter from the XAML
            // Since it's defined in XAML, we need to get a reference to it
            if (FindName("SnackbarPresenter") is SnackbarPresenter presenter)
            {
                snackbarService.SetSnackbarPresenter(presenter);

                // Then we can set up the ResultValidator with the service
                ResultValidator.SetSnackbarService(snackbarService);
            }
        }


    }
}
