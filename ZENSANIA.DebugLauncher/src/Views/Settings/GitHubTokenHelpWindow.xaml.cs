/*
 * Code-behind for a help window whose hyperlinks open through the operating system's shell instead
 * of inside the window, plus a close button handler. If launching a link fails, an error message
 * box owned by this window reports the reason.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Wpf.Ui.Controls;

namespace ZENSANIA.DebugLauncher.Views.Settings
{
    /// <summary>
    /// Interaction logic for GitHubTokenHelpWindow.xaml
    /// </summary>
    public partial class GitHubTokenHelpWindow : FluentWindow
    {
        public GitHubTokenHelpWindow()
        {
            InitializeComponent();
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute is required so the URI goes to the shell's registered handler,
                // typically a browser, rather than being treated as an executable path.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Win32Exception ex)
            {
                _ = System.Windows.MessageBox.Show(
                    this,
                    "Could not open the GitHub token settings page. " + ex.Message,
                    "Unable to open link",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            catch (InvalidOperationException ex)
            {
                _ = System.Windows.MessageBox.Show(
                    this,
                    "Could not open the GitHub token settings page. " + ex.Message,
                    "Unable to open link",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            // This is set even after a failure, so the navigation request does not route on to
            // other handlers.
            e.Handled = true;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
