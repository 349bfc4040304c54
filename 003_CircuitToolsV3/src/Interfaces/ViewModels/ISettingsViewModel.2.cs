/*
 * Declares what a settings screen exposes: sections with one selected, choices for culture, font
 * size, units, formatting, laps, sectors, video, graphs and maps, and flags for follow-up work
 * such as a rebuild, lap realignment, restart or refresh. Each list of options is get-only, and
 * the current choice for it is a separate settable property, so a picker can bind to both.
 */
using System.Collections.Generic;
using CircuitToolsV3.Implementations.Enums;
using Melmevo.DataSource;

namespace CircuitToolsV3.Interfaces.ViewModels;

public interface ISettingsViewModel
{
    List<SettingSection> Sections { get; }

    SettingSection SelectedSection { get; set; }

    /// <summary>
    /// The flags are settable, so they can be raised and cleared through this interface alone.
    /// </summary>
    bool IsRebuildRecommended { get; set; }

    bool IsLapRealignmentRequested { get; set; }

    bool IsSectorRegenerationRequested { get; set; }

    bool IsRestartRecommended { get; set; }

    bool IsChartRefreshRequiredBackingField { get; set; }

    bool IsMapRefreshRequired { get; set; }

    bool IsVideoRefreshRequired { get; set; }

    /// <summary>
    /// Fixed choices for Culture; the list itself cannot be replaced through this interface.
    /// </summary>
    List<UiCulture> CultureValues { get; }

    UiCulture Culture { get; set; }

    FontSize ApplicationFontSize { get; set; }

    SpeedUnit SpeedUnit { get; set; }

    DistanceUnit DistanceUnit { get; set; }

    AccelerationUnit AccelerationUnit { get; set; }

    int DecimalPlaces { get; set; }

    SectorTimeFormat SectorTimeFormat { get; set; }

    bool ShowVmaxColumn { get; set; }

    bool ShowShortLaps { get; set; }

    int SectorsPerLap { get; set; }

    double GateWidth { get; set; }

    /// <summary>
    /// Options for SectorColourPalette, which holds the current one.
    /// </summary>
    List<SectorColourPalette> SectorColourPalettes { get; }

    SectorColourPalette SectorColourPalette { get; set; }

    bool SectorHighlighting { get; set; }

    bool ShowUnfinishedLaps { get; set; }

    bool AutoColourLaps { get; set; }

    bool AutogenerateIdealLapVideo { get; set; }

    bool ShowLapNameOnMarquee { get; set; }

    MediaPlayerType MediaPlayerType { get; set; }

    bool UseVideoFrameRecovery { get; set; }

    bool SaveVideoFramesToFile { get; set; }

    bool IsLapsMode { get; set; }

    GraphMode GraphMode { get; set; }

    GraphLineStyle GraphLineStyle { get; set; }

    int AccelerationSmoothing { get; set; }

    /// <summary>
    /// Options for MapProvider; MapCursorTypes pairs the same way with MapCursorType.
    /// </summary>
    List<MapProviderType> MapProviders { get; }

    MapProviderType MapProvider { get; set; }

    List<MapCursorType> MapCursorTypes { get; }

    MapCursorType MapCursorType { get; set; }

    bool AlwaysShowTrackOutline { get; set; }

}
