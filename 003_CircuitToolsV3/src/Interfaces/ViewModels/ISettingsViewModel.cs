/*
 * Defines the contract for the settings screen. It lists setting sections and the selected one,
 * flags that tell the caller which follow-up work the changed settings need, and the user
 * preferences themselves. These cover units, number format, theme, sector and lap display, video
 * playback, graph style, smoothing, map provider and cursor.
 */
using System.Collections.Generic;
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface ISettingsViewModel
    {
        List<SettingSection> Sections { get; }
        SettingSection SelectedSection { get; set; }
        /// <summary>
        /// Each of these flags is settable. The interface itself does not clear them, so whoever
        /// reads and acts on a flag also has to reset it.
        /// </summary>
        bool IsRebuildRecommended { get; set; }
        bool IsLapRealignmentRequested { get; set; }
        bool IsSectorRegenerationRequested { get; set; }
        bool IsRestartRecommended { get; set; }
        bool IsChartRefreshRequiredBackingField { get; set; }
        bool IsMapRefreshRequired { get; set; }
        bool IsVideoRefreshRequired { get; set; }
        /// <summary>
        /// Each get-only list pairs with a settable selected value: cultures, sector palettes, map
        /// providers and cursor types. The selection is expected to be one of the listed entries.
        /// </summary>
        List<UiCulture> CultureValues { get; }
        UiCulture Culture { get; set; }
        FontSize ApplicationFontSize { get; set; }
        SpeedUnit SpeedUnit { get; set; }
        DistanceUnit DistanceUnit { get; set; }
        AccelerationUnit AccelerationUnit { get; set; }
        /// <summary>
        /// A plain int with no range enforced by the contract, so implementers must handle negative
        /// or very large values.
        /// </summary>
        int DecimalPlaces { get; set; }
        AppTheme Theme { get; set; }
        SectorTimeFormat SectorTimeFormat { get; set; }
        bool ShowVmaxColumn { get; set; }
        bool ShowShortLaps { get; set; }
        /// <summary>
        /// SectorsPerLap is a plain int, so a zero or negative value is not ruled out by the type.
        /// </summary>
        int SectorsPerLap { get; set; }
        double GateWidth { get; set; }
        List<SectorColourPalette> SectorColourPalettes { get; }
        SectorColourPalette SectorColourPalette { get; set; }
        bool SectorHighlighting { get; set; }
        bool ShowUnfinishedLaps { get; set; }
        bool AutoColourLaps { get; set; }
        bool AutogenerateIdealLapVideo { get; set; }
        bool ShowLapNameOnMarquee { get; set; }
        MediaPlayerType MediaPlayerType { get; set; }
        bool UseVideoFrameRecovery { get; set; }
        bool IsLapsMode { get; set; }
        GraphMode GraphMode { get; set; }
        GraphLineStyle GraphLineStyle { get; set; }
        int AccelerationSmoothing { get; set; }
        string AnthropicApiKey { get; set; }
        List<MapProviderType> MapProviders { get; }
        MapProviderType MapProvider { get; set; }
        List<MapCursorType> MapCursorTypes { get; }
        MapCursorType MapCursorType { get; set; }
        bool AlwaysShowTrackOutline { get; set; }
    }
}
