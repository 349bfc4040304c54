/*
 * Holds the application's user preferences. Newtonsoft.Json is used in opt-in mode, so only
 * properties marked JsonProperty are saved and restored; unmarked ones such as SessionMode and the
 * session settings lists last only while the process runs. Most preferences are plain
 * auto-properties with no change notification, while some go through SetProperty so bindings
 * update. A few setters also act on the rest of the application on a real change: the gate width
 * updates SplitPoint's shared default, and the Vmax column, graph line style, sector highlighting
 * and theme each send a message through IServiceHelper. Because these are setters, they also run
 * when saved settings are deserialised.
 */
using System.ComponentModel;
using System.Windows;
using CircuitToolsV3.Implementations.Attributes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Models;

[JsonObject(MemberSerialization.OptIn)]
public class GeneralSettingsModel : ObservableObject, IGeneralSettingsModel
{
	[JsonProperty]
	public DistanceUnit DistanceUnits { get; set; }

	[JsonProperty]
	public SpeedUnit SpeedUnits { get; set; } = SpeedUnit.Kmh;

	[JsonProperty]
	public AccelerationUnit AccelerationUnits { get; set; } = AccelerationUnit.KmhPerSec;

	[JsonProperty]
	public UiCulture Culture { get; set; } = UiCulture.English;

	[JsonProperty]
	public bool ShowShortLaps
	{
		get => showShortLapsBackingField;
		set => SetProperty(ref showShortLapsBackingField, value);
	}

	[JsonProperty]
	public bool ShowIncompleteLaps
	{
		get => showIncompleteLapsBackingField;
		set => SetProperty(ref showIncompleteLapsBackingField, value);
	}

	[JsonProperty]
	public SectorColourPalette SectorColourPalette { get; set; } = SectorColourPalette.Vibrant;

	[JsonProperty]
	public SectorTimeFormat SectorTimeFormat { get; set; } = SectorTimeFormat.SectorToSector;

	[JsonProperty]
	public SectorGenerationMode SectorGenerationMode { get; set; } = SectorGenerationMode.Equal;

	[JsonProperty]
	public GraphMode GraphMode { get; set; } = GraphMode.Distance;

	[JsonProperty]
	public int NumberOfSectors { get; set; }

	[JsonProperty]
	public double GateWidthMetres
	{
		get => gateWidthMetresBackingField;
		set
		{
			// SplitPoint.DefaultGateWidth is static and is written only on a real change.
			// Assigning the current width again, including the initial 0, leaves it untouched.
			var set = SetProperty(ref gateWidthMetresBackingField, value);
			if (set)
			{
				SplitPoint.DefaultGateWidth = GateWidthMetres;
			}
		}
	}

	[JsonProperty]
	public FontSize FontSize { get; set; } = FontSize.Medium;

	[JsonProperty]
	public uint AccelerationSmoothing { get; set; } = 5;

	[JsonProperty]
	public bool ShowCornerMarkers { get; set; } = true;

	[JsonProperty]
	public bool UseGraphSmoothingForCornerDetection { get; set; } = true;

	[JsonProperty]
	public bool FlipBrakingColours { get; set; }

	[JsonProperty]
	public bool FlipCorneringColours { get; set; }

	[JsonProperty]
	public bool FrictionCircleShowTarget { get; set; } = true;

	[JsonProperty]
	public bool FrictionCircleShowSession { get; set; } = true;

	[JsonProperty]
	public bool InsightsBrakingExpanded { get; set; } = true;

	[JsonProperty]
	public bool InsightsTurnInExpanded { get; set; } = true;

	[JsonProperty]
	public bool InsightsBottomPaneExpanded { get; set; } = true;

	[JsonProperty]
	public bool InsightsShowFrictionCircle { get; set; } = true;

	[JsonProperty]
	public FrictionCircleCursorStyle FrictionCircleCursorStyle { get; set; } = FrictionCircleCursorStyle.SimpleBall;

	[JsonProperty]
	public SessionHullAlgorithm SessionHullAlgorithm { get; set; } = SessionHullAlgorithm.GridConcavity;

	[JsonProperty]
	public double SessionHullCellSize { get; set; } = 1.0;

	[JsonProperty]
	public int SessionHullDilateRadius { get; set; } = 0;

	[JsonProperty]
	public CornerLabelDisplay CornerLabelDisplay { get; set; } = CornerLabelDisplay.None;

	[JsonProperty]
	public bool AutoPlayVideoPreview { get; set; } = true;

	[JsonProperty]
	public bool AutogenerateIdealLap { get; set; } = true;

	[JsonProperty]
	public bool VideoDisplayTextEnabled
	{
		get => videoDisplayTextEnabledBackingField;
		set => SetProperty(ref videoDisplayTextEnabledBackingField, value);
	}

	/// <summary>
	/// This is not marked JsonProperty, so it starts as false in every new instance and is never
	/// saved. UseVideoFrameRecovery, SessionMode and SuppressMathsChannelGeneration behave the same
	/// way.
	/// </summary>
	public bool ShowLapNameOnMarquee
	{
		get => showLapNameOnMarqueeBackingField;
		set => SetProperty(ref showLapNameOnMarqueeBackingField, value);
	}

	[JsonProperty]
	public MediaPlayerType MediaPlayerType
	{
		get => mediaPlayerTypeBackingField;
		set => SetProperty(ref mediaPlayerTypeBackingField, value);
	}

	public bool UseVideoFrameRecovery
	{
		get => useVideoFrameRecoveryBackingField;
		set => SetProperty(ref useVideoFrameRecoveryBackingField, value);
	}

	[JsonProperty]
	public bool ShowVmaxColumn
	{
		get => showVmaxColumnBackingField;
		set
		{
			var set = SetProperty(ref showVmaxColumnBackingField, value);
			if (set)
			{
				// The flag is sent as a Visibility: true sends Visible and false sends Collapsed.
				// It is sent only when the stored value changes.
				var message = VisibilityChangedMessage.Create(value ? Visibility.Visible : Visibility.Collapsed);
				IServiceHelper.Send(message);
			}
		}
	}

	[JsonProperty]
	public GraphLineStyle GraphLineStyle
	{
		get => graphLineStyleBackingField;
		set
		{
			var set = SetProperty(ref graphLineStyleBackingField, value);
			if (set)
			{
				// The message carries no value, only the fact that the line style changed.
				var message = ApplyChangesMessage.Create();
				IServiceHelper.Send(message);
			}
		}
	}

	public SessionMode SessionMode
	{
		get => sessionModeBackingField;
		set => SetProperty(ref sessionModeBackingField, value);
	}

	[JsonProperty]
	public bool CentreOnVehicle { get; set; }

	[JsonProperty]
	public MapProviderType MapProvider
	{
		get => mapProviderBackingField;
		set
		{
			if (value == MapProviderType.Bing)
			{
				// Bing is no longer supported, revert to Azure
				value = MapProviderType.Azure;
			}

			// The substitution happens before SetProperty, so a saved Bing value loads as Azure
			// and the field never holds Bing.
			SetProperty(ref mapProviderBackingField, value);
		}
	}

	[JsonProperty]
	public MapCursorType MapCursorType { get; set; }

	[JsonProperty]
	public bool AlwaysShowTrackOutline { get; set; }

	[JsonProperty]
	public bool SectorHighlighting
	{
		get => sectorHighlightingBackingField;
		set
		{
			var set = SetProperty(ref sectorHighlightingBackingField, value);
			if (set)
			{
				// The new on/off value travels with the message, and the message is sent only when
				// it differs from the stored one.
				var message = NullableBoolChangedMessage.Create(value);
				IServiceHelper.Send(message);
			}
		}
	}

	[JsonProperty]
	public bool ShowMapAerialImage { get; set; }

	[JsonProperty]
	public bool ShowMapScale { get; set; } = true;

	[JsonProperty]
	public string? LastRemovableDrivePath { get; set; }

	[JsonProperty]
	public string? LastFileTransferDestinationPath { get; set; }

	[JsonProperty]
	public bool CheckForUpdatesAutomatically { get; set; }

	[JsonProperty]
	public bool UseLegacyAutoUpdate { get; set; }

	[JsonProperty]
	public WindowState LastWindowState { get; set; }

	[JsonProperty]
	public WindowStartupLocation LastStartupLocation { get; set; }

	[JsonProperty]
	public double LastTop { get; set; }

	[JsonProperty]
	public double LastLeft { get; set; }

	[JsonProperty]
	public double LastWidth { get; set; }

	[JsonProperty]
	public double LastHeight { get; set; }

	[JsonProperty]
	public string? AutoUpdateStatus { get; set; }

	[JsonProperty]
	public int DecimalPlaces
	{
		get => decimalPlacesBackingField;
		set => SetProperty(ref decimalPlacesBackingField, value);
	}

	[ExcludeFromReset]
	public bool SettingsLoaded { get; set; }

	/// <summary>
	/// Neither session settings list is serialised. Both start empty for each instance and are
	/// filled at run time.
	/// </summary>
	public List<ISessionSettingsModel> SessionSettings { get; set; } = [];

	public List<ISessionSettingsModel> ActiveSessionSettings { get; set; } = [];

	[JsonProperty]
	public string? LastReleaseNotesVersion { get; set; }

	/// <summary>
	/// This starts at 0, unlike ChannelSettingsModel's 1, until it is assigned or loaded from JSON.
	/// </summary>
	[JsonProperty]
	public int SettingsFormatVersion { get; set; }

	[JsonProperty]
	public string LastOpenDirectory { get; set; } = string.Empty;

	/// <summary>
	/// The sort column is stored as a property name string. The nameof default follows a rename of
	/// ISessionModel.TimestampString, and together with SortDirection the default order is by that
	/// timestamp, descending.
	/// </summary>
	[JsonProperty]
	public string SortPropertyName { get; set; } = "TimestampString";

	[JsonProperty]
	public ListSortDirection SortDirection { get; set; } = ListSortDirection.Descending;

	public bool SuppressMathsChannelGeneration
	{
		get => suppressMathsChannelsGenerationBackingField;
		set => SetProperty(ref suppressMathsChannelsGenerationBackingField, value);
	}

	[JsonProperty]
	public string SerializedContainers { get; set; } = string.Empty;

	[JsonProperty]
	public string ViewState { get; set; } = string.Empty;

	[ExcludeFromReset]
	public bool IsInTestMode { get; set; }

	/// <summary>
	/// These are backing fields for the notifying properties. Those without an initializer start at
	/// their type's default, so GateWidthMetres and DecimalPlaces begin at 0 and the bools at
	/// false.
	/// </summary>
	private bool suppressMathsChannelsGenerationBackingField;
	private bool sectorHighlightingBackingField;
	private bool videoDisplayTextEnabledBackingField;
	private bool showLapNameOnMarqueeBackingField;
	private GraphLineStyle graphLineStyleBackingField;
	private bool showVmaxColumnBackingField;
	private bool showShortLapsBackingField;
	private bool showIncompleteLapsBackingField;
	private MediaPlayerType mediaPlayerTypeBackingField;
	private bool useVideoFrameRecoveryBackingField;
	private double gateWidthMetresBackingField;
	private int decimalPlacesBackingField;
	private AppTheme themeBackingField;
	private SessionMode sessionModeBackingField;
	private MapProviderType mapProviderBackingField;

	[JsonProperty]
	public AppTheme Theme
	{
		get => themeBackingField;
		set
		{
			bool themeChanged = SetProperty(ref themeBackingField, value);
			if (themeChanged)
			{
				// ThemeChangedEvent carries no value and is sent only when the theme actually
				// changes.
				var message = ThemeChangedMessage.Create();
				IServiceHelper.Send(message);
			}
		}
	}

	[JsonProperty]
	public double CoachBrakingForceTarget { get; set; } = 3.0;

	[JsonProperty]
	public double CoachBrakingConsistencyTarget { get; set; } = 2.5;

	[JsonProperty]
	public double CoachTurnInGripTarget { get; set; } = 80.0;

	/// <summary>
	/// This is marked JsonProperty, so it is saved with the other settings. It starts as an empty
	/// string although its type allows null.
	/// </summary>
	[JsonProperty]
	public string? AnthropicApiKey { get; set; } = string.Empty;
}
