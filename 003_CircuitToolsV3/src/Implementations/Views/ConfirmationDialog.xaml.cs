/*
 * Shows a modal prompt in an OK/Cancel window centred on its owner. Confirm reports whether OK was
 * pressed, and Inform shows the prompt with only OK.
 */
using System.Windows;

namespace CircuitToolsV3.Implementations.Views
{
    public partial class ConfirmationDialog : Window
    {
        public ConfirmationDialog(string prompt, string title)
        {
            InitializeComponent();
            Title = title;
            PromptTextBlock.Text = prompt;
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        public static bool Confirm(string prompt, string title, Window? owner = null)
        {
            // Owner falls back to the main window so CenterOwner has a window to centre on.
            var dlg = new ConfirmationDialog(prompt, title)
            {
                Owner = owner ?? Application.Current.MainWindow
            };
            // ShowDialog returns a nullable bool, so Cancel, Escape or closing the window all give
            // false here.
            return dlg.ShowDialog() == true;
        }

        public static void Inform(string prompt, string title, Window? owner = null)
        {
            var dlg = new ConfirmationDialog(prompt, title)
            {
                Owner = owner ?? Application.Current.MainWindow
            };
            // Collapsed also drops the button's layout space, leaving OK alone at the right.
            dlg.CancelButton.Visibility = Visibility.Collapsed;
            dlg.ShowDialog();
        }
    }
}
