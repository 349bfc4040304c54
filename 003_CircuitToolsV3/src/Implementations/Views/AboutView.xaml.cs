/*
 * Code-behind for a window that gets its view model from the service helper and closes through a
 * routed command.
 */
using CircuitToolsV3.Interfaces.Classes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CircuitToolsV3.Implementations.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
            // Set after InitializeComponent so the bindings resolve against the view model.
            this.DataContext = IServiceHelper.GetService<Interfaces.ViewModels.IAboutViewModel>();
        }

        /// <summary>
        /// The XAML command binding routes this command to CloseCommand_Executed.
        /// </summary>
        public static readonly RoutedCommand CloseCommand = new RoutedCommand();
        private void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Marking the event handled stops the command from routing any further.
            e.Handled = true;
            Close();
        }
    }
}
