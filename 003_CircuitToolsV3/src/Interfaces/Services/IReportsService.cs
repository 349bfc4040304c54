using CircuitToolsV3.Implementations.Messages;

namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Provides report-related information to the consuming code
    /// </summary>
    public interface IReportsService :
        IInitializeService,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ShowReportAccelerationAnalysisMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ShowReportDecelerationAnalysisMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ShowReportGforceAnalysisMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ShowReportSpeedProfileMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ShowReportTroubleshootingMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<CircuitToolsV3.Implementations.Messages.ShowReportTrackReportMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ReportSetupFinishedMessage>
    {
        /// <summary>
        /// Populates the report settings for all documents based on the current settings.
        /// </summary>
        public void PopulateReportSettings();
    }
}
