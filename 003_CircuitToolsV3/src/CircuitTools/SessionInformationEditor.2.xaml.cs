/*
 * Dialog that edits a SessionInformationViewModel in place through bindings and closes with a true
 * DialogResult on OK.
 */
using CircuitToolsV3.Implementations.Enums;
using System.Windows;
using Melmevo.Core;
using CircuitTools;

namespace CircuitTools
{
    public partial class SessionInformationEditor : Window
    {
        public SessionInformationEditor(SessionInformationViewModel sessionInformation)
        {
            // Set before InitializeComponent so bindings resolve against this instance from the
            // start. Edits are written into it immediately, so Cancel does not undo them.
            DataContext = sessionInformation;
            InitializeComponent();
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Window_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // This  causes the dialog to be pushed back behind the application on the first use
            // no idea why but this fixes it my making the application visible first.
            if ((bool)e.NewValue)
            {
                // Shows a taskbar entry only when the dialog has no owner or the owner is hidden.
                ShowInTaskbar = Owner == null || !Owner.IsVisible;
            }
        }
    }
}
