/*
 * Declares the persisted application settings as a flat set of read-write properties: units and
 * culture, lap-table display, graph, map and sector options, session setting lists, window
 * placement, update and video options, and sort state. Every member is a plain get/set property,
 * so the interface fixes no call order and no validation; ranges and defaults come from whatever
 * type implements it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using CircuitToolsV3.Implementations.Enums;
using Melmevo.DataSource;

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
    /// Declared as uint, so a negative smoothing amount cannot be stored at all.
    /// </summary>
    uint AccelerationSmoothing { get; set; }

    bool AutoPlayVideoPreview { get; set; }
    GraphMode GraphMode { get; set; }
    GraphLineStyle GraphLineStyle { get; set; }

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

    List<ISessionSettingsModel> SessionSettings { get; set; }

    /// <summary>
    /// Uses the same element type as SessionSettings but is a separate settable list, so the
    /// interface itself does not tie the two lists' contents together.
    /// </summary>
    List<ISessionSettingsModel> ActiveSessionSettings { get; set; }

    bool AutogenerateIdealLap { get; set; }

    bool VideoDisplayTextEnabled { get; set; }

    string LastRemovableDrivePath { get; set; }

    string LastFileTransferDestinationPath { get; set; }

    bool CheckForUpdatesAutomatically { get; set; }

    /// <summary>
    /// Uses the WPF WindowState enumeration (Normal, Minimized or Maximized).
    /// </summary>
    WindowState LastWindowState { get; set; }

    double LastTop { get; set; }

    double LastLeft { get; set; }

    string AutoUpdateStatus { get; set; }

    bool ShowLapNameOnMarquee { get; set; }

    MediaPlayerType MediaPlayerType { get; set; }

    bool UseVideoFrameRecovery { get; set; }

    bool SaveVideoFramesToFile { get; set; }
    int DecimalPlaces { get; set; }

    /// <summary>
    /// Retention for onboarding of version of release notes. We choose not to show notes if key already exists. 
    /// </summary>
    string LastReleaseNotesVersion { get; set; }

    int SettingsFormatVersion { get; set; }

    /// For Popup Browser
    string LastOpenDirectory { get; set; }

    // Sort state
    string SortPropertyName { get; set; }
    /// <summary>
    /// ListSortDirection from System.ComponentModel is either Ascending or Descending;
    /// SortPropertyName above holds the sort key as a plain string.
    /// </summary>
    ListSortDirection SortDirection { get; set; }

    bool SuppressMathsChannelGeneration { get; set; }

    double LastWidth { get; set; }
    double LastHeight { get; set; }

    string SerializedContainers { get; set; }

    string ViewState { get; set; }

    bool IsInTestMode { get; set; }
}
