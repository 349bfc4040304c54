/*
 * Declares the report settings panel state: a channel tree and selected channel, range settings,
 * the report source and sector roots with their selected values, a chart reference, a search
 * filter, popup state and legend position.
 */
using ActiproSoftware.Windows.Controls.Charts;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Factories;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Controls;
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.ReportSeriesFactory;
using Melmevo.DataTypes;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IReportSettingsViewModel : IFontSize
    {
        LibraryItemModel ChannelsRoot { get; set; }
        Orientation Orientation { get; set; }
        /// <summary>
        /// NumberOfRanges, StartFrom and Interval are nullable, so each one can be left unset.
        /// </summary>
        int? NumberOfRanges { get; set; }
        double? StartFrom { get; set; }
        double? Interval { get; set; }
        LibraryChannelModel SelectedChannelModel { get; set; }
        ReportSourceBase ReportSourceRoot { get; set; }
        ReportSectorBase ReportSectorRoot { get; set; }
        string SourceSelectedValue { get; set; }
        string SectorSelectedValue { get; set; }
        /// <summary>
        /// Holds a reference to the Actipro XYChart control itself, not to its data.
        /// </summary>
        XYChart ChartReference { get; set; }
        bool IsInitialized { get; set; }
        DataFilterBase SearchFilter { get; set; }
        bool IsFilterActive { get; set; }
        bool PopupOpen { get; set; }
        /// <summary>
        /// A bool that chooses between absolute values and some other form of value.
        /// </summary>
        bool AbsoluteValues { get; set; }
        LegendVerticalPosition LegendVerticalPosition { get; set; }
        LegendHorizontalPosition LegendHorizontalPosition { get; set; }
    }
}
