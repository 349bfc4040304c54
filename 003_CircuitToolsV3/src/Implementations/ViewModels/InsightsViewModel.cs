/*
 * The state of the insights window (see IInsightsViewModel). It keeps CurrentEvent in step with
 * CurrentEventIndex and BrakingEvents, so the view only has to move the index.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.ViewModels;

public class InsightsViewModel : ObservableObject, IInsightsViewModel
{
    private ISessionModel? currentSessionBackingField;
    public ISessionModel? CurrentSession { get => currentSessionBackingField; set => SetProperty(ref currentSessionBackingField, value); }

    private List<ILapViewModel> availableLapsBackingField = new List<ILapViewModel>();
    public List<ILapViewModel> AvailableLaps { get => availableLapsBackingField; set => SetProperty(ref availableLapsBackingField, value ?? new List<ILapViewModel>()); }

    private ILapViewModel? selectedLapBackingField;
    public ILapViewModel? SelectedLap { get => selectedLapBackingField; set => SetProperty(ref selectedLapBackingField, value); }

    private List<BrakingEvent> brakingEventsBackingField = new List<BrakingEvent>();
    public List<BrakingEvent> BrakingEvents
    {
        get => brakingEventsBackingField;
        set
        {
            SetProperty(ref brakingEventsBackingField, value ?? new List<BrakingEvent>());
            // A new analysis starts at its first corner; the view moves on to a named corner itself.
            CurrentEventIndex = brakingEventsBackingField.Count > 0 ? 0 : -1;
            // The index may not change (0 before and after), but the event behind it has.
            OnPropertyChanged(nameof(CurrentEvent));
        }
    }

    private int currentEventIndexBackingField = -1;
    public int CurrentEventIndex
    {
        get => currentEventIndexBackingField;
        set
        {
            // Out-of-range values are clamped, so the previous/next commands cannot step past the ends.
            var index = brakingEventsBackingField.Count == 0 ? -1 : Math.Clamp(value, 0, brakingEventsBackingField.Count - 1);
            if (SetProperty(ref currentEventIndexBackingField, index))
            {
                OnPropertyChanged(nameof(CurrentEvent));
            }
        }
    }

    public BrakingEvent? CurrentEvent => currentEventIndexBackingField >= 0 && currentEventIndexBackingField < brakingEventsBackingField.Count
        ? brakingEventsBackingField[currentEventIndexBackingField]
        : null;

    private double maxInLapLongAccBackingField;
    public double MaxInLapLongAcc { get => maxInLapLongAccBackingField; set => SetProperty(ref maxInLapLongAccBackingField, value); }

    private IReadOnlyList<double> lapLongAccSmoothedBackingField = Array.Empty<double>();
    public IReadOnlyList<double> LapLongAccSmoothed { get => lapLongAccSmoothedBackingField; set => SetProperty(ref lapLongAccSmoothedBackingField, value ?? Array.Empty<double>()); }

    private IReadOnlyList<double> lapLatAccSmoothedBackingField = Array.Empty<double>();
    public IReadOnlyList<double> LapLatAccSmoothed { get => lapLatAccSmoothedBackingField; set => SetProperty(ref lapLatAccSmoothedBackingField, value ?? Array.Empty<double>()); }

    private IReadOnlyList<double> lapComboGSmoothedBackingField = Array.Empty<double>();
    public IReadOnlyList<double> LapComboGSmoothed { get => lapComboGSmoothedBackingField; set => SetProperty(ref lapComboGSmoothedBackingField, value ?? Array.Empty<double>()); }

    private List<Point>? trackOutlineBackingField;
    public List<Point>? TrackOutline { get => trackOutlineBackingField; set => SetProperty(ref trackOutlineBackingField, value); }

    private bool showCornerMarkersBackingField;
    public bool ShowCornerMarkers { get => showCornerMarkersBackingField; set => SetProperty(ref showCornerMarkersBackingField, value); }

    private bool showFrictionCircleBackingField = true;
    public bool ShowFrictionCircle { get => showFrictionCircleBackingField; set => SetProperty(ref showFrictionCircleBackingField, value); }

    private Color refLapColorBackingField = Colors.White;
    public Color RefLapColor { get => refLapColorBackingField; set => SetProperty(ref refLapColorBackingField, value); }

    private Color cursorColorBackingField = Colors.White;
    public Color CursorColor { get => cursorColorBackingField; set => SetProperty(ref cursorColorBackingField, value); }

    private Point cursorPositionBackingField;
    public Point CursorPosition { get => cursorPositionBackingField; set => SetProperty(ref cursorPositionBackingField, value); }

    private double? longAccCursorDataXBackingField;
    public double? LongAccCursorDataX { get => longAccCursorDataXBackingField; set => SetProperty(ref longAccCursorDataXBackingField, value); }

    private double? comboGCursorDataXBackingField;
    public double? ComboGCursorDataX { get => comboGCursorDataXBackingField; set => SetProperty(ref comboGCursorDataXBackingField, value); }

    private string currentComboGTextBackingField = string.Empty;
    public string CurrentComboGText { get => currentComboGTextBackingField; set => SetProperty(ref currentComboGTextBackingField, value); }

    private int frictionCircleCursorIndexBackingField = -1;
    public int FrictionCircleCursorIndex { get => frictionCircleCursorIndexBackingField; set => SetProperty(ref frictionCircleCursorIndexBackingField, value); }

    private Point? frictionCircleCursorPointBackingField;
    public Point? FrictionCircleCursorPoint { get => frictionCircleCursorPointBackingField; set => SetProperty(ref frictionCircleCursorPointBackingField, value); }

    private List<Point> sessionFrictionCircleHullBackingField = new List<Point>();
    public List<Point> SessionFrictionCircleHull { get => sessionFrictionCircleHullBackingField; set => SetProperty(ref sessionFrictionCircleHullBackingField, value ?? new List<Point>()); }

    private double sessionFrictionCircleMaxGBackingField;
    public double SessionFrictionCircleMaxG { get => sessionFrictionCircleMaxGBackingField; set => SetProperty(ref sessionFrictionCircleMaxGBackingField, value); }

    private double accelerationUnitMultiplierBackingField = 1.0;
    public double AccelerationUnitMultiplier { get => accelerationUnitMultiplierBackingField; set => SetProperty(ref accelerationUnitMultiplierBackingField, value); }

    private string brakingForceTitleBackingField = string.Empty;
    public string BrakingForceTitle { get => brakingForceTitleBackingField; set => SetProperty(ref brakingForceTitleBackingField, value); }

    private string chartXAxisTitleBackingField = string.Empty;
    public string ChartXAxisTitle { get => chartXAxisTitleBackingField; set => SetProperty(ref chartXAxisTitleBackingField, value); }

    private string longAccAxisTitleBackingField = string.Empty;
    public string LongAccAxisTitle { get => longAccAxisTitleBackingField; set => SetProperty(ref longAccAxisTitleBackingField, value); }

    private string combinedGAxisTitleBackingField = string.Empty;
    public string CombinedGAxisTitle { get => combinedGAxisTitleBackingField; set => SetProperty(ref combinedGAxisTitleBackingField, value); }
}
