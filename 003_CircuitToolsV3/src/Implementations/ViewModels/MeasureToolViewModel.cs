/*
 * The measure tool: two vertical lines on the graph (start and end) and, for the chosen lap, each
 * channel's change, minimum, maximum and mean between them, read from the series the graph shows
 * (keys "<lap key>|<channel>", points with X on the graph's axis). The span between the lines is
 * drawn as a graph region and listed as the fixed row. GraphService creates the tool, moves it after
 * the graph is rebuilt and closes it; the lines move through the Vertical* messages and the
 * dragged command.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melmevo.Charts;
using Microsoft.Win32;

namespace CircuitToolsV3.Implementations.ViewModels;

public class MeasureToolViewModel : ObservableRecipient, IMeasureToolViewModel
{
    /// <summary>
    /// Key of the graph region that shows the measured span.
    /// </summary>
    public const string RegionKey = "MeasureTool";

    private readonly IGraphViewModel graphViewModel;

    /// <summary>
    /// The span before the selection was expanded to the whole lap; null while not expanded.
    /// </summary>
    private (double start, double end)? collapsedSpan;

    public MeasureToolViewModel(IGraphViewModel graphViewModel)
    {
        this.graphViewModel = graphViewModel;

        // The laps on the graph, the reference lap first when it is among them.
        var selectedLaps = IServiceHelper.GetService<ISessionService>().GetAllSelectedLapModelsAndLapViewModels().Item2;
        AvailableLaps = selectedLaps.OrderByDescending(l => l.Key == graphViewModel.ReferenceLapKey).ToArray();
        selectedLapBackingField = AvailableLaps.FirstOrDefault();

        // The lines start at the graph cursor and at the end of the lap's data.
        var (first, last) = GetLapRange();
        startCursorValueBackingField = Math.Clamp(graphViewModel.CursorValue, first, last);
        endCursorValueBackingField = last;
        if (endCursorValueBackingField <= startCursorValueBackingField)
        {
            startCursorValueBackingField = first;
        }

        VerticalThresholdLineDraggedCommand = new RelayCommand<object>(OnLineDragged);
        ToggleExpandSelectionCommand = new RelayCommand(ToggleExpandSelection);
        ExportToCsvCommand = new RelayCommand(ExportToCsv);
        CopyCommand = new RelayCommand(() => Clipboard.SetText(GenerateCsvContent()));
        JumpToCursorValueCommand = new RelayCommand<double?>(v => graphViewModel.CursorValue = v!.Value, v => v.HasValue);

        IsActive = true;
        ShowRegion();
        RefreshData();
    }

    public event EventHandler Close;

    public double FontSize
    {
        get => IServiceHelper.GetService<IMainViewModel>().FontSize;
        set => IServiceHelper.GetService<IMainViewModel>().FontSize = value;
    }

    public double FontSizeLarge
    {
        get => IServiceHelper.GetService<IMainViewModel>().FontSizeLarge;
        set => IServiceHelper.GetService<IMainViewModel>().FontSizeLarge = value;
    }

    private ILapViewModel[] availableLapsBackingField = [];
    public ILapViewModel[] AvailableLaps { get => availableLapsBackingField; set => SetProperty(ref availableLapsBackingField, value); }

    private ILapViewModel selectedLapBackingField;
    public ILapViewModel SelectedLap
    {
        get => selectedLapBackingField;
        set
        {
            if (SetProperty(ref selectedLapBackingField, value))
            {
                RefreshData();
            }
        }
    }

    private MeasurementResult[] channelResultsBackingField = [];
    public MeasurementResult[] ChannelResults { get => channelResultsBackingField; set => SetProperty(ref channelResultsBackingField, value); }

    private MeasurementResult[] fixedResultsBackingField = [];
    public MeasurementResult[] FixedResults { get => fixedResultsBackingField; set => SetProperty(ref fixedResultsBackingField, value); }

    private double startCursorValueBackingField;
    public double StartCursorValue { get => startCursorValueBackingField; set => SetProperty(ref startCursorValueBackingField, value); }

    private double endCursorValueBackingField;
    public double EndCursorValue { get => endCursorValueBackingField; set => SetProperty(ref endCursorValueBackingField, value); }

    public ICommand VerticalThresholdLineDraggedCommand { get; }
    public ICommand ToggleExpandSelectionCommand { get; }
    public ICommand ExportToCsvCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand JumpToCursorValueCommand { get; }

    public void Receive(VerticalChartLineChangedMessage message) => MoveLine(message.Value.Key, message.Value.Value);

    public void Receive(VerticalThresholdLineChangedMessage message) => MoveLine(message.Value.Key, message.Value.Value);

    public void Receive(VerticalThresholdLineMovedToLocationOnMapMessage message) => MoveLine(message.Value.Key, message.Value.Value);

    public void Receive(VerticalThresholdLineExchangeMessage message)
    {
        UpdateArea(EndCursorValue, StartCursorValue, false);
    }

    /// <summary>
    /// Puts the lines at start and end (in order) and recomputes. After the graph has been rebuilt
    /// (reapply) the region is drawn again even when the lines did not move.
    /// </summary>
    public void UpdateArea(double start, double end, bool reapply)
    {
        var (low, high) = start <= end ? (start, end) : (end, start);
        var moved = low != StartCursorValue || high != EndCursorValue;
        StartCursorValue = low;
        EndCursorValue = high;
        if (moved || reapply)
        {
            ShowRegion();
            RefreshData();
        }
    }

    /// <summary>
    /// Removes the region, stops listening and asks the window to close.
    /// </summary>
    public void OnClose()
    {
        RemoveRegion();
        IsActive = false;
        if (ReferenceEquals(graphViewModel.MeasureTool, this))
        {
            graphViewModel.MeasureTool = null;
        }

        Close?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// One row per channel of the selected lap on the graph: last minus first value, minimum,
    /// maximum and mean of the points between the lines, with where the minimum and maximum lie.
    /// The fixed row gives the span itself on the graph's axis.
    /// </summary>
    public void RefreshData()
    {
        FixedResults = [new MeasurementResult(graphViewModel.GraphMode.ToString(), string.Empty, EndCursorValue - StartCursorValue, StartCursorValue, EndCursorValue, (StartCursorValue + EndCursorValue) / 2, StartCursorValue, EndCursorValue)];
        if (SelectedLap is null)
        {
            ChannelResults = [];
            return;
        }

        var results = new List<MeasurementResult>();
        foreach (var series in GetLapSeries())
        {
            var channel = series.SeriesKey[(SelectedLap.Key.Length + 1)..];
            var units = graphViewModel.ChannelUnits.TryGetValue(series.SeriesKey, out var format)
                ? string.Format(CultureInfo.CurrentCulture, format, string.Empty).Trim()
                : string.Empty;
            var points = GetPoints(series).Where(p => p.X >= StartCursorValue && p.X <= EndCursorValue).ToList();
            if (points.Count == 0)
            {
                results.Add(new MeasurementResult(channel, units));
                continue;
            }

            var minimum = points.MinBy(p => p.Y);
            var maximum = points.MaxBy(p => p.Y);
            results.Add(new MeasurementResult(channel, units, points[^1].Y - points[0].Y, minimum.Y, maximum.Y, points.Average(p => p.Y), minimum.X, maximum.X));
        }

        ChannelResults = [.. results];
    }

    /// <summary>
    /// The fixed row and the channel rows as comma-separated lines with a header; written to the
    /// file as well when a path is given.
    /// </summary>
    public string GenerateCsvContent(string filePath = null)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Channel,Delta,Minimum,Maximum,Average");
        foreach (var result in FixedResults.Concat(ChannelResults))
        {
            builder.AppendLine(string.Join(",", new[] { result.Channel, result.Delta, result.Minimum, result.Maximum, result.Average }.Select(Quote)));
        }

        var content = builder.ToString();
        if (!string.IsNullOrEmpty(filePath))
        {
            File.WriteAllText(filePath, content);
        }

        return content;
    }

    private static string Quote(string value) => value.Contains(',') || value.Contains('"') ? $"\"{value.Replace("\"", "\"\"")}\"" : value;

    private void MoveLine(string key, double value)
    {
        switch (key)
        {
            case IMeasureToolViewModel.StartKey:
                UpdateArea(value, EndCursorValue, false);
                break;
            case IMeasureToolViewModel.EndKey:
                UpdateArea(StartCursorValue, value, false);
                break;
        }
    }

    /// <summary>
    /// The chart passes the dragged line as (key, value); the tool follows it.
    /// </summary>
    private void OnLineDragged(object parameter)
    {
        if (parameter is ValueTuple<string, double> line)
        {
            MoveLine(line.Item1, line.Item2);
        }
    }

    /// <summary>
    /// Switches between the measured span and the whole lap, restoring the span on the second use.
    /// </summary>
    private void ToggleExpandSelection()
    {
        if (collapsedSpan is { } span)
        {
            collapsedSpan = null;
            UpdateArea(span.start, span.end, false);
            return;
        }

        collapsedSpan = (StartCursorValue, EndCursorValue);
        var (first, last) = GetLapRange();
        UpdateArea(first, last, false);
    }

    private void ExportToCsv()
    {
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", DefaultExt = ".csv", FileName = "Measurements.csv" };
        if (dialog.ShowDialog() == true)
        {
            GenerateCsvContent(dialog.FileName);
        }
    }

    private List<IDataSeries> GetLapSeries()
    {
        return SelectedLap is null
            ? []
            : graphViewModel.GraphData.Where(s => s.SeriesKey.StartsWith($"{SelectedLap.Key}|", StringComparison.Ordinal)).ToList();
    }

    private static List<DataPoint> GetPoints(IDataSeries series)
    {
        return series.Data.Cast<DataPoint?>().Where(p => p.HasValue).Select(p => p!.Value).ToList();
    }

    /// <summary>
    /// First and last X of the selected lap's data; 0 to 0 without data.
    /// </summary>
    private (double first, double last) GetLapRange()
    {
        var xs = GetLapSeries().SelectMany(GetPoints).Select(p => p.X).ToList();
        return xs.Count == 0 ? (0, 0) : (xs.Min(), xs.Max());
    }

    private void ShowRegion()
    {
        RemoveRegion();
        graphViewModel.GraphRegions.Add(new Region(RegionKey, string.Empty, StartCursorValue, EndCursorValue, Colors.SteelBlue, 0.15));
    }

    private void RemoveRegion()
    {
        foreach (var region in graphViewModel.GraphRegions.Where(r => r.RegionKey == RegionKey).ToList())
        {
            graphViewModel.GraphRegions.Remove(region);
        }
    }
}
