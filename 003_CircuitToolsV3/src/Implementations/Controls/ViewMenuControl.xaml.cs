/*
 * Handles the pane toggle and reset commands that the markup binds. A toggle takes the pane name
 * from the clicked button's Tag, writes the new state into the main view model's ViewState, then
 * sends a ViewMessage. Reset only sends a message. On load, the buttons are set from saved
 * settings and copied into ViewState without sending messages.
 */
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Controls
{
    /// <summary>
    /// Interaction logic for ViewMenuControl.xaml
    /// </summary>
    public partial class ViewMenuControl : UserControl
    {
        /// <summary>
        /// ViewCommand and ToggleViewCommand are both bound to View_Executed in the markup;
        /// ResetCommand is bound to ResetView_Executed.
        /// </summary>
        public static readonly RoutedCommand ViewCommand = new RoutedCommand();
        public static readonly RoutedCommand ResetCommand = new RoutedCommand();
        public static readonly RoutedCommand ToggleViewCommand = new RoutedCommand();


        public ViewMenuControl()
        {
            InitializeComponent();
            this.DataContext = IServiceHelper.GetService<IMainViewModel>();
            WeakReferenceMessenger.Default.RegisterAll(this);
        }


        private void View_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Only ribbon buttons that carry a checkable parameter are handled; anything else
            // returns with no effect.
            var commandParameter = e.Parameter as ICheckableCommandParameter;
            if (commandParameter == null)
                return;
            var src = e.OriginalSource as ActiproSoftware.Windows.Controls.Ribbon.Controls.Button;
            if (src == null)
                return;

            commandParameter.Handled = true;
            // A Tag that does not name a Views member throws in Enum.Parse, before ViewState or
            // any message changes.
            var PaneKey = (string)src.Tag;
            var selectedPaneKey = (Enums.Views)Enum.Parse(typeof(Enums.Views), PaneKey);
            // The new state is the opposite of the current one: true gives false, and false or
            // null gives true.
            var isChecked = commandParameter.IsChecked != true;
            var model = DataContext as IMainViewModel;
            if (model != null)
                model.ViewState[PaneKey] = isChecked;
            IServiceHelper.Send(ViewDisplayStateMessage.Create(selectedPaneKey, isChecked));
        }
                
        private void ResetView_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IServiceHelper.Send(ViewDisplayStateMessage.Create(Enums.Views.Reset, false));
        }

        private void user_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsModel = IServiceHelper.GetService<Interfaces.Models.IGeneralSettingsModel>();
            var strPanesVisible = settingsModel.ViewState;
            // There is one character per pane in Session, Video, Graph, Map order, with '1'
            // meaning shown; for example "1010" checks Session and Graph. Any other length leaves
            // the buttons as they are.
            if (strPanesVisible.Length == 4)
            {
                this.SessionButton.IsChecked = Equals(strPanesVisible[0], '1');
                this.VideoButton.IsChecked = Equals(strPanesVisible[1], '1');
                this.GraphButton.IsChecked = Equals(strPanesVisible[2], '1');
                this.MapButton.IsChecked = Equals(strPanesVisible[3], '1');
            }
            // ViewState is keyed by each button's Tag, and an unset IsChecked is stored as false.
            var mainViewModel = IServiceHelper.GetService<IMainViewModel>();
            mainViewModel.ViewState[SessionButton.Tag as string] = SessionButton.IsChecked ?? false;
            mainViewModel.ViewState[VideoButton.Tag as string] = VideoButton.IsChecked ?? false;
            mainViewModel.ViewState[GraphButton.Tag as string] = GraphButton.IsChecked ?? false;
            mainViewModel.ViewState[MapButton.Tag as string] = MapButton.IsChecked ?? false;
        }
    }
}
