/*
 * Defines the internal contract for the braking and friction-circle analysis panel. It holds a
 * track outline, the braking events for a session with a current index, chart titles, and display
 * toggles. For the friction circle it holds the session hull settings and points, the smoothed
 * longitudinal, lateral and combined acceleration series of the selected lap, and the cursor state
 * shared by the charts. Extending INotifyPropertyChanged lets views bind to these members
 * directly.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    internal interface IBrakingHistogramViewModel : IFontSize, System.ComponentModel.INotifyPropertyChanged
    {
        List<Point> TrackOutline { get; set; }
        List<BrakingEvent> BrakingEvents { get; set; }
        double MaxInLapLongAcc { get; set; }
        ISessionModel CurrentSession { get; set; }
        /// <summary>
        /// CurrentEvent is get-only, while CurrentEventIndex is settable, so changing the index is
        /// the way to move between events.
        /// </summary>
        BrakingEvent CurrentEvent { get; }
        int CurrentEventIndex { get; set; }

        string BrakingForceTitle { get; set; }
        string ChartXAxisTitle { get; set; }
        string LongAccAxisTitle { get; set; }
        string CombinedGAxisTitle { get; set; }

        bool ShowCornerMarkers { get; set; }
        bool FlipBrakingColours { get; set; }
        bool FlipCorneringColours { get; set; }
        bool ShowFrictionCircle { get; set; }
        bool BrakingExpanded { get; set; }
        bool TurnInExpanded { get; set; }
        bool BottomPaneExpanded { get; set; }

        double SessionFrictionCircleMaxG { get; set; }
        /// <summary>
        /// A multiplier for converting acceleration into the display unit. Multiplying by zero
        /// would flatten every plotted value.
        /// </summary>
        double AccelerationUnitMultiplier { get; set; }

        CircuitToolsV3.Implementations.Enums.FrictionCircleCursorStyle FrictionCircleCursorStyle { get; set; }
        /// <summary>
        /// SessionHullAlgorithm selects how the hull is built. SessionHullCellSize and
        /// SessionHullDilateRadius are its parameters.
        /// </summary>
        CircuitToolsV3.Implementations.Enums.SessionHullAlgorithm SessionHullAlgorithm { get; set; }
        double SessionHullCellSize { get; set; }
        int SessionHullDilateRadius { get; set; }
        /// <summary>
        /// Get-only, so the implementer decides when the grid hull options are shown.
        /// </summary>
        bool ShowGridHullOptions { get; }

        /// <summary>
        /// FrictionCircleCursorIndex is an int, while FrictionCircleCursorPoint is a nullable
        /// Point. A null point means there is no cursor position to draw, even though an index is
        /// still held.
        /// </summary>
        int FrictionCircleCursorIndex { get; set; }
        Point? FrictionCircleCursorPoint { get; set; }

        /// <summary>
        /// Three separate lists for longitudinal, lateral and combined acceleration. The contract
        /// does not tie their lengths together.
        /// </summary>
        List<double> LapLongAccSmoothed { get; set; }
        List<double> LapLatAccSmoothed { get; set; }
        List<double> LapComboGSmoothed { get; set; }
        List<Point> SessionFrictionCircleHull { get; set; }

        bool FrictionCircleShowSession { get; set; }
        bool FrictionCircleShowTarget { get; set; }

        Point CursorPosition { get; set; }
        string CurrentComboGText { get; set; }
        /// <summary>
        /// Nullable chart positions for the cursor. When a value is null, no cursor is placed on
        /// that chart.
        /// </summary>
        double? LongAccCursorDataX { get; set; }
        double? ComboGCursorDataX { get; set; }
        Color CursorColor { get; set; }
        Color RefLapColor { get; set; }

        List<ILapViewModel> AvailableLaps { get; set; }
        ILapViewModel SelectedLap { get; set; }
    }
}
