/*
 * Declares the reports window state: a title, an observable collection of report data series, and
 * a small font size in addition to IFontSize.
 */
using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IReportsViewModel : IFontSize
    {
        string WindowTitle { get; set; }
        ObservableCollection< ReportDataSeries> DataSeries { get; set; }
        double FontSizeSmall { get; set; }
    }
}
