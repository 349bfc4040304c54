/*
 * Hosts the circuit map and handles the map's routed commands. The constructor takes the map view
 * model from IServiceHelper, registers with the messenger and listens for the view model's
 * MapProvider changes. Once the view is loaded, it searches the map's visual tree for a control
 * whose type is named GMapControl and keeps it. Both a received message and a provider change then
 * restyle that control's background. Most command handlers mark the command handled and either
 * change the view model or send a message through IServiceHelper.Send. The sector-step handlers
 * read the view model's current selection to choose which index to send.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Views;

public partial class MapView : IRecipient<CircuitToolsV3.Implementations.Messages.ThemeChangedMessage>
{
    /// <summary>
    /// These commands define no input gestures and are bound to their handlers in the XAML. The
    /// bindings give no CanExecute handler, so WPF treats each command as executable once it routes
    /// to this view.
    /// </summary>
    public static readonly RoutedCommand ZoomAndCentreCommand = new();
    public static readonly RoutedCommand CloseSettingsCommand = new();
    public static readonly RoutedCommand ToggleSectorHighlightingCommand = new();
    public static readonly RoutedCommand SetCustomStartFinishCommand = new();
    public static readonly RoutedCommand SetSeparateFinishCommand = new();
    public static readonly RoutedCommand DefaultStartFinishCommand = new();
    public static readonly RoutedCommand EditSectorsCommand = new();
    public static readonly RoutedCommand AddSectorSplitCommand = new();
    public static readonly RoutedCommand RemoveSectorSplitCommand = new();
    public static readonly RoutedCommand ClearSectorSplitsCommand = new();
    public static readonly RoutedCommand LoadSectorSplitsCommand = new();
    public static readonly RoutedCommand CancelEditingSectorsCommand = new();
    public static readonly RoutedCommand ConfirmEditingSectorsCommand = new();
    public static readonly RoutedCommand MarkPitLaneEntranceCommand = new();
    public static readonly RoutedCommand MarkPitLaneExitCommand = new();
    public static readonly RoutedCommand ClearPitLaneCommand = new();
    public static readonly RoutedCommand SelectPreviousSectorCommand = new();
    public static readonly RoutedCommand SelectNextSectorCommand = new();
    public static readonly RoutedCommand ClearSectorSelectionCommand = new();
    public static readonly RoutedCommand MoveContextInfoCommand = new();
    /// <summary>
    /// Null until OnLoaded finds a GMapControl under MainMap, and stays null if none exists, which
    /// makes background updates do nothing.
    /// </summary>
    private Control? _gMapControl;

    public MapView()
    {
        // The DataContext is set before InitializeComponent, so the elements created from the XAML
        // inherit the view model as soon as they exist.
        DataContext =
            CircuitToolsV3.Interfaces.Classes.IServiceHelper
                .GetService<CircuitToolsV3.Interfaces.ViewModels.IMapViewModel>();
        InitializeComponent();

        Loaded += OnLoaded;

        // RegisterAll subscribes this view to every IRecipient message type it implements, and the
        // weak-reference messenger does not keep the view alive by itself.
        CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.RegisterAll(
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default, this);

        // Provider changes are only followed when the view model raises PropertyChanged; otherwise
        // the background is set once at load and again on each received message.
        if (DataContext is INotifyPropertyChanged notifyPropertyChanged)
        {
            notifyPropertyChanged.PropertyChanged += DataContext_OnPropertyChanged;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the view re-enters the visual tree, so unsubscribing here
        // keeps the tree search to a single run.
        Loaded -= OnLoaded;

        // The search has to wait until Loaded because MainMap's templated children are not in the
        // visual tree before then.
        _gMapControl = FindTypedControl(MainMap, "GMapControl") as Control;
        UpdateMapControlBackground();
    }

    /// <summary>
    /// InvokeAsync moves the update onto the UI thread, since the background brush may only be
    /// changed there, whatever thread sent the message.
    /// </summary>
    public void Receive(CircuitToolsV3.Implementations.Messages.ThemeChangedMessage message) =>
        Dispatcher.InvokeAsync(UpdateMapControlBackground);

    private void DataContext_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only MapProvider affects the background, so every other property change is ignored.
        if (e.PropertyName is nameof(CircuitToolsV3.Interfaces.ViewModels.IMapViewModel.MapProvider))
        {
            // Queuing the update on the dispatcher lets it run after the property change has
            // finished being raised.
            Dispatcher.InvokeAsync(UpdateMapControlBackground);
        }
    }

    private void UpdateMapControlBackground()
    {
        // A message or property change that arrives before load, or when no GMapControl was found,
        // is dropped here.
        if (_gMapControl is null)
        {
            return;
        }

        if (DataContext is CircuitToolsV3.Interfaces.ViewModels.IMapViewModel {
                MapProvider: CircuitToolsV3.Implementations.Enums.MapProviderType.None
            })
        {
            // When the provider is GMap, the ChartBackground resource is used if it can be found
            // from this view, and a fixed solid brush is used otherwise.
            _gMapControl.Background = TryFindResource("ChartBackground") as Brush
                                      ?? new SolidColorBrush(Color.FromRgb(29, 31, 34));
        }
        else
        {
            // ClearValue removes the local brush, so the control's background falls back to
            // whatever its style or template supplies.
            _gMapControl.ClearValue(Control.BackgroundProperty);
        }
    }

    /// <summary>
    /// Performs a depth-first, pre-order search that compares only the runtime type's short name,
    /// without the namespace, and returns the first match. For example, if GMapControl sits under
    /// the second child of MainMap, the whole first child's subtree is searched before it. Returns
    /// null when nothing matches.
    /// </summary>
    private static DependencyObject? FindTypedControl(DependencyObject root, string typeName)
    {
        if (root.GetType().Name == typeName)
        {
            return root;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(root);

        for (var i = 0; i < childCount; i++)
        {
            var match = FindTypedControl(VisualTreeHelper.GetChild(root, i), typeName);

            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private void ExecutedMapZoomAndCMenu(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // Marking the command handled stops the Executed event from bubbling on to command
        // bindings on ancestor elements.
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper
            .GetService<CircuitToolsV3.Interfaces.Services.IMapService>()
            .ZoomAndCenter();
    }

    private void ExecutedCloseSettings(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // The command is left unhandled when the view model is missing, so an ancestor's binding
        // can still take it.
        if (DataContext is not CircuitToolsV3.Interfaces.ViewModels.IMapViewModel map)
        {
            return;
        }

        executedRoutedEventArgs.Handled = true;
        map.ShowSettings = false;
    }

    private void ExecutedToggleSectorHighlightingCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.NullableBoolChangedMessage.Create());
    }

    private void ExecutedSetCustomStartFinishCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        // The three start/finish handlers send the same message type and differ only in the
        // separateFinish and defaults flags: false/false here, true/false for separate finish,
        // false/true for defaults.
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitPointMessage.Create(isSeparateFinish: false, reset: false));
    }

    private void ExecutedSetSeparateFinishCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitPointMessage.Create(isSeparateFinish: true, reset: false));
    }

    private void ExecutedDefaultStartFinishCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitPointMessage.Create(isSeparateFinish: false, reset: true));
    }

    private void ExecutedEditSectorsCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.Create(
                CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.SplitEditCommandType.BeginEdit));
    }

    private void ExecutedAddSectorSplitCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // The split is placed at the graph view model's CursorValue as read when the command runs,
        // so the graph cursor decides where the split goes.
        var graph = CircuitToolsV3.Interfaces.Classes.IServiceHelper
            .GetService<CircuitToolsV3.Interfaces.ViewModels.IGraphViewModel>();

        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.Create(
                CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.SplitEditCommandType.AddSplit,
                graph.CursorValue));
    }

    private void ExecutedRemoveSectorSplitCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // Removal uses the same cursor position, so the split chosen depends on where the graph
        // cursor is at that moment.
        var graph = CircuitToolsV3.Interfaces.Classes.IServiceHelper
            .GetService<CircuitToolsV3.Interfaces.ViewModels.IGraphViewModel>();

        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.Create(
                CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.SplitEditCommandType.RemoveSplit,
                graph.CursorValue));
    }

    private void ExecutedClearSectorSplitsCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.Create(
                CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.SplitEditCommandType.ClearSplits));
    }

    private void ExecutedLoadSectorSplitsCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.Create(
                CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.SplitEditCommandType.Load));
    }

    private void ExecutedCancelEditingSectorsCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.Create(
                CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.SplitEditCommandType.Cancel));
    }

    private void ExecutedConfirmEditingSectorsCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.Create(
                CircuitToolsV3.Implementations.Messages.SplitEditCommandMessage.SplitEditCommandType.Confirm));
    }

    private void ExecutedMarkPitLaneEntranceCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.RegionChangeMessage.Create(
                CircuitToolsV3.Implementations.Messages.RegionChangeMessage.RegionChangeType.Entrance));
    }

    private void ExecutedMarkPitLaneExitCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.RegionChangeMessage.Create(
                CircuitToolsV3.Implementations.Messages.RegionChangeMessage.RegionChangeType.Exit));
    }

    private void ExecutedClearPitLaneCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        executedRoutedEventArgs.Handled = true;
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
            CircuitToolsV3.Implementations.Messages.RegionChangeMessage.Create(
                CircuitToolsV3.Implementations.Messages.RegionChangeMessage.RegionChangeType.Reset));
    }

    private void ExecutedSelectPreviousSectorCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        // Without a map view model, the command is left unhandled and nothing is sent.
        if (DataContext is not CircuitToolsV3.Interfaces.ViewModels.IMapViewModel map)
        {
            return;
        }

        executedRoutedEventArgs.Handled = true;

        // Only selectable when the selected sector's index is greater than 1
        if (map.SelectedSector is > 1)
        {
            // Change to previous sector
            CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
                CircuitToolsV3.Implementations.Messages.SectorClearMessage.Create(
                    map.SelectedSector.Value - 1,
                    CircuitToolsV3.Implementations.Messages.SectorClearMessage.DisplaySource.Map));
        }
    }

    private void ExecutedSelectNextSectorCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        if (DataContext is not CircuitToolsV3.Interfaces.ViewModels.IMapViewModel map)
        {
            return;
        }

        executedRoutedEventArgs.Handled = true;

        // Only selectable when the selected sector's index is less than the number of available indexes
        if (map.SelectedSector < map.SectorIndexes.Keys.Max())
        {
            // Change to next sector
            CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
                CircuitToolsV3.Implementations.Messages.SectorClearMessage.Create(
                    map.SelectedSector.Value + 1,
                    CircuitToolsV3.Implementations.Messages.SectorClearMessage.DisplaySource.Map));
        }
    }

    private void ExecutedClearSectorSelectionCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
        if (DataContext is not CircuitToolsV3.Interfaces.ViewModels.IMapViewModel map)
        {
            return;
        }

        executedRoutedEventArgs.Handled = true;

        // The message carries the currently selected index itself, not a null, with the same Map
        // value the step handlers use.
        if (map.SelectedSector is not null)
        {
            // Clear sector selection
            CircuitToolsV3.Interfaces.Classes.IServiceHelper.Send(
                CircuitToolsV3.Implementations.Messages.SectorClearMessage.Create(
                    map.SelectedSector.Value,
                    CircuitToolsV3.Implementations.Messages.SectorClearMessage.DisplaySource.Map));
        }
    }

    /// <summary>
    /// Flips the info box between Right and Left, and any other alignment, such as Stretch, becomes
    /// Right. This handler never sets Handled, so the Executed event keeps bubbling after the move.
    /// </summary>
    private void ExecutedToggleContextInfoCommand(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs) =>
        MapContextInfo.HorizontalAlignment = MapContextInfo.HorizontalAlignment == HorizontalAlignment.Right
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
}
