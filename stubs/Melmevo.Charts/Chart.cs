// Plain stand-in written for this project: the chart control with an X axis, a Y axis, a graph
// area and a legend. It holds the data series it is given and the ranges of its axes; it draws no
// lines.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melmevo.DataTypes;
using Melmevo.DataTypes.Win;

namespace Melmevo.Charts;

public class Chart : UserControl
{
    public static readonly RoutedEvent LegendItemClickedEvent = EventManager.RegisterRoutedEvent(
        nameof(LegendItemClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Chart));

    public static readonly DependencyProperty DataSeriesCollectionProperty = DependencyProperty.Register(
        nameof(DataSeriesCollection), typeof(ObservableCollection<IDataSeries>), typeof(Chart), new PropertyMetadata(null));

    public static readonly DependencyProperty ActiveDataSeriesProperty = DependencyProperty.Register(
        nameof(ActiveDataSeries), typeof(IDataSeries), typeof(Chart), new PropertyMetadata(null));

    public static readonly DependencyProperty PreserveZoomOnDataChangeProperty = DependencyProperty.Register(
        nameof(PreserveZoomOnDataChange), typeof(bool), typeof(Chart), new PropertyMetadata(false));

    private readonly Axis xAxis = new() { Orientation = Orientation.Horizontal, Height = 24 };
    private readonly Axis yAxis = new() { Orientation = Orientation.Vertical, Width = 40 };

    public Chart()
    {
        DataSeriesCollection = new ObservableCollection<IDataSeries>();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var legend = new Legend();
        legend.MouseLeftButtonUp += (_, e) => legend.RaiseEvent(new RoutedEventArgs(LegendItemClickedEvent, legend));
        Grid.SetColumn(legend, 1);
        var graph = new Graph();
        Grid.SetRow(graph, 1);
        Grid.SetColumn(graph, 1);
        Grid.SetRow(yAxis, 1);
        Grid.SetRow(xAxis, 2);
        Grid.SetColumn(xAxis, 1);
        grid.Children.Add(legend);
        grid.Children.Add(graph);
        grid.Children.Add(yAxis);
        grid.Children.Add(xAxis);
        Content = grid;

        xAxis.SizeChanged += (_, e) => AxisSizeChanged?.Invoke(this, new AxisSizeChangedEventArgs(xAxis, e.NewSize));
        yAxis.SizeChanged += (_, e) => AxisSizeChanged?.Invoke(this, new AxisSizeChangedEventArgs(yAxis, e.NewSize));
    }

    public event RoutedEventHandler LegendItemClicked
    {
        add => AddHandler(LegendItemClickedEvent, value);
        remove => RemoveHandler(LegendItemClickedEvent, value);
    }

    public event EventHandler<AxisSizeChangedEventArgs> AxisSizeChanged;

// Zooming, panning and cursor keys are not handled by the stand-in, so these are never raised.
#pragma warning disable CS0067
    public event EventHandler<ChartZoomedOrPannedEventArgs> ZoomedOrPanned;

    public event EventHandler CursorBeingChangedByLeftRightArrow;
#pragma warning restore CS0067

    public ObservableCollection<IDataSeries> DataSeriesCollection
    {
        get => (ObservableCollection<IDataSeries>)GetValue(DataSeriesCollectionProperty);
        set => SetValue(DataSeriesCollectionProperty, value);
    }

    public IDataSeries ActiveDataSeries
    {
        get => (IDataSeries)GetValue(ActiveDataSeriesProperty);
        set => SetValue(ActiveDataSeriesProperty, value);
    }

    /// <summary>Keep the displayed ranges when the series change.</summary>
    public bool PreserveZoomOnDataChange
    {
        get => (bool)GetValue(PreserveZoomOnDataChangeProperty);
        set => SetValue(PreserveZoomOnDataChangeProperty, value);
    }

    /// <summary>True while the chart is redrawing; the stand-in never is.</summary>
    public bool IsBusy => false;

    /// <summary>Key bindings that run chart commands (see ChartCommands) on the graph.</summary>
    public Collection<InputBinding> CustomKeyboardNavigationBindings { get; } = new();

    public Axis GetXAxisControl() => xAxis;

    public Axis GetYAxisControl() => yAxis;

    /// <summary>The range shown along the orientation; all series share the chart's two axes.</summary>
    public Range<double> GetDisplayedRange(IDataSeries dataSeries, Orientation orientation)
        => (orientation == Orientation.Horizontal ? xAxis : yAxis).ActualRange;
}

/// <summary>The plotting area of a chart.</summary>
public class Graph : Control
{
    private bool lineUpdatesSuspended;

    public void SuspendLineUpdates() => lineUpdatesSuspended = true;

    /// <summary>Ends a suspension; with redraw the area is drawn again.</summary>
    public void ResumeLineUpdates(bool redraw)
    {
        if (lineUpdatesSuspended && redraw)
            InvalidateVisual();
        lineUpdatesSuspended = false;
    }
}

/// <summary>The legend of a chart.</summary>
public class Legend : ItemsControl
{
}

/// <summary>The chart's routed commands; each is named "Chart." and its member name.</summary>
public static class ChartCommands
{
    public static RoutedCommand ZoomIn { get; } = new("Chart." + nameof(ZoomIn), typeof(ChartCommands));

    public static RoutedCommand ZoomOut { get; } = new("Chart." + nameof(ZoomOut), typeof(ChartCommands));

    public static RoutedCommand ResetZoom { get; } = new("Chart." + nameof(ResetZoom), typeof(ChartCommands));
}

/// <summary>A key binding that fires on any of several key sequences.</summary>
public class MultiKeyBinding : InputBinding
{
    public List<KeySequence> KeySequences { get; } = new();
}

/// <summary>Keys pressed in order, with the modifiers held.</summary>
public class KeySequence
{
    public List<Key> Keys { get; } = new();

    public ModifierKeys Modifiers { get; set; }
}

public class ChartZoomedOrPannedEventArgs : EventArgs
{
    public ChartZoomedOrPannedEventArgs(ZoomOrientation orientation)
    {
        Orientation = orientation;
    }

    public ZoomOrientation Orientation { get; }
}

public class AxisSizeChangedEventArgs : EventArgs
{
    public AxisSizeChangedEventArgs(Axis axis, Size newSize)
    {
        Axis = axis;
        NewSize = newSize;
    }

    public Axis Axis { get; }

    public Size NewSize { get; }
}
