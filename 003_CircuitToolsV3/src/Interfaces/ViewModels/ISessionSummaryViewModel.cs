/*
 * Defines the internal contract for the session summary panel. It holds the current session, its
 * formatted text fields for best, ideal and top-speed values and their locations, a track outline
 * and racing line for a selected lap, corners and start/finish, a channel picker with a search
 * filter, and display options. Extending INotifyPropertyChanged lets views bind to every text
 * field.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using System.Collections.Generic;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ISessionSummaryViewModel : IFontSize, System.ComponentModel.INotifyPropertyChanged
    {
        ISessionModel CurrentSession { get; set; }

        string WindowTitle { get; set; }
        string TrackName { get; set; }
        string FileName { get; set; }
        string Driver { get; set; }
        string Vehicle { get; set; }
        string Weather { get; set; }
        string Notes { get; set; }
        string Date { get; set; }
        /// <summary>
        /// The summary values are held as already formatted strings, so any change of unit or
        /// format means regenerating them.
        /// </summary>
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
        List<System.Windows.Point> TrackOutline { get; set; }
        List<ILapViewModel> AvailableLaps { get; set; }
        ILapViewModel SelectedLap { get; set; }
        /// <summary>
        /// RacingLine and RacingLineValues are separate lists. Nothing in the type ensures they
        /// have the same length.
        /// </summary>
        List<TrackMapPoint> RacingLine { get; set; }
        List<double> RacingLineValues { get; set; }
        /// <summary>
        /// The minimum and maximum are held as text, separate from the numeric values.
        /// </summary>
        string RacingLineMinText { get; set; }
        string RacingLineMaxText { get; set; }
        List<TrackReportCorner> Corners { get; set; }
        SplitPoint StartFinish { get; set; }

        LibraryItemModel ChannelsRoot { get; set; }
        LibraryChannelModel SelectedChannelModel { get; set; }
        /// <summary>
        /// LastSelectedChannelName is get-only, so only the implementer updates it.
        /// </summary>
        string LastSelectedChannelName { get; }

        ActiproSoftware.Windows.Data.Filtering.DataFilterBase SearchFilter { get; set; }
        bool IsFilterActive { get; set; }
        bool PopupOpen { get; set; }
        bool FlipColours { get; set; }
        bool ShowRacingLine { get; set; }
        bool UseAbsoluteValues { get; set; }
        /// <summary>
        /// CornerLabelDisplays lists the choices, and CornerLabelDisplay holds the chosen one. This
        /// is the same pattern used in the main and map view models.
        /// </summary>
        List<CircuitToolsV3.Implementations.Enums.CornerLabelDisplay> CornerLabelDisplays { get; }
        CircuitToolsV3.Implementations.Enums.CornerLabelDisplay CornerLabelDisplay { get; set; }
    }
}
