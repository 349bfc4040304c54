/*
 * The bindable state of one track report, as TrackReportService fills it in and TrackReportView
 * prints or saves it. Its members are those of the session summary contract, the earlier name of
 * this view model's interface.
 */
namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ITrackReportViewModel : ISessionSummaryViewModel
    {
    }
}
