using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using System.Collections.Generic;

namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Orchestrates the track report: show (open/focus), racing line recompute,
    /// commit corners to session. Keeps report logic out of TrackReport control.
    /// </summary>
    internal interface ITrackReportService
    {
        /// <summary>
        /// Displays the track report in its own Shell tab for the given session.
        /// Focuses the existing tab if it is already open.
        /// </summary>
        /// <param name="iSessionModel">Session model to report on.</param>
        /// <param name="preselectLap">Optional lap to select; otherwise the fastest lap is used.</param>
        void ShowTrackReport(ISessionModel iSessionModel, ILapViewModel preselectLap = null);

        /// <summary>Called when selected lap changes; refresh corners and optional update racing line image.</summary>
        void OnSelectedLapChanged(ITrackReportViewModel iTrackReportViewModel);

        /// <summary>Called when Track Report settings that affect computation or display change; refresh and update both views.</summary>
        void RefreshAfterSettingsChanged(ITrackReportViewModel iTrackReportViewModel);

        /// <summary>Called when speed at approach or exit changes; recompute speed-dependent values then update views and reapply racing line.</summary>
        void RecomputeRacingLineValues(ITrackReportViewModel iTrackReportViewModel);

        /// <summary>Count/positions changed; recompute corners only, do not reapply racing line.</summary>
        void RecomputeRacingLine(ITrackReportViewModel iTrackReportViewModel);

        /// <summary>Selected sessions changed; refresh selected laps for Write to circuitdatabase.</summary>
        void RefreshAvailableLaps(ITrackReportViewModel iTrackReportViewModel);

        /// <summary>Called when a session is closed; clear selected laps in the report if they belong to that session.</summary>
        void RefreshAfterSessionClosed(ITrackReportViewModel iTrackReportViewModel);

        /// <summary>
        /// Writes corner sectors and split points to the session model for the lap at the current track report.
        /// Each corner row is added to the TrackReportCornerViewModels; corners are then written to split points.
        /// </summary>
        /// <param name="iSessionModel">Session model to write to.</param>
        /// <param name="corners">Last computed corner data.</param>
        void CommitCornersToSession(ISessionModel iSessionModel, IReadOnlyList<TrackReportCorner> corners);
    }
}
