/*
 * State bound by the graph view: data series, regions, the channel tree with units and saved
 * per-channel attributes, lap models, cursor, axes, sector bar, legend, graph mode and measure
 * tool. Most members are settable properties, so the view model mostly holds state. Its one
 * method, SetCursorValue, sits beside the settable CursorValue property.
 */
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.DataTypes.Win;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IGraphViewModel
    {
        // Common properties
        bool IsFilterActive { get; set; }
        /// <summary>
        /// An ActiproSoftware data filter, kept next to IsFilterActive, which records whether
        /// filtering is on.
        /// </summary>
        DataFilterBase SearchFilter { get; set; }
        ObservableCollection<IDataSeries> GraphData { get; set; }
        ObservableRangeCollection<Region> GraphRegions { get; set; }
        LibraryItemModel ChannelListRoot { get; set; }
        /// <summary>
        /// Maps a string key to a unit string.
        /// </summary>
        Dictionary<string, string> ChannelUnits { get; set; }
        List<ILapModel> LapModels { get; set; }
        Color CursorColour { get; set; }
        double CursorWidth { get; set; }
        double CursorValue { get; set; }
        double XaxisWidth { get; set; }
        double YaxisWidth { get; set; }
        /// <summary>
        /// Two margins are held, current and previous, so both values are available at once.
        /// </summary>
        Thickness SectorBarMargin { get; set; }
        Thickness PreviousSectorBarMargin { get; set; }
        /// <summary>
        /// Sectors for the reference lap, stored as plain integers.
        /// </summary>
        List<int> ReferenceLapSectors { get; set; }
        ObservableCollection<ISectorBarItem> SectorBarItems { get; set; }
        ISectorBarItem CurrentSectorBarItem { get; set; }
        GraphMode GraphMode { get; set; }

        /// <summary>
        /// The key of the lap currently controlling the video playback (used for graph cursor & sector order panel)
        /// </summary>
        string ControllingPlayerKey { get; set; }

        /// <summary>
        /// Kept separate from ControllingPlayerKey, so the reference lap and the lap driving the
        /// cursor can be different laps.
        /// </summary>
        string ReferenceLapKey { get; set; }

        void SetCursorValue(double cursorValue);
        /// <summary>
        /// The chart range currently shown, as a Melmevo Range&lt;double&gt;.
        /// </summary>
        Range<double> CurrentChartRange { get; set; }
        ObservableCollection<Color> SectorColours { get; set; }
        Axis XAxis { get; set; }
        Axis YAxis { get; set; }
        /// <summary>
        /// This flag is paired with SectorBarSourceLapKey, the key of the lap that supplies the
        /// sector bar.
        /// </summary>
        bool RegenerateSectorBarItems { get; set; }
        string SectorBarSourceLapKey { get; set; }
        /// <summary>
        /// The legend has a visibility flag and its own collection of legend items.
        /// </summary>
        bool IsDetailedLegendVisible { get; set; }
        ObservableCollection<DetailedLegendItem> LegendItemDataSource { get; set; }
        /// <summary>
        /// Whether the graph has no data (no laps/channels) - used to suppress no-datasource watermark until XML is loaded.
        /// </summary>
        bool IsEmpty { get; set; }
        /// <summary>
        /// Per-channel saved attributes (line thickness, weight, colour) keyed by (Channel, ChannelType).
        /// </summary>
        Dictionary<(MelmevoChannel Channel, ChannelTypes Type), ChannelMetadata> ChannelMetadata { get; set; }

        /// <summary>
        /// Exposes the concrete MeasureToolViewModel rather than an interface.
        /// </summary>
        MeasureToolViewModel MeasureTool { get; set; }
        /// <summary>
        /// Pre-data duration in seconds - equal to the gap between the session date created and the start of the parent session
        /// Used to express VBOX session times relative to the session date created
        /// </summary>
        double PreDataDurationSeconds { get; set; }
        /// <summary>
        /// A plain flag; this interface itself never sets it.
        /// </summary>
        bool IsFrameAdvancing { get; set; }
    }
}
