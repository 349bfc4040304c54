/*
 * The reports window: its title and the histogram series ReportsService builds. Font sizes are the
 * main window's, so every window shares them.
 */
using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.ViewModels;

public class ReportsViewModel : ObservableRecipient, IReportsViewModel, IRecipient<FontSizeChangedMessage>
{
    public ReportsViewModel()
    {
        IsActive = true;
    }

    private string windowTitleBackingField = string.Empty;
    public string WindowTitle { get => windowTitleBackingField; set => SetProperty(ref windowTitleBackingField, value); }

    private ObservableCollection<ReportDataSeries> dataSeriesBackingField = new ObservableCollection<ReportDataSeries>();
    public ObservableCollection<ReportDataSeries> DataSeries { get => dataSeriesBackingField; set => SetProperty(ref dataSeriesBackingField, value); }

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

    private double fontSizeSmallBackingField = 10;
    public double FontSizeSmall { get => fontSizeSmallBackingField; set => SetProperty(ref fontSizeSmallBackingField, value); }

    public void Receive(FontSizeChangedMessage message)
    {
        OnPropertyChanged(nameof(FontSize));
        OnPropertyChanged(nameof(FontSizeLarge));
    }
}
