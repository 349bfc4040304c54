/*
 * A modal window that edits a SessionInformationViewModel in place: its two-way bindings write
 * each change straight to that object. OK and Cancel only set the dialog result.
 */
#nullable enable
namespace CircuitTools
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;

    /// <summary>
    /// Provides a dialog for editing session information.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class SessionInformationEditor : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SessionInformationEditor"/> class.
        /// </summary>
        /// <param name="sessionInformation">The session information to be presented for editing.</param>
        public SessionInformationEditor(SessionInformationViewModel sessionInformation)
        {
            // Set before InitializeComponent so that the bindings resolve against this object as
            // they are created.
            this.DataContext = sessionInformation;
            this.InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // On a window shown with ShowDialog, this closes it and makes ShowDialog return true.
            // The IsCancel button returns false.
            this.DialogResult = true;
        }

        private void IsVisible_Changed(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Runs only when the window becomes visible. The window stays out of the taskbar
                // while a visible owner exists, and otherwise gets its own taskbar entry.
                this.ShowInTaskbar = !(this.Owner != null && this.Owner.IsVisible);
            }
        }
    }
}
