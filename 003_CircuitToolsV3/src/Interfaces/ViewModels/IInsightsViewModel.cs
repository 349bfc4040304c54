/*
 * The state of the insights window: the analysed session and lap, the braking events (corners)
 * found on it with the one on show, the smoothed whole-lap acceleration series, the friction
 * circle, the cursor on the charts and map, and the chart titles. InsightsService fills it after
 * each analysis; InsightsView moves the current event and the cursor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IInsightsViewModel : INotifyPropertyChanged
    {
        ISessionModel? CurrentSession { get; set; }
        List<ILapViewModel> AvailableLaps { get; set; }
        ILapViewModel? SelectedLap { get; set; }
        /// <summary>
        /// Replacing the list selects its first event (or none when it is empty).
        /// </summary>
        List<BrakingEvent> BrakingEvents { get; set; }
        /// <summary>
        /// Index into BrakingEvents of the event on show; -1 when there is none.
        /// </summary>
        int CurrentEventIndex { get; set; }
        BrakingEvent? CurrentEvent { get; }
        double MaxInLapLongAcc { get; set; }
        IReadOnlyList<double> LapLongAccSmoothed { get; set; }
        IReadOnlyList<double> LapLatAccSmoothed { get; set; }
        IReadOnlyList<double> LapComboGSmoothed { get; set; }
        List<Point>? TrackOutline { get; set; }
        bool ShowCornerMarkers { get; set; }
        bool ShowFrictionCircle { get; set; }
        Color RefLapColor { get; set; }
        Color CursorColor { get; set; }
        Point CursorPosition { get; set; }
        double? LongAccCursorDataX { get; set; }
        double? ComboGCursorDataX { get; set; }
        string CurrentComboGText { get; set; }
        int FrictionCircleCursorIndex { get; set; }
        Point? FrictionCircleCursorPoint { get; set; }
        List<Point> SessionFrictionCircleHull { get; set; }
        double SessionFrictionCircleMaxG { get; set; }
        double AccelerationUnitMultiplier { get; set; }
        string BrakingForceTitle { get; set; }
        string ChartXAxisTitle { get; set; }
        string LongAccAxisTitle { get; set; }
        string CombinedGAxisTitle { get; set; }
    }
}
