/*
 * Holds every user preference as a bindable property and records which follow-up work a change
 * calls for. Setters store the value with SetProperty and, only when the value actually changed,
 * raise one or more recommendation flags: restart, lap rebuild, sector regeneration, lap
 * realignment, or chart, map or video refresh. Those flags are only ever set to true here, so
 * clearing them is left to whoever reads them through their public setters. A few settings act at
 * once instead: culture and font size broadcast messages through IServiceHelper, font size writes
 * through to the main view model, and turning lap auto-colouring on resets lap colours in the
 * session service.
 */
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.DataSource;
using Enums = CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.ViewModels;

public class SettingsViewModel : ObservableRecipient, Interfaces.ViewModels.ISettingsViewModel
{
    #region Fields
    /// <summary>
    /// Undefined marks that no culture has been assigned yet, which lets the Culture setter tell
    /// the first load from a later user change.
    /// </summary>
    private Enums.UiCulture cultureBackingField = Enums.UiCulture.Undefined;
    private bool isRestartRecommendedBackingField;
    private bool isRebuildRecommendedBackingField;
    private bool isLapRealignmentRequestedBackingField;
    private bool isChartRefreshRequiredBackingField;
    private bool isMapRefreshRequiredBackingField;
    private bool isVideoRefreshRequiredBackingField;
    private Enums.SettingSection selectedSectionBackingField;
    private Enums.FontSize applicationFontSizeBackingField;
    private SpeedUnit speedUnitBackingField;
    private DistanceUnit distanceUnitBackingField;
    private AccelerationUnit accelerationUnitBackingField;
    /// <summary>
    /// Starting values for settings whose default is not the type's zero value; DecimalPlaces,
    /// SectorsPerLap, GateWidth, AutoColourLaps, GraphMode and AccelerationSmoothing begin here.
    /// </summary>
    private int decimalPlacesBackingField = 2;
    private Enums.AppTheme themeBackingField;
    private Enums.SectorTimeFormat sectorTimeFormatBackingField;
    private bool showVmaxColumnBackingField;
    private bool showShortLapsBackingField;
    private int sectorsPerLapBackingField = 6;
    private double gateWidthBackingField = 40.0;
    private Enums.SectorColourPalette sectorColourPaletteBackingField;
    private bool sectorHighlightingBackingField;
    private bool showUnfinishedLapsBackingField;
    private bool autoColourLapsBackingField = true;
    private bool autogenerateIdealLapVideoBackingField;
    private bool showLapNameOnMarqueeBackingField;
    private Enums.MediaPlayerType mediaPlayerTypeBackingField;
    private bool useVideoFrameRecoveryBackingField;
    private bool isLapsModeBackingField;
    private Enums.GraphMode graphModeBackingField = Enums.GraphMode.Position;
    private Enums.GraphLineStyle graphLineStyleBackingField;
    private int accelerationSmoothingBackingField = 2;
    private Enums.MapProviderType mapProviderBackingField;
    private Enums.MapCursorType mapCursorTypeBackingField;
    private bool alwaysShowTrackOutlineBackingField;
    /// <summary>
    /// Starts empty so the AnthropicApiKey property never returns null.
    /// </summary>
    private string anthropicApiKeyBackingField = string.Empty;
    private bool _isSectorRegenerationRequested;
    #endregion

    #region Properties
    // Provide for binding.
    public List<Enums.SettingSection> Sections => Enum.GetValues<Enums.SettingSection>().Where(s => s != Enums.SettingSection.CoachAi).ToList();
    /// <summary>
    /// Sections omits CoachAi, so that section cannot be selected through the bound list, though
    /// nothing here stops it being assigned directly.
    /// </summary>
    public Enums.SettingSection SelectedSection
    {
        get => this.selectedSectionBackingField;
        set => this.SetProperty(ref this.selectedSectionBackingField, value);
    }
    /// <summary>
    /// The recommendation flags below only notify when they flip, so setting an already-true flag
    /// again raises no second PropertyChanged.
    /// </summary>
    public bool IsRebuildRecommended
    {
        get => this.isRebuildRecommendedBackingField;
        set => this.SetProperty(ref this.isRebuildRecommendedBackingField, value);
    }
    public bool IsLapRealignmentRequested
    {
        get => this.isLapRealignmentRequestedBackingField;
        set => this.SetProperty(ref this.isLapRealignmentRequestedBackingField, value);
    }
    public bool IsSectorRegenerationRequested
    {
        get => this._isSectorRegenerationRequested;
        set => this.SetProperty(ref this._isSectorRegenerationRequested, value);
    }
    public bool IsRestartRecommended
    {
        get => this.isRestartRecommendedBackingField;
        set => this.SetProperty(ref this.isRestartRecommendedBackingField, value);
    }
    /// <summary>
    /// Raised by the unit, DecimalPlaces, ShowVmaxColumn and AccelerationSmoothing setters;
    /// bindings must use the name exactly as written.
    /// </summary>
    public bool IsChartRefreshRequiredBackingField
    {
        get => this.isChartRefreshRequiredBackingField;
        set => this.SetProperty(ref this.isChartRefreshRequiredBackingField, value);
    }
    public bool IsMapRefreshRequired
    {
        get => this.isMapRefreshRequiredBackingField;
        set => this.SetProperty(ref this.isMapRefreshRequiredBackingField, value);
    }
    public bool IsVideoRefreshRequired
    {
        get => this.isVideoRefreshRequiredBackingField;
        set => this.SetProperty(ref this.isVideoRefreshRequiredBackingField, value);
    }
    /// <summary>
    /// FontSize and FontSizeLarge have no local storage: each get or set looks up the main view
    /// model and forwards to it, so this class never sees those values change and must raise
    /// PropertyChanged for them itself.
    /// </summary>
    public double FontSize
    {
        get => IServiceHelper.GetService<IMainViewModel>().FontSize;
        set => IServiceHelper.GetService<IMainViewModel>().FontSize = value;
    }
    public double FontSizeLarge
    {
        get => IServiceHelper.GetService<IMainViewModel>().FontSizeLarge;
        set => IServiceHelper.GetService<IMainViewModel>().FontSizeLarge = value;
    }
    /// <summary>
    /// Undefined is left out of this list, so a user can never pick the value that the Culture
    /// setter treats as not yet assigned.
    /// </summary>
    public List<Enums.UiCulture> CultureValues => [Enums.UiCulture.English, Enums.UiCulture.French, Enums.UiCulture.German, Enums.UiCulture.Italian, Enums.UiCulture.Japanese, Enums.UiCulture.Chinese, Enums.UiCulture.Portuguese, Enums.UiCulture.Spanish];
    /// <summary>
    /// CultureChangedMessage is sent on every assignment, even one that repeats the current value
    /// or is the first load, so listeners re-apply the culture each time.
    /// </summary>
    public Enums.UiCulture Culture
    {
        get => this.cultureBackingField;
        set
        {
            // Read before SetProperty because the old value is gone afterwards: Undefined to
            // French gives false and no restart, French to German gives true and a restart
            // recommendation.
            var restartRequired = this.cultureBackingField != Enums.UiCulture.Undefined;
            // Assigning the current value makes SetProperty return false, so no restart is
            // recommended for a no-op change.
            if (this.SetProperty(ref this.cultureBackingField, value) && restartRequired)
            {
                this.IsRestartRecommended = true;
            }
            // Notify changes.
            IServiceHelper.Send(UiCultureChangedMessage.Create(value));
        }
    }
    public Enums.FontSize ApplicationFontSize
    {
        get => this.applicationFontSizeBackingField;
        set
        {
            // The SetProperty result is not checked, so the font size write and both notifications
            // run on every assignment.
            this.SetProperty(ref this.applicationFontSizeBackingField, value);
            // The enum's numeric value is used directly as the font size, so changing the enum's
            // member values changes the sizes applied.
            this.FontSize = (int)value;
            // Notify changes.
            IServiceHelper.Send(FontSizeChangedMessage.Create());
            // Needed because FontSize and FontSizeLarge live on the main view model; without these
            // calls bindings to them here would keep showing the old sizes.
            OnPropertyChanged(nameof(FontSize));
            OnPropertyChanged(nameof(FontSizeLarge));
        }
    }
    public SpeedUnit SpeedUnit
    {
        get => this.speedUnitBackingField;
        set
        {
            // SetProperty returns false when the value is unchanged, and returning early keeps an
            // unchanged assignment from raising the refresh flag; the same pattern guards most
            // setters below.
            if (!this.SetProperty(ref this.speedUnitBackingField, value))
            {
                return;
            }
            this.IsChartRefreshRequiredBackingField = true;
        }
    }
    public DistanceUnit DistanceUnit
    {
        get => this.distanceUnitBackingField;
        set
        {
            if (!this.SetProperty(ref this.distanceUnitBackingField, value))
            {
                return;
            }
            this.IsChartRefreshRequiredBackingField = true;
        }
    }
    public AccelerationUnit AccelerationUnit
    {
        get => this.accelerationUnitBackingField;
        set
        {
            if (!this.SetProperty(ref this.accelerationUnitBackingField, value))
            {
                return;
            }
            this.IsChartRefreshRequiredBackingField = true;
        }
    }
    public int DecimalPlaces
    {
        get => this.decimalPlacesBackingField;
        set
        {
            if (!this.SetProperty(ref this.decimalPlacesBackingField, value))
            {
                return;
            }
            this.IsChartRefreshRequiredBackingField = true;
        }
    }
    public Enums.AppTheme Theme
    {
        get => this.themeBackingField;
        set => this.SetProperty(ref this.themeBackingField, value);
    }
    public Enums.SectorTimeFormat SectorTimeFormat
    {
        get => this.sectorTimeFormatBackingField;
        set
        {
            if (!this.SetProperty(ref this.sectorTimeFormatBackingField, value))
            {
                return;
            }
            // A new sector time format needs the laps rebuilt to show it, so only a rebuild is
            // recommended, not a map refresh.
            this.IsRebuildRecommended = true;
        }
    }
    public bool ShowVmaxColumn
    {
        get => this.showVmaxColumnBackingField;
        set
        {
            if (!this.SetProperty(ref this.showVmaxColumnBackingField, value))
            {
                return;
            }
            this.IsChartRefreshRequiredBackingField = true;
        }
    }
    public bool ShowShortLaps
    {
        get => this.showShortLapsBackingField;
        set
        {
            if (!this.SetProperty(ref this.showShortLapsBackingField, value))
            {
                return;
            }
            // Including or excluding short laps changes the set of laps, so both the lap list and
            // the map drawing are flagged.
            this.IsRebuildRecommended = true;
            this.IsMapRefreshRequired = true;
        }
    }
    public int SectorsPerLap
    {
        get => this.sectorsPerLapBackingField;
        set
        {
            if (!this.SetProperty(ref this.sectorsPerLapBackingField, value))
            {
                return;
            }
            // A different sector count needs sectors generated again; no rebuild or map flag is
            // raised here directly.
            this.IsSectorRegenerationRequested = true;
        }
    }
    public double GateWidth
    {
        get => this.gateWidthBackingField;
        set
        {
            if (!this.SetProperty(ref this.gateWidthBackingField, value))
            {
                return;
            }
            // A gate width change affects lap building and what the map draws, so both flags go
            // up.
            this.IsRebuildRecommended = true;
            this.IsMapRefreshRequired = true;
        }
    }
    /// <summary>
    /// Built fresh from every enum member on each read, so a new palette member appears in the list
    /// without edits here.
    /// </summary>
    public List<Enums.SectorColourPalette> SectorColourPalettes => Enum.GetValues<Enums.SectorColourPalette>().ToList();
    public Enums.SectorColourPalette SectorColourPalette
    {
        get => this.sectorColourPaletteBackingField;
        set
        {
            if (!this.SetProperty(ref this.sectorColourPaletteBackingField, value))
            {
                return;
            }
            this.IsRebuildRecommended = true;
            this.IsMapRefreshRequired = true;
        }
    }
    public bool SectorHighlighting
    {
        get => this.sectorHighlightingBackingField;
        set
        {
            if (!this.SetProperty(ref this.sectorHighlightingBackingField, value))
            {
                return;
            }
            this.IsMapRefreshRequired = true;
        }
    }
    public bool ShowUnfinishedLaps
    {
        get => this.showUnfinishedLapsBackingField;
        set
        {
            if (!this.SetProperty(ref this.showUnfinishedLapsBackingField, value))
            {
                return;
            }

            this.IsRebuildRecommended = true;
            this.IsMapRefreshRequired = true;
        }
    }
    public bool AutoColourLaps
    {
        get => this.autoColourLapsBackingField;
        set
        {
            // Colours are reset only when the value changed and is now true; turning
            // auto-colouring off leaves the existing colours as they are.
            if (!this.SetProperty(ref this.autoColourLapsBackingField, value) || !value)
            {
                return;
            }
            // Reset manual colours.
            IServiceHelper.GetService<ISessionService>().ResetLapColours();
        }
    }
    /// <summary>
    /// Stored only; no refresh flag is raised for this setting.
    /// </summary>
    public bool AutogenerateIdealLapVideo
    {
        get => this.autogenerateIdealLapVideoBackingField;
        set => this.SetProperty(ref this.autogenerateIdealLapVideoBackingField, value);
    }
    public bool ShowLapNameOnMarquee
    {
        get => this.showLapNameOnMarqueeBackingField;
        set
        {
            if (!this.SetProperty(ref this.showLapNameOnMarqueeBackingField, value))
            {
                return;
            }
            // Each of the three video settings raises the same video refresh flag when its value
            // changes.
            this.IsVideoRefreshRequired = true;
        }
    }
    public Enums.MediaPlayerType MediaPlayerType
    {
        get => this.mediaPlayerTypeBackingField;
        set
        {
            if (!this.SetProperty(ref this.mediaPlayerTypeBackingField, value))
            {
                return;
            }
            this.IsVideoRefreshRequired = true;
        }
    }
    public bool UseVideoFrameRecovery
    {
        get => this.useVideoFrameRecoveryBackingField;
        set
        {
            if (!this.SetProperty(ref this.useVideoFrameRecoveryBackingField, value))
            {
                return;
            }
            this.IsVideoRefreshRequired = true;
        }
    }
    /// <summary>
    /// Stored without raising any recommendation flag.
    /// </summary>
    public bool IsLapsMode
    {
        get => this.isLapsModeBackingField;
        set => this.SetProperty(ref this.isLapsModeBackingField, value);
    }
    public Enums.GraphMode GraphMode
    {
        get => this.graphModeBackingField;
        set
        {
            if (!this.SetProperty(ref this.graphModeBackingField, value))
            {
                return;
            }
            // A graph mode change raises only the lap realignment flag, not the chart refresh
            // flag.
            this.IsLapRealignmentRequested = true;
        }
    }
    public Enums.GraphLineStyle GraphLineStyle
    {
        get => this.graphLineStyleBackingField;
        // Stored without raising any recommendation flag.
        set => this.SetProperty(ref this.graphLineStyleBackingField, value);
    }
    public int AccelerationSmoothing
    {
        get => this.accelerationSmoothingBackingField;
        set
        {
            if (!this.SetProperty(ref this.accelerationSmoothingBackingField, value))
            {
                return;
            }
            // Smoothing changes what the charts show, so it uses the same chart refresh flag as
            // the unit settings.
            this.IsChartRefreshRequiredBackingField = true;
        }
    }
    public string AnthropicApiKey
    {
        get => this.anthropicApiKeyBackingField;
        // A null from a binding or loader is stored as an empty string, so the property always
        // holds a non-null string.
        set => this.SetProperty(ref this.anthropicApiKeyBackingField, value ?? string.Empty);
    }

    // Provide binding lists.
    public List<Enums.MapProviderType> MapProviders => [Enums.MapProviderType.None, Enums.MapProviderType.Google, Enums.MapProviderType.Azure];
    /// <summary>
    /// Any change of provider, including to None from the list above, raises the map refresh flag.
    /// </summary>
    public Enums.MapProviderType MapProvider
    {
        get => this.mapProviderBackingField;
        set
        {
            if (!this.SetProperty(ref this.mapProviderBackingField, value))
            {
                return;
            }
            this.IsMapRefreshRequired = true;
        }
    }
    /// <summary>
    /// None and Custom are filtered out of the bound list, so the user can only pick among the
    /// remaining cursor types.
    /// </summary>
    public List<Enums.MapCursorType> MapCursorTypes => Enum.GetValues<Enums.MapCursorType>().Where(x => (x is not Enums.MapCursorType.None) && (x is not Enums.MapCursorType.Custom)).ToList();
    public Enums.MapCursorType MapCursorType
    {
        get => this.mapCursorTypeBackingField;
        set
        {
            if (!this.SetProperty(ref this.mapCursorTypeBackingField, value))
            {
                return;
            }
            this.IsMapRefreshRequired = true;
        }
    }
    public bool AlwaysShowTrackOutline
    {
        get => this.alwaysShowTrackOutlineBackingField;
        set
        {
            if (!this.SetProperty(ref this.alwaysShowTrackOutlineBackingField, value))
            {
                return;
            }
            // Showing or hiding the track outline changes the map drawing, so only the map refresh
            // flag is raised.
            this.IsMapRefreshRequired = true;
        }
    }
    #endregion
}
