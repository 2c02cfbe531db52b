/*
 * Displays an error window with a title, a short message and optional details in an expander; OK
 * closes it with a true dialog result, and toggling the expander re-fits the window height.
 */
using System.Windows;

namespace ZENSANIA.DebugLauncher.Views.Error
{
    /// <summary>
    /// Error dialog
    /// </summary>
    public partial class ErrorDialog : Wpf.Ui.Controls.FluentWindow
    {
        public ErrorDialog(string title, string shortMessage, string? detailedMessage = null)
        {
            InitializeComponent();
            
            Title = title;
            ErrorMessageTextBlock.Text = shortMessage;

            // An empty string counts the same as null, so the details section is hidden rather
            // than shown empty.
            if (!string.IsNullOrEmpty(detailedMessage))
            {
                ErrorDetailsTextBox.Text = detailedMessage;
                DetailsExpander.Visibility = Visibility.Visible;
            }
            else
            {
                DetailsExpander.Visibility = Visibility.Collapsed;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void DetailsExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Setting SizeToContent again makes the window re-measure its height to the expander's
            // new size.
            SizeToContent = SizeToContent.Height;
        }

        private void DetailsExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            SizeToContent = SizeToContent.Height;
        }
    }
}
