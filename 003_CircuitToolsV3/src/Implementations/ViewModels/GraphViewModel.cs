using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ActiproSoftware.Windows.Data.Filtering;
using CircuitTools;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.DataTypes.Win;
using Melmevo.Maths;
using Melmevo.MathsChannel;

namespace CircuitToolsV3.Implementations.ViewModels;

using Melmevo.DataTypes;

public class GraphViewModel : ObservableRecipient, IGraphViewModel
{
    private DataFilterBase searchFilterBackingField;
    private bool isFilterActiveBackingField;
    private GraphMode graphModeBackingField = GraphMode.Position;
    private LibraryItemModel channelListRootBackingField = new() { Name = "root" };
    private string controllingPlayerKeyBackingField = string.Empty;
    private string referenceLapKeyBackingField = string.Empty;
    private double cursorValueBackingField;
    private List<int> referenceLapSectorsBackingField = [];
    private ObservableCollection<ISectorBarItem> referenceLapSectorDataBackingField = [];
    private Thickness sectorBarMarginBackingField = new(1, 0, 0, 0);
    private Thickness previousSectorBarMarginBackingField;
    private double xAxisWidthBackingField;
    private double yAxisWidthBackingField;
    private ISectorBarItem currentSectorBarItemBackingField = SectorBarItem.Empty;
    private Range<double> currentChartRangeBackingField;
    private Axis? xAxisBackingField;
    private Axis? yAxisBackingField;
    private string sectorBarSourceLapKeyBackingField = string.Empty;
    private ObservableCollection<Color> sectorColoursBackingField = [];
    private bool regenerateSectorBarItemsBackingField;
    private bool isDetailedLegendVisibleBackingField;
    private ObservableCollection<DetailedLegendItem> legendItemDataSourceBackingField = [];
    private bool isEmptyBackingField;
    private ObservableCollection<IDataSeries> graphDataBackingField = [];
    private MeasureToolViewModel measureToolBackingField;
    private double preDataDurationSecondsBackingField = 0;

    public GraphViewModel()
    {
        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// Series data that is displayed in graph
    /// </summary>
    public ObservableCollection<IDataSeries> GraphData
    {
        get => graphDataBackingField;
        set => SetProperty(ref graphDataBackingField, value);
    }
    public SessionMode SessionMode => IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode;
    /// <summary>
    /// Current graph mode (position, time or distance)
    /// </summary>
    public GraphMode GraphMode
    {
        get => SessionMode == SessionMode.All ? GraphMode.Time : graphModeBackingField;
        set
        {
            if (!SetProperty(ref graphModeBackingField, value)) return;
            RegenerateSectorBarItems = true;
            IServiceHelper.Send(CloseRequestMessage.Create());
        }
    }

    public LibraryItemModel ChannelListRoot
    {
        get => channelListRootBackingField;
        set => SetProperty(ref channelListRootBackingField, value);
    }
    /// <summary>
    /// Player that has control of the cursor (used to sync graph to map and vice versa)
    /// </summary>
    public string ControllingPlayerKey
    {
        get => controllingPlayerKeyBackingField;
        set => SetProperty(ref controllingPlayerKeyBackingField, value);
    }
    /// <summary>
    /// Gets or sets referenceLapKey backing field
    /// </summary>
    public string ReferenceLapKey
    {
        get => referenceLapKeyBackingField;
        set => SetProperty(ref referenceLapKeyBackingField, value);
    }
    /// <summary>
    /// Search regions (circuit regions)
    /// </summary>
    public ObservableRangeCollection<Region> GraphRegions { get; set; } = new();
    /// <summary>
    /// Width of the x-axis labels in the graph
    /// </summary>
    public double XaxisWidth
    {
        get => xAxisWidthBackingField;
        set => SetProperty(ref xAxisWidthBackingField, value);
    }
    /// <summary>
    /// Width of the y-axis labels in the graph
    /// </summary>
    public double YaxisWidth
    {
        get => yAxisWidthBackingField;
        set => SetProperty(ref yAxisWidthBackingField, value);
    }
    /// <summary>
    /// Horizontal margin within graph to add correct amount to SectorBar container
    /// </summary>
    public Thickness SectorBarMargin
    {
        get => sectorBarMarginBackingField;
        set => SetProperty(ref sectorBarMarginBackingField, value);
    }
    /// <summary>
    /// Margin used to remember last margin value when closing the graph
    /// </summary>
    public Thickness PreviousSectorBarMargin
    {
        get => previousSectorBarMarginBackingField;
        set => SetProperty(ref previousSectorBarMarginBackingField, value);
    }
    /// <summary>
    /// Sector (or stint) information for when on the time or distance graph.
    /// </summary>
    public ObservableCollection<ISectorBarItem> SectorBarItems
    {
        get => referenceLapSectorDataBackingField;
        set => SetProperty(ref referenceLapSectorDataBackingField, value);
    }
    /// <summary>
    /// Colour of each stint/sector
    /// </summary>
    public ObservableCollection<Color> SectorColours
    {
        get => sectorColoursBackingField;
        set => SetProperty(ref sectorColoursBackingField, value);
    }
    /// <summary>
    /// Gets or sets current secto barItem backing field
    /// </summary>
    public ISectorBarItem CurrentSectorBarItem
    {
        get => currentSectorBarItemBackingField;
        set => SetProperty(ref currentSectorBarItemBackingField, value);
    }
    public Range<double> CurrentChartRange
    {
        get => currentChartRangeBackingField;
        set => SetProperty(ref currentChartRangeBackingField, value);
    }
    /// <summary>
    /// Gets or sets referenceLapSectors backing field
    /// </summary>
    public List<int> ReferenceLapSectors
    {
        get => referenceLapSectorsBackingField;
        set => SetProperty(ref referenceLapSectorsBackingField, value);
    }
    /// <summary>
    /// X axis in graph. We can use this to get various scaling information (if required).
    /// </summary>
    public Axis? XAxis
    {
        get => xAxisBackingField;
        set => SetProperty(ref xAxisBackingField, value);
    }
    /// <summary>
    /// Y axis in graph. We can use this to get various scaling information (if required).
    /// </summary>
    public Axis? YAxis
    {
        get => yAxisBackingField;
        set => SetProperty(ref yAxisBackingField, value);
    }
    /// <summary>
    /// True while the cursor is being moved one video frame on, so handlers of the cursor change can tell.
    /// </summary>
    public bool IsFrameAdvancing { get; set; }
    /// <summary>
    /// Key of session that current reference lap belongs to (used for sector header labels)
    /// </summary>
    public string SectorBarSourceLapKey
    {
        get => sectorBarSourceLapKeyBackingField;
        set => SetProperty(ref sectorBarSourceLapKeyBackingField, value);
    }
    /// <summary>
    /// Fixed thickness of cursor line
    /// </summary>
    public double CursorWidth { get; set; } = 2;
    /// <summary>
    /// Cursor colour
    /// </summary>
    public Color CursorColour { get; set; } = global::System.Windows.Media.Colors.Black;
    /// <summary>
    /// Current cursor value
    /// </summary>
    public double CursorValue
    {
        get => cursorValueBackingField;
        set
        {
            var xAxisMaximum = XAxis?.AbsoluteRange.Max ?? 0.0;
            var isAtSessionEnd = xAxisMaximum > 0 && cursorValueBackingField >= xAxisMaximum - 0.001;

            if (value == 0 && isAtSessionEnd && GraphData.Count > 0)
            {
                var maxDataX = GraphData
                    .Where(ds => ds.Data?.Count > 0)
                    .SelectMany(ds => ds.Data.Cast<IDataPoint>().Select(dp => dp.X))
                    .Where(x => x < cursorValueBackingField - 0.001)
                    .DefaultIfEmpty(cursorValueBackingField)
                    .Max();

                value = maxDataX;
            }

            var minCursorValue = PreDataDurationSeconds > 0.0 ? -PreDataDurationSeconds : 0.0;

            if (!double.IsNaN(value) && SetProperty(ref cursorValueBackingField, Math.Max(minCursorValue, value)))
                Messenger.Send(SyncTokenMessage.Create("GraphViewModel"));
        }
    }
    /// <summary>
    /// Sets the cursor value without sending a sync message
    /// </summary>
    public void SetCursorValue(double cursorValue)
    {
        _ = SetProperty(ref cursorValueBackingField, cursorValue, nameof(CursorValue));
    }
    /// <summary>
    /// Force the sector bar to be regenerated
    /// </summary>
    public bool RegenerateSectorBarItems
    {
        get => regenerateSectorBarItemsBackingField;
        set => SetProperty(ref regenerateSectorBarItemsBackingField, value);
    }
    /// <summary>
    /// Indicates whether detailed (i.e. including datasource name) series tooltip is shown.
    /// </summary>
    public bool IsDetailedLegendVisible
    {
        get => isDetailedLegendVisibleBackingField;
        set => SetProperty(ref isDetailedLegendVisibleBackingField, value);
    }
    /// <summary>
    /// Set of groups that are rendered in detailed legend panel.
    /// </summary>
    public ObservableCollection<DetailedLegendItem> LegendItemDataSource
    {
        get => legendItemDataSourceBackingField;
        set => SetProperty(ref legendItemDataSourceBackingField, value);
    }
    /// <summary>
    /// True if displaying graph in empty state.
    /// </summary>
    public bool IsEmpty
    {
        get => isEmptyBackingField;
        set => SetProperty(ref isEmptyBackingField, value);
    }
    /// <summary>
    /// Indicates whether the search filter is active.
    /// </summary>
    public bool IsFilterActive
    {
        get => isFilterActiveBackingField;
        set => SetProperty(ref isFilterActiveBackingField, value);
    }
    /// <summary>
    /// Filter search text
    /// </summary>
    public DataFilterBase SearchFilter
    {
        get => searchFilterBackingField;
        set => SetProperty(ref searchFilterBackingField, value);
    }
    /// <summary>
    /// Core lap collection
    /// </summary>
    public List<ILapModel> LapModels { get; set; } = [];
    /// <summary>
    /// Units for channels
    /// </summary>
    public Dictionary<string, string> ChannelUnits { get; set; } = [];
    /// <summary>
    /// Metadata to use in message or annotation asked for latest value
    /// </summary>
    public Dictionary<(MelmevoChannel, ChannelTypes), ChannelMetadata> ChannelMetadata { get; set; } = [];
    /// <summary>
    /// Gets or sets measure tool
    /// </summary>
    public MeasureToolViewModel MeasureTool
    {
        get => measureToolBackingField;
        set => SetProperty(ref measureToolBackingField, value);
    }
    /// <summary>
    /// Gets or sets preDataDurationSeconds backing field.
    /// </summary>
    public double PreDataDurationSeconds
    {
        get => preDataDurationSecondsBackingField;
        set => SetProperty(ref preDataDurationSecondsBackingField, value);
    }
}
