/*
 * The settings panel of the reports window: the channel to report, the sources (sessions and laps)
 * and sectors to include, the histogram layout (orientation, sort order, number of ranges, start
 * and interval) and the legend position. ReportsService fills the trees and reads the choices when
 * it builds a report.
 */
using ActiproSoftware.Windows.Controls.Charts;
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.ViewModels;

public class ReportSettingsViewModel : ObservableObject, IReportSettingsViewModel
{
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

    private LibraryItemModel channelsRootBackingField = new LibraryItemModel { Name = "root" };
    public LibraryItemModel ChannelsRoot { get => channelsRootBackingField; set => SetProperty(ref channelsRootBackingField, value); }

    private Orientation orientationBackingField = Orientation.Vertical;
    public Orientation Orientation { get => orientationBackingField; set => SetProperty(ref orientationBackingField, value); }

    private HistogramSortOrder sortOrderBackingField = HistogramSortOrder.Ascending;
    public HistogramSortOrder SortOrder { get => sortOrderBackingField; set => SetProperty(ref sortOrderBackingField, value); }

    private int? numberOfRangesBackingField;
    public int? NumberOfRanges { get => numberOfRangesBackingField; set => SetProperty(ref numberOfRangesBackingField, value); }

    private double? startFromBackingField;
    public double? StartFrom { get => startFromBackingField; set => SetProperty(ref startFromBackingField, value); }

    private double? intervalBackingField;
    public double? Interval { get => intervalBackingField; set => SetProperty(ref intervalBackingField, value); }

    private LibraryChannelModel selectedChannelModelBackingField;
    public LibraryChannelModel SelectedChannelModel { get => selectedChannelModelBackingField; set => SetProperty(ref selectedChannelModelBackingField, value); }

    private ReportSourceBase reportSourceRootBackingField = new ReportSourceBase();
    public ReportSourceBase ReportSourceRoot { get => reportSourceRootBackingField; set => SetProperty(ref reportSourceRootBackingField, value); }

    private ReportSectorBase reportSectorRootBackingField = new ReportSectorBase();
    public ReportSectorBase ReportSectorRoot { get => reportSectorRootBackingField; set => SetProperty(ref reportSectorRootBackingField, value); }

    private string sourceSelectedValueBackingField = string.Empty;
    public string SourceSelectedValue { get => sourceSelectedValueBackingField; set => SetProperty(ref sourceSelectedValueBackingField, value); }

    private string sectorSelectedValueBackingField = string.Empty;
    public string SectorSelectedValue { get => sectorSelectedValueBackingField; set => SetProperty(ref sectorSelectedValueBackingField, value); }

    private XYChart chartReferenceBackingField;
    public XYChart ChartReference { get => chartReferenceBackingField; set => SetProperty(ref chartReferenceBackingField, value); }

    private bool isInitializedBackingField;
    public bool IsInitialized { get => isInitializedBackingField; set => SetProperty(ref isInitializedBackingField, value); }

    private DataFilterBase searchFilterBackingField;
    public DataFilterBase SearchFilter { get => searchFilterBackingField; set => SetProperty(ref searchFilterBackingField, value); }

    private bool isFilterActiveBackingField;
    public bool IsFilterActive { get => isFilterActiveBackingField; set => SetProperty(ref isFilterActiveBackingField, value); }

    private bool popupOpenBackingField;
    public bool PopupOpen { get => popupOpenBackingField; set => SetProperty(ref popupOpenBackingField, value); }

    private bool absoluteValuesBackingField;
    public bool AbsoluteValues { get => absoluteValuesBackingField; set => SetProperty(ref absoluteValuesBackingField, value); }

    private LegendVerticalPosition legendVerticalPositionBackingField;
    public LegendVerticalPosition LegendVerticalPosition { get => legendVerticalPositionBackingField; set => SetProperty(ref legendVerticalPositionBackingField, value); }

    private LegendHorizontalPosition legendHorizontalPositionBackingField;
    public LegendHorizontalPosition LegendHorizontalPosition { get => legendHorizontalPositionBackingField; set => SetProperty(ref legendHorizontalPositionBackingField, value); }
}
