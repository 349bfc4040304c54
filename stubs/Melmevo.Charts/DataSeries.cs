// Plain stand-in written for this project: chart data points and data series. A series holds its
// points and the display settings the program gives it, and raises PropertyChanged when they
// change.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using Melmevo.DataTypes;

namespace Melmevo.Charts;

public interface IDataPoint
{
    double X { get; }

    double Y { get; }
}

public readonly struct DataPoint : IDataPoint
{
    public DataPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }

    public override string ToString() => $"({X}, {Y})";
}

public enum AxisMode
{
    /// <summary>Points are placed by their X value.</summary>
    Value,

    /// <summary>Points are placed by their position in the series.</summary>
    Index,
}

public enum LabelMode
{
    /// <summary>Only the minimum and maximum of the axis are labelled.</summary>
    MinMax,
}

public interface IDataSeries : INotifyPropertyChanged, IDisposable
{
    /// <summary>The points; each item is an IDataPoint.</summary>
    IList Data { get; }

    string SeriesKey { get; set; }

    string SeriesName { get; set; }

    string YAxisName { get; set; }

    string LegendText { get; set; }

    int GraphIndex { get; set; }

    bool IsMergedWithOtherIndex { get; set; }

    int? MergeOrder { get; set; }

    Color Color { get; set; }

    bool CanChangeColourInLegend { get; set; }
}

public class DataSeries<T> : IDataSeries, IDisposable where T : IDataPoint
{
    private string seriesKey;
    private string seriesName;
    private string xAxisName;
    private string yAxisName;
    private string legendText;
    private int graphIndex;
    private bool isMergedWithOtherIndex;
    private int? mergeOrder;
    private Color color;
    private bool canChangeColourInLegend;
    private bool isHiddenFromLegend;
    private bool sharp;
    private AxisMode xAxisMode;
    private AxisMode yAxisMode;
    private LabelMode yAxisLabelMode;
    private Dock yAxisDock;
    private Range<double> defaultRangeY;
    private Range<double> displayedRangeX;
    private Range<double> displayedRangeY;

    public DataSeries(IEnumerable<T> points)
    {
        Data = new ObservableCollection<T>(points ?? Enumerable.Empty<T>());
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ObservableCollection<T> Data { get; }

    IList IDataSeries.Data => Data;

    public string SeriesKey { get => seriesKey; set => Set(ref seriesKey, value); }

    public string SeriesName { get => seriesName; set => Set(ref seriesName, value); }

    public string XAxisName { get => xAxisName; set => Set(ref xAxisName, value); }

    public string YAxisName { get => yAxisName; set => Set(ref yAxisName, value); }

    public string LegendText { get => legendText; set => Set(ref legendText, value); }

    public int GraphIndex { get => graphIndex; set => Set(ref graphIndex, value); }

    public bool IsMergedWithOtherIndex { get => isMergedWithOtherIndex; set => Set(ref isMergedWithOtherIndex, value); }

    public int? MergeOrder { get => mergeOrder; set => Set(ref mergeOrder, value); }

    public Color Color { get => color; set => Set(ref color, value); }

    public bool CanChangeColourInLegend { get => canChangeColourInLegend; set => Set(ref canChangeColourInLegend, value); }

    public bool IsHiddenFromLegend { get => isHiddenFromLegend; set => Set(ref isHiddenFromLegend, value); }

    /// <summary>Straight lines between points rather than smoothed ones.</summary>
    public bool Sharp { get => sharp; set => Set(ref sharp, value); }

    public AxisMode XAxisMode { get => xAxisMode; set => Set(ref xAxisMode, value); }

    public AxisMode YAxisMode { get => yAxisMode; set => Set(ref yAxisMode, value); }

    public LabelMode YAxisLabelMode { get => yAxisLabelMode; set => Set(ref yAxisLabelMode, value); }

    public Dock YAxisDock { get => yAxisDock; set => Set(ref yAxisDock, value); }

    public Range<double> DefaultRangeY { get => defaultRangeY; set => Set(ref defaultRangeY, value); }

    public Range<double> DisplayedRangeX { get => displayedRangeX; set => Set(ref displayedRangeX, value); }

    public Range<double> DisplayedRangeY { get => displayedRangeY; set => Set(ref displayedRangeY, value); }

    /// <summary>Drops the points.</summary>
    public void Dispose() => Data.Clear();

    private void Set<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<TValue>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
