/*
 * Declares the graph view model state: plotted series and regions, the channel list with
 * per-channel units and metadata, cursor and axis layout, and sector bar items and colours.
 * ControllingPlayerKey, ReferenceLapKey and SectorBarSourceLapKey are plain string keys.
 * SetCursorValue is the only method apart from property accessors.
 */
using ActiproSoftware.Windows.Data.Filtering;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.DataTypes.Win;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IGraphViewModel
    {
        bool IsFilterActive { get; set; }
        DataFilterBase SearchFilter { get; set; }
        ObservableCollection<IDataSeries> GraphData { get; set; }
        ObservableRangeCollection<Region> GraphRegions { get; set; }
        LibraryItemModel ChannelListRoot { get; set; }
        Dictionary<string, string> ChannelUnits { get; set; }
        List<ILapModel> LapModels { get; set; }
        Color CursorColour { get; set; }
        /// <summary>
        /// CursorWidth, XaxisWidth and YaxisWidth are doubles, the type WPF uses for layout sizes.
        /// </summary>
        double CursorWidth { get; set; }
        double CursorValue { get; set; }
        double XaxisWidth { get; set; }
        double YaxisWidth { get; set; }
        Thickness SectorBarMargin { get; set; }
        Thickness PreviousSectorBarMargin { get; set; }
        GraphMode GraphMode { get; set; }
        string ControllingPlayerKey { get; set; }
        string ReferenceLapKey { get; set; }
        List<int> ReferenceLapSectors { get; set; }
        ObservableCollection<ISectorBarItem> SectorBarItems { get; set; }
        ISectorBarItem CurrentSectorBarItem { get; set; }
        /// <summary>
        /// A Range of doubles that holds the chart span currently in use.
        /// </summary>
        Range<double> CurrentChartRange { get; set; }
        Axis XAxis { get; set; }
        Axis YAxis { get; set; }
        string SectorBarSourceLapKey { get; set; }
        /// <summary>
        /// Sits beside the settable CursorValue property; the contract does not say how the two
        /// differ.
        /// </summary>
        void SetCursorValue(double cursorValue);
        ObservableCollection<Color> SectorColours { get; set; }
        bool RegenerateSectorBarItems { get; set; }
        bool IsDetailedLegendVisible { get; set; }
        ObservableCollection<DetailedLegendItem> LegendItemDataSource { get; set; }
        bool IsEmpty { get; set; }
        /// <summary>
        /// Keyed by a channel and channel type tuple, so one channel can hold separate metadata for
        /// each type.
        /// </summary>
        Dictionary<(MelmevoChannel channel, ChannelTypes channelType), ChannelMetadata> ChannelMetadata { get; set; }
        MeasureToolViewModel MeasureTool { get; set; }
        double PreDataDurationSeconds { get; set; }
    }
}
