/*
 * Defines the contract for the report settings panel. It covers the channel library tree and
 * selected channel, histogram layout, which takes an orientation, a sort order and optional range
 * count, start and interval, the source and sector selections, legend position and search
 * filtering. It also holds a reference to the Actipro XYChart control.
 */
using ActiproSoftware.Windows.Controls.Charts;
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using System.Windows.Controls;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IReportSettingsViewModel : IFontSize
    {
        LibraryItemModel ChannelsRoot { get; set; }
        Orientation Orientation { get; set; }
        HistogramSortOrder SortOrder { get; set; }
        /// <summary>
        /// NumberOfRanges, StartFrom and Interval are nullable, so each may be left unset.
        /// </summary>
        int? NumberOfRanges { get; set; }
        double? StartFrom { get; set; }
        double? Interval { get; set; }
        LibraryChannelModel SelectedChannelModel { get; set; }
        ReportSourceBase ReportSourceRoot { get; set; }
        ReportSectorBase ReportSectorRoot { get; set; }
        /// <summary>
        /// The selected source and sector are held as strings, separate from the ReportSourceRoot
        /// and ReportSectorRoot objects.
        /// </summary>
        string SourceSelectedValue { get; set; }
        string SectorSelectedValue { get; set; }
        /// <summary>
        /// This is a direct reference to a chart control, held on the view model.
        /// </summary>
        XYChart ChartReference { get; set; }
        bool IsInitialized { get; set; }
        DataFilterBase SearchFilter { get; set; }
        bool IsFilterActive { get; set; }
        bool PopupOpen { get; set; }
        bool AbsoluteValues { get; set; }
        LegendVerticalPosition LegendVerticalPosition { get; set; }
        LegendHorizontalPosition LegendHorizontalPosition { get; set; }
    }
}
