/*
 * Exposes the data series for the reports window, a window title and an extra small font size
 * alongside IFontSize.
 */
using CircuitToolsV3.Implementations.Classes;
using System.Collections.ObjectModel;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IReportsViewModel : IFontSize
    {
        string WindowTitle { get; set; }
        ObservableCollection<ReportDataSeries> DataSeries { get; set; }
        double FontSizeSmall { get; set; }
    }
}
