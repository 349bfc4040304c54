/*
 * Hosts a sector bar chart and relays its state to the rest of the application through the weak
 * messenger. Chart events such as zoom, pan, axis size and displayed-range changes become
 * ResetVScaleMessage and ZoomLevelChangedMessage sends. Incoming messages set the x-axis range,
 * hand out both axes, run keyboard shortcuts, toggle zoom preservation and select the
 * reference-lap series. Clicking a merged series' legend item toggles a detailed legend placed on
 * the overlay canvas beside that legend. Its colour buttons open a colour dialog that updates the
 * legend item, the matching data series and the saved custom colours.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.DataTypes.Win;
using Melmevo.WPF.Controls;
using Melmevo.WPF.Utilities;
using Image = System.Windows.Controls.Image;

namespace CircuitToolsV3.Implementations.Controls;

public partial class SectorBarChartControl : IRecipient<AxesRequestMessage>,
                                             IRecipient<ToggleSignalMessage>,
                                             IRecipient<KeyPressMessage>,
                                             IRecipient<PreserveZoomOnDataChangeChangedMessage>,
                                             IRecipient<LapKeyChangedMessage>
{
    #region Constructors

    public SectorBarChartControl()
    {
        InitializeComponent();
        // RegisterAll subscribes this instance to every IRecipient message type it implements, so
        // the five Receive methods start getting messages from here on.
        WeakReferenceMessenger.Default.RegisterAll(this);
        // The graph view model from the service helper is the DataContext and is also fetched
        // directly elsewhere to read and toggle IsDetailedLegendVisible.
        DataContext = IServiceHelper.GetService<IGraphViewModel>();
        // Zoom is preserved by default until a PreserveZoomOnDataChangeChangedMessage says
        // otherwise.
        ChartControl.PreserveZoomOnDataChange = true;
        ChartControl.MouseUp += OnChartMouseUp;
        ChartControl.ZoomedOrPanned += OnChartZoomedOrPanned;
        ChartControl.AxisSizeChanged += OnChartAxisSizeChanged;
        // AddHandler on the chart catches the routed DisplayedRangeChanged event bubbling up from
        // any descendant axis, not just one axis instance.
        ChartControl.AddHandler(Axis.DisplayedRangeChangedEvent, new RoutedEventHandler(OnActiveChartDisplayedRangeChanged));
    }

    private void OnChartAxisSizeChanged(object? sender, AxisSizeChangedEventArgs e)
    {
        // Any change in axis size asks listeners to recompute the vertical scale.
        IServiceHelper.Send(ResetVScaleMessage.Create());
    }

    private void OnActiveChartDisplayedRangeChanged(object sender, RoutedEventArgs e)
    {
        // Only horizontal axes matter here; vertical range changes are ignored.
        if (e.OriginalSource is not Axis { Orientation: Orientation.Horizontal })
            return;

        // Coalesces bursts of range changes: while one reset is queued, later events are dropped,
        // so three changes in one layout pass produce a single ResetVScaleMessage.
        if (sectorBarUpdatePending)
            return;

        sectorBarUpdatePending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before sending, so a range change raised during the send queues
            // a fresh reset rather than being lost.
            sectorBarUpdatePending = false;
            IServiceHelper.Send(ResetVScaleMessage.Create());
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// This event handler will try and check to see if a zoom has been performed and resize the separate vchart image axis to match
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnChartZoomedOrPanned(object? sender, ChartZoomedOrPannedEventArgs e)
    {
        // Vertical zooms are ignored, as is the case where DataContext is not an IGraphViewModel.
        if (e.Orientation == ZoomOrientation.Vertical || DataContext is not IGraphViewModel viewModel)
            return;

        string deltaChannel = LocalizationService.Instance["ChannelName_Delta"];

        // The vertical scale reset is sent for every horizontal zoom or pan, even when the
        // delta-specific steps below are skipped.
        IServiceHelper.Send(ResetVScaleMessage.Create());

        // The zoom-level message is only relevant outside Time mode and only when the delta
        // channel is among the channel metadata.
        if (viewModel.GraphMode == GraphMode.Time || !viewModel.ChannelMetadata.Any(x => x.Key.Item1.Name.Equals(deltaChannel)))
            return;

        if (ChartControl.DataSeriesCollection.FirstOrDefault(x => x.SeriesName.Equals(deltaChannel)) is not { } chartSeries)
            return;

        Range<double> range = ChartControl.GetDisplayedRange(chartSeries, Orientation.Horizontal);

        // A zero-width range carries no zoom information, so no zoom-level message is sent for it.
        if (range.Width == 0)
            return;

        // The callback passed with the message re-dispatches onto the UI thread and forces every
        // Graph to redraw its lines by suspending and then resuming line updates.
        IServiceHelper.Send(ZoomLevelChangedMessage.Create(range, () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                foreach (Graph graph in ChartControl.GetAllDescendants<Graph>())
                {
                    graph.SuspendLineUpdates();
                    graph.ResumeLineUpdates(true);
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }));
    }

    #endregion Constructors

    #region Commands

    /// <summary>
    /// Routed commands bound in the XAML: ItemSelectedCommand drives the marker from a bar item,
    /// ChangeColourCommand opens the colour dialog for a detailed legend entry.
    /// </summary>
    public static readonly RoutedCommand ItemSelectedCommand = new();
    public static readonly RoutedCommand ChangeColourCommand = new();
    public double DetailedLegendHeight { get { return (double)GetValue(DetailedLegendHeightProperty); } set { SetValue(DetailedLegendHeightProperty, value); } }
    public double DetailedLegendWidth { get { return (double)GetValue(DetailedLegendWidthProperty); } set { SetValue(DetailedLegendWidthProperty, value); } }
    /// <summary>
    /// Horizontal anchor for the detailed legend; Canvas.Left is bound to it through a
    /// SubtractConverter multibinding in ShowDetailedLegend.
    /// </summary>
    public double DetailedLegendPositionX { get { return (double)GetValue(DetailedLegendPositionXProperty); } set { SetValue(DetailedLegendPositionXProperty, value); } }
    public Brush DetailedLegendBackground { get { return (Brush)GetValue(DetailedLegendBackgroundProperty); } set { SetValue(DetailedLegendBackgroundProperty, value); } }
    public void Receive(KeyPressMessage message) => HandleChartShortcutKeyPressed(message);

    public void Receive(PreserveZoomOnDataChangeChangedMessage message) => ApplyPreserveZoomOnDataChange(message);

    private void OnChartMouseUp(object sender, MouseButtonEventArgs mouseButtonEventArgs)
    {
        // A right-button release replays a stored zoom or pan event once and then clears it, so
        // the same event is never replayed twice.
        if (mouseButtonEventArgs.ChangedButton == MouseButton.Right && this.pendingChartZoomedEventArgs != null)
        {
            OnChartZoomedOrPanned(this.pendingChartZoomedEventArgs.Value.sender, this.pendingChartZoomedEventArgs.Value.constructorEventArgs);
            this.pendingChartZoomedEventArgs = null;
        }

        // An Image being the original source is taken as a click on the detailed legend's close
        // button.
        if (mouseButtonEventArgs.OriginalSource is Image)
        {
            // Remove the detailed legend if the user clicks on the close button
            IServiceHelper.GetService<IGraphViewModel>().IsDetailedLegendVisible = false;
        }
    }

    ~SectorBarChartControl()
    {
        // Removes this instance's messenger registrations when it is finalized.
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    private void HandleChartShortcutKeyPressed(KeyPressMessage message)
    {
        object? routedCommand;

        var (pressedKey, modifierKeys) = message.Value;
        // Shortcuts run against the first Graph in the chart; without one there is nothing to
        // target.
        if (ChartControl.GetAllDescendants<Graph>().FirstOrDefault() is not { } firstGraph)
            return;

        // Collects the public static members of ChartCommands, whose names act as a whitelist for
        // which routed commands may be run.
        MemberInfo[] membersInfo = typeof(ChartCommands).GetMembers(BindingFlags.Default | BindingFlags.GetField | BindingFlags.Public | BindingFlags.Static);
        foreach (object binding in ChartControl.CustomKeyboardNavigationBindings)
        {
            if (binding is MultiKeyBinding multiKeyBinding)
            {
                foreach (var multiKeySequence in multiKeyBinding.KeySequences)
                {
                    // Only the first key of each sequence is compared, together with an exact
                    // match of the modifier set, so a sequence whose first key is the pressed key
                    // with the same modifiers counts as a hit.
                    if (multiKeySequence.Keys.First() == pressedKey && multiKeySequence.Modifiers == modifierKeys)
                    {
                        ICommand? command = multiKeyBinding.Command;
                        routedCommand = command as RoutedCommand;
                        // A command runs only when its name equals "Chart." followed by one of the
                        // collected member names; the first such match executes and ends the
                        // search.
                        if (routedCommand != null && membersInfo.Any(memberInfo => string.Equals("Chart." + memberInfo.Name, ((RoutedCommand)routedCommand).Name)))
                        {
                            ((RoutedCommand)routedCommand).Execute(null, firstGraph);
                            return;
                        }
                    }
                }
            }
        }
    }

    public void Receive(ToggleSignalMessage message)
    {
        IGraphViewModel? viewModel = DataContext as IGraphViewModel;
        if (viewModel is null)
            return;

        // A background task polls the chart's IsBusy flag on the UI dispatcher. The wait is capped
        // at 100 ms; after that the range is applied whether or not the chart has become idle.
        Task.Factory.StartNew(() =>
        {
            SpinWait.SpinUntil(() => Application.Current.Dispatcher.Invoke(() => !ChartControl.IsBusy), 100);

            // Restores the x-axis to the range the view model holds as current.
            Dispatcher.BeginInvoke(new Action(() => ChartControl.GetXAxisControl().DisplayedRange = viewModel.CurrentChartRange));
        });
    }

    public void Receive(AxesRequestMessage message)
    {
        Axis yAxis = ChartControl.GetYAxisControl();
        Axis xAxis = ChartControl.GetXAxisControl();
        // The reply tuple is ordered x axis first, then y axis.
        message.Reply((xAxis, yAxis));
    }

    private void ApplyPreserveZoomOnDataChange(PreserveZoomOnDataChangeChangedMessage message)
    {
        // Don't update gui controls in here. Avoid heisenbugs. Update and let the GUI change in XAML.
        ChartControl.PreserveZoomOnDataChange = message.Value;
    }

    public void Receive(LapKeyChangedMessage message)
    {
        // A null or empty reference key is ignored.
        if (string.IsNullOrEmpty(message.Value))
            return;

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var d = ChartControl.DataSeriesCollection;
                if (d is null || d.Count == 0)
                    return;

                // Selection is by prefix, taking the first series in collection order whose key
                // starts with the value, so a value of "Lap1" would also match a key beginning
                // "Lap10".
                var series = d.FirstOrDefault(s => s.SeriesKey?.StartsWith(message.Value) ?? false);
                if (series is not null)
                    ChartControl.ActiveDataSeries = series;
            }
            catch
            {
                // ignored Already changed references
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnCanExecuteGraphCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = true;
    }

    private void OnExecutedGraphCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is not ISectorBarItem resultItem)
            return;

        // The item index is shifted by one before sending, so the bar at index 0 moves the marker
        // to position 1.
        IServiceHelper.Send(SectorClearMessage.Create(resultItem.Index + 1, SectorClearMessage.DisplaySource.Chart));
    }

    private void OnCursorBeingChangedByLeftRightArrow(object? sender, EventArgs e)
    {
        // Arrow-key cursor moves ask listeners to rescale around the marker.
        IServiceHelper.Send(ScaleOnMarkerMessage.Create());
    }

    private void MainControl_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Any difference from the press position, even one pixel, counts as a pan, and the release
        // is marked handled so further handlers of the right-button release are not run.
        if (!e.GetPosition(sender as Chart).Equals(this.rightMouseDownPoint))
        {
            // mouse has moved place, which means it is likely that the right mouse was used to pan.
            e.Handled = true;
        }
    }

    private Point rightMouseDownPoint;

    /// <summary>
    /// Holds a zoom or pan event to be replayed on the next right-button release in OnChartMouseUp.
    /// </summary>
    private (object sender, ChartZoomedOrPannedEventArgs constructorEventArgs)? pendingChartZoomedEventArgs;
    /// <summary>
    /// True while a vertical scale reset is queued on the dispatcher; see
    /// OnActiveChartDisplayedRangeChanged.
    /// </summary>
    private bool sectorBarUpdatePending;

    private void MainControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        this.rightMouseDownPoint = e.GetPosition(sender as Chart);
    }

    private void ChartControl_LegendItemClicked(object sender, RoutedEventArgs routedEventArgs)
    {
        if (routedEventArgs.OriginalSource is not FrameworkElement frameworkElement)
            return;

        // Only a legend whose DataContext is a series collection whose first series is merged with
        // another index opens the detailed legend; all other clicks fall through to the chart.
        if (frameworkElement.DataContext is not ObservableCollection<IDataSeries> { } seriesList || !seriesList.First().IsMergedWithOtherIndex)
            return;

        int legendIndex = seriesList.First().GraphIndex;

        // The show message is sent only when the legend is hidden, so a click while it is visible
        // just hides it through ShowHideLegend.
        if (IServiceHelper.GetService<IGraphViewModel>().IsDetailedLegendVisible == false)
            IServiceHelper.Send(SelectedIndexMessage.Create(legendIndex));

        // Handling the event stops the chart's own legend-click behaviour from also running.
        ShowHideLegend(frameworkElement);
        routedEventArgs.Handled = true;
    }

    private void ShowHideLegend(FrameworkElement frameworkElement)
    {
        IGraphViewModel viewModel = IServiceHelper.GetService<IGraphViewModel>();
        // Positioning happens before the flag flips, so the legend is placed before it becomes
        // visible.
        if (viewModel.IsDetailedLegendVisible == false)
            ShowDetailedLegend(frameworkElement);

        viewModel.IsDetailedLegendVisible = !viewModel.IsDetailedLegendVisible;
    }

    private void ShowDetailedLegend(FrameworkElement frameworkElement)
    {
        if (frameworkElement is not Legend legend)
        {
            return;
        }

        // Converts the legend's top-left corner into this control's coordinates by way of screen
        // coordinates.
        System.Windows.Point point = legend.PointToScreen(new System.Windows.Point(0, 0));

        try
        {
            point = PointFromScreen(point);
        }
        catch
        {
            // PointFromScreen throws when the control is not connected to a presentation source;
            // the legend is then left where it was.
            return;
        }

        DetailedLegendBackground = legend.Background;
        //This -5 accounts for the width of the detailed legend border. If there is ever a time when this changes
        //only this function should need to be changed not the xaml to which it is bound. This is deliberate.

        DetailedLegendPositionX = point.X - 5;

        DetailedLegendControl.Height = GetNeededSizeForBorder().Height;
        DetailedLegendControl.Width = GetNeededSizeForBorder().Width;
        // The legend is placed 22 units above the legend's top edge.
        Canvas.SetTop(DetailedLegendControl, point.Y - 22);

        // Canvas.Left combines DetailedLegendPositionX with the detailed legend's own ActualWidth
        // through SubtractConverter, so it is re-evaluated whenever either value changes.
        MultiBinding canvasSubtractionBindings = new()
        {
            Converter = new SubtractConverter()
        };

        canvasSubtractionBindings.Bindings.Add(new Binding
        {
            Path = new PropertyPath(nameof(DetailedLegendPositionX)),
            Source = this
        });

        canvasSubtractionBindings.Bindings.Add(new Binding
        {
            Path = new PropertyPath(nameof(ActualWidth)),
            RelativeSource = RelativeSource.Self
        });

        DetailedLegendControl.SetBinding(Canvas.LeftProperty, canvasSubtractionBindings);
    }

    private (double Height, double Width) GetNeededSizeForBorder()
    {
        CtDetailedLegend? detailedLegendControl = CanvasControl.Children.OfType<CtDetailedLegend>().FirstOrDefault();
        if (detailedLegendControl is null)
            return (0, 0);
        // Measuring with an effectively unlimited size lets the legend lay out before its border
        // size is read.
        var infiniteSize = new Size(double.MaxValue, double.MaxValue);
        detailedLegendControl.Measure(infiniteSize);

        // Returns the explicit Height and Width of the legend's OuterBorder, with Height first.
        return (detailedLegendControl.OuterBorder.Height, detailedLegendControl.OuterBorder.Width);
    }

    private void OnChartDetailedLegendCanExecuteColourChange(object sender, CanExecuteRoutedEventArgs canExecuteRoutedEventArgs)
    {
        canExecuteRoutedEventArgs.CanExecute = true;
    }

    private void OnChartDetailedLegendExecuteColourChange(object sender, RoutedEventArgs routedEventArgs)
    {
        using System.Windows.Forms.ColorDialog colorDialog = new()
        {
            Site = null, Tag = null, AnyColor = true, Color = new System.Drawing.Color(), FullOpen = false, ShowHelp = false, SolidColorOnly = false,
            CustomColors = IServiceHelper.GetService<IFileService>().LoadColourSettings().ToArray()
        };

        if (routedEventArgs.OriginalSource is not Button button)
            return;

        if (button.DataContext is not DetailedLegendItem detailedLegendItem)
            return;

        // Opens with the legend item's current colour preselected.
        colorDialog.Color = System.Drawing.Color.FromArgb(detailedLegendItem.Colour.A, detailedLegendItem.Colour.R, detailedLegendItem.Colour.G, detailedLegendItem.Colour.B);
        System.Windows.Forms.DialogResult result = colorDialog.ShowDialog();

        // Cancelling changes nothing and saves nothing.
        if (result != System.Windows.Forms.DialogResult.OK)
            return;

        // Custom colours are saved whenever the dialog is confirmed, even if the chosen colour is
        // unchanged.
        IServiceHelper.GetService<IFileService>().SaveColourSettings(colorDialog.CustomColors.ToList());
        detailedLegendItem.Colour = System.Windows.Media.Color.FromArgb(colorDialog.Color.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B);
        // The button is repainted from the item's brush after the item colour is set.
        button.Background = detailedLegendItem.BrushColour;

        // The matching data series is found by an exact key match; if none exists, only the legend
        // item and button change.
        IDataSeries? dataSeries = IServiceHelper.GetService<IGraphViewModel>().GraphData.FirstOrDefault(d => string.Equals(d.SeriesKey, detailedLegendItem.Key));
        if (dataSeries is null)
            return;

        dataSeries.Color = detailedLegendItem.Colour;
    }

    #endregion Methods
    /// <summary>
    /// Each property defaults to 0.0, and the background defaults to null.
    /// </summary>
    public static readonly DependencyProperty DetailedLegendHeightProperty = DependencyProperty.Register("DetailedLegendHeight", typeof(double), typeof(SectorBarChartControl), new PropertyMetadata(0.00));
    public static readonly DependencyProperty DetailedLegendWidthProperty = DependencyProperty.Register("DetailedLegendWidth", typeof(double), typeof(SectorBarChartControl), new PropertyMetadata(0.00));
    public static readonly DependencyProperty DetailedLegendPositionXProperty = DependencyProperty.Register("DetailedLegendPositionX", typeof(double), typeof(SectorBarChartControl), new PropertyMetadata(0.00));
    public static readonly DependencyProperty DetailedLegendBackgroundProperty = DependencyProperty.Register("DetailedLegendBackground", typeof(Brush), typeof(SectorBarChartControl), new PropertyMetadata(null));
}
