/*
 * The bindable state of one track report, as TrackReportService fills it in and TrackReportView
 * prints or saves it: session details, lap statistics text, the track outline, corners, the racing
 * line with its channel values, the available and selected lap and the chosen channel.
 */
using System.Collections.Generic;
using System.Windows;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ITrackReportViewModel : IMainDocumentViewModel, IFontSize
    {
        ISessionModel? CurrentSession { get; set; }
        string TrackName { get; set; }
        string FileName { get; set; }
        string Driver { get; set; }
        string Vehicle { get; set; }
        string Weather { get; set; }
        string Notes { get; set; }
        string Date { get; set; }
        string BestLapText { get; set; }
        string BestLapDescriptor { get; set; }
        string IdealLapText { get; set; }
        string IdealLapDelta { get; set; }
        string TopSpeedText { get; set; }
        string TopSpeedLocation { get; set; }
        string HighestBrakingGText { get; set; }
        string MaxBrakingLocation { get; set; }
        string HighestCorneringGText { get; set; }
        string MaxLateralLocation { get; set; }
        string LapCountText { get; set; }
        string SessionDurationText { get; set; }
        List<Point> TrackOutline { get; set; }
        List<ILapViewModel> AvailableLaps { get; set; }
        ILapViewModel? SelectedLap { get; set; }
        List<TrackMapPoint> RacingLine { get; set; }
        List<double> RacingLineValues { get; set; }
        string RacingLineMinText { get; set; }
        string RacingLineMaxText { get; set; }
        List<TrackReportCorner> Corners { get; set; }
        SplitPoint? StartFinish { get; set; }
        LibraryItemModel ChannelsRoot { get; set; }
        LibraryChannelModel SelectedChannelModel { get; set; }
        /// <summary>
        /// Name of the channel last chosen, kept so a rebuilt channel tree can select it again.
        /// </summary>
        string? LastSelectedChannelName { get; }
        bool UseAbsoluteValues { get; set; }
    }
}
