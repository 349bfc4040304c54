/*
 * Holds every user preference as one settable property bag: units and culture, lap-list and graph
 * options, insights and friction-circle panes, session-hull tuning, map display, sector
 * generation, auto-update, window placement, video playback and coaching targets. Nothing here
 * validates a value, so ranges and consistency rest with whoever writes them. SettingsLoaded is a
 * plain flag that callers can read before trusting the rest.
 */
using CircuitToolsV3.Implementations.Enums;
using Microsoft.Win32;
using Melmevo.DataSource;
using System.ComponentModel;
using System.Windows;

namespace CircuitToolsV3.Interfaces.Models;

public interface IGeneralSettingsModel
{
    DistanceUnit DistanceUnits { get; set; }
    SpeedUnit SpeedUnits { get; set; }
    AccelerationUnit AccelerationUnits { get; set; }
    UiCulture Culture { get; set; }
    bool ShowVmaxColumn { get; set; }
    bool ShowShortLaps { get; set; }
    bool ShowIncompleteLaps { get; set; }
    SectorTimeFormat SectorTimeFormat { get; set; }
    SessionMode SessionMode { get; set; }
    FontSize FontSize { get; set; }
    /// <summary>
    /// Unsigned, so a negative smoothing value cannot be stored; zero is allowed by the type.
    /// </summary>
    uint AccelerationSmoothing { get; set; }
    bool AutoPlayVideoPreview { get; set; }
    GraphMode GraphMode { get; set; }
    GraphLineStyle GraphLineStyle { get; set; }
    CornerLabelDisplay CornerLabelDisplay { get; set; }
    bool ShowCornerMarkers { get; set; }
    bool UseGraphSmoothingForCornerDetection { get; set; }
    bool FlipBrakingColours { get; set; }
    bool FlipCorneringColours { get; set; }
    bool FrictionCircleShowTarget { get; set; }
    bool FrictionCircleShowSession { get; set; }
    bool InsightsBrakingExpanded { get; set; }
    bool InsightsTurnInExpanded { get; set; }
    bool InsightsBottomPaneExpanded { get; set; }
    bool InsightsShowFrictionCircle { get; set; }
    Implementations.Enums.FrictionCircleCursorStyle FrictionCircleCursorStyle { get; set; }
    Implementations.Enums.SessionHullAlgorithm SessionHullAlgorithm { get; set; }
    /// <summary>
    /// Tuning values for the algorithm chosen in SessionHullAlgorithm: the cell size is a double
    /// and the dilate radius an integer.
    /// </summary>
    double SessionHullCellSize { get; set; }
    int SessionHullDilateRadius { get; set; }
    bool ShowMapAerialImage { get; set; }
    bool ShowMapScale { get; set; }
    bool CentreOnVehicle { get; set; }
    MapProviderType MapProvider { get; set; }
    MapCursorType MapCursorType { get; set; }
    bool AlwaysShowTrackOutline { get; set; }
    bool SectorHighlighting { get; set; }
    SectorColourPalette SectorColourPalette { get; set; }
    bool SettingsLoaded { get; set; }
    SectorGenerationMode SectorGenerationMode { get; set; }
    int NumberOfSectors { get; set; }
    double GateWidthMetres { get; set; }
    /// <summary>
    /// SessionSettings and ActiveSessionSettings hold the same element type as two independent
    /// lists; the contract does not tie one to the other.
    /// </summary>
    List<ISessionSettingsModel> SessionSettings { get; set; }
    List<ISessionSettingsModel> ActiveSessionSettings { get; set; }
    bool AutogenerateIdealLap { get; set; }
    bool VideoDisplayTextEnabled { get; set; }
    string LastRemovableDrivePath { get; set; }
    string LastFileTransferDestinationPath { get; set; }
    bool CheckForUpdatesAutomatically { get; set; }
    bool UseLegacyAutoUpdate { get; set; }
    /// <summary>
    /// Window placement is kept as a state plus top, left, width and height, the last two further
    /// down, all as plain doubles.
    /// </summary>
    WindowState LastWindowState { get; set; }
    double LastTop { get; set; }
    double LastLeft { get; set; }
    string AutoUpdateStatus { get; set; }
    bool ShowLapNameOnMarquee { get; set; }
    MediaPlayerType MediaPlayerType { get; set; }
    bool UseVideoFrameRecovery { get; set; }
    int DecimalPlaces { get; set; }
    string LastReleaseNotesVersion { get; set; }
    /// <summary>
    /// Format version of these stored settings, separate from the one on channel settings.
    /// </summary>
    int SettingsFormatVersion { get; set; }
    string LastOpenDirectory { get; set; }
    string SortPropertyName { get; set; }
    /// <summary>
    /// Pairs with SortPropertyName to record a single sort column and its direction.
    /// </summary>
    ListSortDirection SortDirection { get; set; }
    bool SuppressMathsChannelGeneration { get; set; }
    double LastWidth { get; set; }
    double LastHeight { get; set; }
    /// <summary>
    /// SerializedContainers and ViewState are plain strings, so their layout is set entirely by
    /// whatever writes them.
    /// </summary>
    string SerializedContainers { get; set; }
    string ViewState { get; set; }
    bool IsInTestMode { get; set; }
    Implementations.Enums.AppTheme Theme { get; set; }
    double CoachBrakingForceTarget { get; set; }
    double CoachBrakingConsistencyTarget { get; set; }
    double CoachTurnInGripTarget { get; set; }
    string AnthropicApiKey { get; set; }
}
