/*
 * Handles the ribbon's track menu commands, which the control's markup binds to the handlers here.
 * Most handlers send a message through IServiceHelper.Send. The rest read or flip state on
 * services fetched from IServiceHelper.GetService: general settings, map view model, map service
 * and video service. Checkable ribbon buttons pass an ICheckableCommandParameter. Their Executed
 * handlers change a state and write the result to IsChecked, and their CanExecute handlers copy
 * the current state into IsChecked each time WPF queries them. This keeps the buttons in step with
 * changes made elsewhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CircuitToolsV3.Implementations.Controls
{
    using ActiproSoftware.Windows.Controls.Ribbon.Controls;
    using ActiproSoftware.Windows.Controls.Ribbon.Input;
    using Interfaces.Classes;
    using Interfaces.Models;
    using Interfaces.Services;
    using Interfaces.ViewModels;
    using Messages;
    using Microsoft.Win32;
    using Properties;
    using Models;
    using Enums;
    using static Interfaces.Models.ISessionsModel;

    /// <summary>
    /// Interaction logic for TrackMenuControl.xaml
    /// </summary>
    public partial class TrackMenuControl : UserControl
    {
        /// <summary>
        /// The Routed Command to set a custom start/finish line
        /// </summary>
        public static readonly RoutedCommand SetCustomStartFinishCommand = new();

        /// <summary>
        /// The Routed Command to set a separate finish line
        /// </summary>
        public static readonly RoutedCommand SetSeparateFinishCommand = new();

        /// <summary>
        /// The Routed Command to reset the start/finish line
        /// </summary>
        public static readonly RoutedCommand ResetStartFinishCommand = new();

        /// <summary>
        /// Satellite command routed command.
        /// </summary>
        public static readonly RoutedCommand SatelliteCommand = new();

        /// <summary>
        /// Show/Hide scale command routed command.
        /// </summary>
        public static readonly RoutedCommand ScaleCommand = new();

        /// <summary>
        /// Sector mode command routed command.
        /// </summary>
        public static readonly RoutedCommand SectorCommand = new();

        /// <summary>
        /// Sector highlighting command routed command.
        /// </summary>
        public static readonly RoutedCommand ToggleSectorHighlightingCommand = new();

        /// <summary>
        /// Edit splits command.
        /// </summary>
        public static readonly RoutedCommand SplitsCommand = new ();

        /// <summary>
        /// MarkPitLaneEntranceCommand command routed command.
        /// </summary>
        public static readonly RoutedCommand MarkPitLaneEntranceCommand = new ();

        /// <summary>
        /// MarkPitLaneExitCommand command routed command.
        /// </summary>
        public static readonly RoutedCommand MarkPitLaneExitCommand = new ();

        /// <summary>
        /// ClearPitLaneCommand command routed command.
        /// </summary>
        public static readonly RoutedCommand ClearPitLaneCommand = new ();

        /// <summary>
        /// Command to export pitlane pass to a text file.
        /// </summary>
        public static readonly RoutedCommand ExportPitLaneCommand = new ();

        /// <summary>
        /// Centre map command routed command.
        /// </summary>
        public static readonly RoutedCommand ToggleCentreOnVehicleCommand = new ();

        /// <summary>
        /// ZoomAndCenter command routed command.
        /// </summary>
        public static readonly RoutedCommand ZoomAndCentreMapCommand = new ();

        /// <summary>
        /// Toggle Speed Overlay command routed command.
        /// </summary>
        public static readonly RoutedCommand ToggleSpeedOverlayCommand = new ();

        /// <summary>
        /// The Routed Command to Disable Controls
        /// </summary>
        public static readonly RoutedCommand DisableControlsCommand = new ();

        /// <summary>
        /// Initializes a new instance of the TrackMenuControl class.
        /// </summary>
        public TrackMenuControl()
        {
            // InitializeComponent runs first so the markup's command bindings exist; the
            // DataContext is then the view model returned by the settings service.
            InitializeComponent();
            DataContext = IServiceHelper.GetService<ISettingsService>().GetSettingsViewModel();
        }

        private void CommandBindingSetCustomStartFinishCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The markup binds this handler only as the CanExecute of DisableControlsCommand,
            // despite its name. Controls using that command are enabled only while at least one
            // session model is loaded: a Count of 0 disables them, a Count of 1 or more enables
            // them.
            e.CanExecute = IServiceHelper.GetService<ISessionsModel>().SessionModels.Count > 0;
        }

        private void CommandBindingSetCustomStartFinishExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            // Marking the routed event handled stops it from routing on to other command bindings
            // once this control has acted on it.
            executedRoutedEventArgs.Handled = true;
            // The three start/finish handlers differ only in the two flags they send: (false,
            // false) here, (true, false) for the separate finish command and (false, true) for the
            // reset command.
            IServiceHelper.Send(SplitPointMessage.Create(false, false));
        }

        /// <summary>
        /// ExecutedSetSeparateFinishCommand event handler.
        /// </summary>
        /// <param name="sender"> The sender</param>
        /// <param name="executedRoutedEventArgs">Event arguments.</param>
        private void ExecutedSetSeparateFinishCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            executedRoutedEventArgs.Handled = true;
            // Same message as the custom start/finish handler, with the first flag set instead.
            IServiceHelper.Send(SplitPointMessage.Create(true, false));
        }

        /// <summary>
        /// ExecutedResetStartFinishCommand event handler.
        /// </summary>
        /// <param name="sender"> The sender</param>
        /// <param name="executedRoutedEventArgs">Event arguments.</param>
        private void ExecutedResetStartFinishCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            executedRoutedEventArgs.Handled = true;
            // Same message with only the second flag set.
            IServiceHelper.Send(SplitPointMessage.Create(false, true));
        }

        private void MarkPitLaneEntranceCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The entrance, exit and clear handlers send the same message type and differ only in
            // the PitlaneThing value: Entrance, Exit or Reset.
            IServiceHelper.Send(RegionChangeMessage.Create(RegionChangeMessage.RegionChangeType.Entrance));
        }

        /// <summary>
        /// Marks the pit lane exit.
        /// </summary>
        private void MarkPitLaneExitCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            IServiceHelper.Send(RegionChangeMessage.Create(RegionChangeMessage.RegionChangeType.Exit));
        }

        /// <summary>
        /// Clears the marked pit lane.
        /// </summary>
        private void ClearPitLaneCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            IServiceHelper.Send(RegionChangeMessage.Create(RegionChangeMessage.RegionChangeType.Reset));
        }

        private void ExportPitLaneCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The dialog suggests the name pitLocationIn and appends .txt when the user types no
            // extension. The filter's label comes from the resources.
            var saveFileDialog = new SaveFileDialog
            {
                FileName = "pitLocationIn",
                DefaultExt = ".txt",
                AddExtension = true,
                Filter = $"{Properties.Resources.PitTimerFiles} (*.txt)|*.txt"
            };

            // ShowDialog returns a nullable bool, and GetValueOrDefault turns both null and false
            // (a cancelled dialog) into false, so nothing is sent unless the user confirmed a
            // path. The main window owns the dialog.
            if (!saveFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
            {
                return;
            }

            // Only the chosen path travels in the message; this handler writes no file itself.
            IServiceHelper.Send(LoadFileMessage.Create(saveFileDialog.FileName));
        }


        private void ExportPitLaneCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var sessionsModel = IServiceHelper.GetService<ISessionsModel>();
            // Export is enabled only when both a pit entrance and a pit exit are set; the first
            // check covers GetService returning null.
            e.CanExecute = sessionsModel != null && sessionsModel.PitEntrance != null && sessionsModel.PitExit != null;
        }

        /// <summary>
        /// Satellite command executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SatelliteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ICheckableCommandParameter item = e.Parameter as ICheckableCommandParameter;
            // A parameter that is not checkable leaves the event unhandled and changes nothing.
            if (null == item) return;
            item.Handled = true;
            IGeneralSettingsModel viewModel = IServiceHelper.GetService<IGeneralSettingsModel>();
            // The new value is the inverse of the button's current check state, with null counted
            // as unchecked. The chained assignment stores it in ShowMapAerialImage and gives the
            // same value to IsChecked. For example, IsChecked null gives true for both.
            item.IsChecked = viewModel.ShowMapAerialImage = !item.IsChecked.GetValueOrDefault(false);
        }

        /// <summary>
        /// Sector mode command executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SectorCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ICheckableCommandParameter item = e.Parameter as ICheckableCommandParameter;

            if (null == item) return;
            item.Handled = true;
            // The mode is carried by the button that raised the command, so a command from any
            // other source is ignored after being marked handled.
            Button button = e.OriginalSource as Button;
            if (null == button) return;
            // The button's Tag must be a string holding a SectorGenerationMode member name. A
            // non-string Tag makes the cast throw, and a name that matches no member makes
            // Enum.Parse throw.
            SectorGenerationMode x = (SectorGenerationMode)System.Enum.Parse(typeof(SectorGenerationMode), (string)button.Tag);

            // Choosing UserDefined while no sector splits have been edited starts a sector edit
            // instead, and no mode update is sent. Once splits exist, the same choice sends the
            // mode update like any other mode.
            if (x == SectorGenerationMode.UserDefined && IServiceHelper.GetService<IMapViewModel>().EditedSectorSplits.Count == 0)
            {
                IServiceHelper.Send(SplitEditCommandMessage.Create(SplitEditCommandMessage.SplitEditCommandType.BeginEdit));
                return;
            }

            // Every other mode, and UserDefined with at least one edited split, is announced as a
            // mode update.
            IServiceHelper.Send(SectorGenerationModeMessage.Create(x));
        }

        /// <summary>
        /// Sector mode command can execute event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SectorCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as ICheckableCommandParameter;
            // Returning here leaves CanExecute at its default of false.
            if (null == item) return;
            item.Handled = true;
            var generalSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();
            // Without a source button there is no Tag to read a mode from, so the command is
            // reported as unavailable.
            if (null == e.OriginalSource as Button)
            {
                e.CanExecute = false;
                return;
            }

            // Same Tag rule as the Executed handler: a missing or unknown name throws here, during
            // command queries.
            SectorGenerationMode button = (SectorGenerationMode)System.Enum.Parse(typeof(SectorGenerationMode), (string)((Button)e.OriginalSource).Tag);
            // WPF queries this for every sector button, so only the button whose Tag matches the
            // stored SectorGenerationMode shows as checked. This gives the mode buttons
            // radio-button behaviour.
            item.IsChecked = button == generalSettingsModel.SectorGenerationMode;
            e.CanExecute = true;
        }

        /// <summary>
        /// Sector highlighting command executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SectorHighlightingToggle_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as ICheckableCommandParameter;
            if (null == item) return;
            item.Handled = true;
            var generalSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();
            // IsChecked is set to the inverse of the current setting before the toggle message
            // goes out, so the button shows the expected new state at once. The next CanExecute
            // query re-reads SectorHighlighting and corrects the display if it differs.
            item.IsChecked = !generalSettingsModel.SectorHighlighting;
            IServiceHelper.Send(NullableBoolChangedMessage.Create());
        }

        /// <summary>
        /// Sector highlighting command can execute event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SectorHighlightingToggle_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as ICheckableCommandParameter;
            if (null == item) return;
            item.Handled = true;
            var generalSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();
            // As with the sector mode buttons, a query from anything other than a Button disables
            // the command.
            if (null == e.OriginalSource as Button)
            {
                e.CanExecute = false;
                return;
            }

            // Keeps the button's check state tied to the stored setting on every query.
            item.IsChecked = generalSettingsModel.SectorHighlighting;
            e.CanExecute = true;
        }

        /// <summary>
        /// Executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="executedRoutedEventArgs">Event arguments.</param>
        private void CommandGlobalSplits_Executed(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            // The parameter is compared to Save, Load and Clear ignoring case. A null parameter or
            // any other string leaves command null, so nothing is sent. A parameter that is not a
            // string makes the cast throw.
            SplitEditCommandMessage.SplitEditCommandType? command = null;

            if (string.Equals((string)executedRoutedEventArgs.Parameter, "Save", System.StringComparison.InvariantCultureIgnoreCase))
            {
                command = SplitEditCommandMessage.SplitEditCommandType.Save;
            }
            else if (string.Equals((string)executedRoutedEventArgs.Parameter, "Load", System.StringComparison.InvariantCultureIgnoreCase))
            {
                command = SplitEditCommandMessage.SplitEditCommandType.Load;
            }
            else if (string.Equals((string)executedRoutedEventArgs.Parameter, "Clear", System.StringComparison.InvariantCultureIgnoreCase))
            {
                command = SplitEditCommandMessage.SplitEditCommandType.Clear;
            }

            // BeginEdit is never chosen here; it is sent only by the sector mode handler.
            if (command.HasValue)
            {
                IServiceHelper.Send(SplitEditCommandMessage.Create(command.Value));
            }
        }

        /// <summary>
        /// Centre on vehicle command executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SatelliteCenterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ICheckableCommandParameter item = e.Parameter as ICheckableCommandParameter;
            if (null == item) return;
            item.Handled = true;
            IMapViewModel viewModel = IServiceHelper.GetService<IMapViewModel>();
            // The flag is flipped on the view model first and then read back, so the button always
            // shows the view model's value.
            viewModel.CenterOnVehicle = !viewModel.CenterOnVehicle;
            item.IsChecked = viewModel.CenterOnVehicle;
        }

        /// <summary>
        /// Centre on vehicle command can execute event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SatelliteCenterCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ICheckableCommandParameter item = e.Parameter as ICheckableCommandParameter;
            if (null == item) return;
            item.Handled = true;
            IMapViewModel viewModel = IServiceHelper.GetService<IMapViewModel>();
            // A query from anything other than a Button disables the command and leaves IsChecked
            // untouched.
            if (null == e.OriginalSource as Button)
            {
                e.CanExecute = false;
                return;
            }

            // Re-syncing on every query keeps the button right even when CenterOnVehicle is
            // changed elsewhere.
            item.IsChecked = viewModel.CenterOnVehicle;
            e.CanExecute = true;
        }

        /// <summary>
        /// Zoom and centre command executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void ZoomAndCenterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            IMapService mapService = IServiceHelper.GetService<IMapService>();
            // Runs directly on the map service instead of through a message, and takes no
            // parameter or check state from the button.
            mapService.ZoomAndCenter(false);
        }

        /// <summary>
        /// Toggle overlay command executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void ToggleOverlayCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ICheckableCommandParameter item = e.Parameter as ICheckableCommandParameter;
            if (null == item) return;
            item.Handled = true;
            IVideoService videoService = IServiceHelper.GetService<IVideoService>();
            // The video service performs the toggle itself, so this handler does not negate
            // anything locally.
            videoService.ToggleSpeedOverlay();
            // The check state is read back from VideoDisplayTextEnabled after the toggle, so the
            // button follows whatever value the video service left in the settings.
            item.IsChecked = IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled;
        }

        /// <summary>
        /// Toggle overlay command can executed event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event arguments.</param>
        private void ToggleOverlayCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ICheckableCommandParameter item = e.Parameter as ICheckableCommandParameter;
            if (null == item) return;
            item.Handled = true;
            // Same Button-only rule as the other checkable commands: any other source reports the
            // command as unavailable.
            if (null == e.OriginalSource as Button)
            {
                e.CanExecute = false;
                return;
            }

            // Re-reads the same setting as the Executed handler, so the query and the click agree
            // on the overlay's state.
            item.IsChecked = IServiceHelper.GetService<IGeneralSettingsModel>().VideoDisplayTextEnabled;
            e.CanExecute = true;
        }
    }
}
