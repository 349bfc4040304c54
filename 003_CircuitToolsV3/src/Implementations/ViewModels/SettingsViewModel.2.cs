using System;
using System.Collections.Generic;
using System.Linq;
using Melmevo.Core;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Data;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.DataSource;
using System.Configuration;
using Melmevo.Geodetics;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Implementations.Messages;
using System.IO;

namespace CircuitToolsV3.Implementations.ViewModels
{
    /// <summary>
    /// Setting interface ViewModel implementation.
    /// </summary>
    /// <seealso cref="ObservableObject" />
    /// <seealso cref="CircuitToolsV3.Interfaces.ViewModels.ISettingsViewModel" />
    public class SettingsViewModel : ObservableObject, ISettingsViewModel
    {
        /// <summary>
        /// The culture value back field.
        /// </summary>
        private UiCulture cultureBackingField = UiCulture.Undefined;

        /// <summary>
        /// The is restart recommended back field.
        /// </summary>
        private bool isRestartRecommendedBackingField;

        private bool isRebuildRecommendedBackingField;
        private bool isLapRealignmentRequestedBackingField;

        private bool _isSectorRegenerationRequested;
        /// <summary>
        /// The is chart refresh required back field.
        /// </summary>
        private bool isChartRefreshRequiredBackingField;

        /// <summary>
        /// The is map refresh required back field.
        /// </summary>
        private bool isMapRefreshRequiredBackingField;

        /// <summary>
        /// The is video refresh required back field.
        /// </summary>
        private bool isVideoRefreshRequiredBackingField;

        /// <summary>
        /// The selected section back field.
        /// </summary>
        private SettingSection selectedSectionBackingField;

        /// <summary>
        /// The value of the application font size.
        /// </summary>
        private FontSize applicationFontSizeBackingField;

        /// <summary>
        /// The value of the speed unit.
        /// </summary>
        private SpeedUnit speedUnitBackingField;

        /// <summary>
        /// The value of the distance unit.
        /// </summary>
        private DistanceUnit distanceUnitBackingField;

        /// <summary>
        /// The value of the acceleration unit.
        /// </summary>
        private AccelerationUnit accelerationUnitBackingField;

        /// <summary>
        /// The value of the decimal places.
        /// </summary>
        private int decimalPlacesBackingField = 2;

        /// <summary>
        /// The value of the sector time format.
        /// </summary>
        private SectorTimeFormat sectorTimeFormatBackingField;

        /// <summary>
        /// The value of the show Vmax column.
        /// </summary>
        private bool showVmaxColumnBackingField;

        /// <summary>
        /// The value of the show short lap.
        /// </summary>
        private bool showShortLapsBackingField;

        /// <summary>
        /// The value of show sectors per lap.
        /// </summary>
        private int sectorsPerLapBackingField = 6;

        /// <summary>
        /// The back field of gate width in centimeters.
        /// </summary>
        private double gateWidthBackingField = 40.0;

        /// <summary>
        /// The value of the sector colour palette.
        /// </summary>
        private SectorColourPalette sectorColourPaletteBackingField;

        /// <summary>
        /// The back field describing the sector highlighting.
        /// </summary>
        private bool sectorHighlightingBackingField;

        /// <summary>
        /// The auto colour laps back field.
        /// </summary>
        private bool autoColourLapsBackingField = true;

        /// <summary>
        /// The value of the show unfinished laps.
        /// </summary>
        private bool showUnfinishedLapsBackingField;

        /// <summary>
        /// The autogenerate ideal lap video back field.
        /// </summary>
        private bool autogenerateIdealLapVideoBackingField;

        /// <summary>
        /// The value of the show lap name on marquee.
        /// </summary>
        private bool showLapNameOnMarqueeBackingField;

        /// <summary>
        /// The value of the media player type.
        /// </summary>
        private MediaPlayerType mediaPlayerTypeBackingField;

        /// <summary>
        /// The value of the use video frame recovery.
        /// </summary>
        private bool useVideoFrameRecoveryBackingField;

        private bool saveVideoFramesToFileBackingField;

        /// <summary>
        /// The is laps mode back field.
        /// </summary>
        private bool isLapsModeBackingField;

        /// <summary>
        /// The graph mode back field.
        /// </summary>
        private GraphMode graphModeBackingField = GraphMode.Position;

        /// <summary>
        /// The line style back field.
        /// </summary>
        private GraphLineStyle graphLineStyleBackingField;

        /// <summary>
        /// The acceleration smoothing back field.
        /// </summary>
        private int accelerationSmoothingBackingField = 2;

        /// <summary>
        /// The map background selection based on the specific provider selected.
        /// </summary>
        private MapProviderType mapProviderBackingField;

        /// <summary>
        /// The map cursor selection based on the specific map required for the project.
        /// </summary>
        private MapCursorType mapCursorTypeBackingField;

        /// <summary>
        /// The always show track outline based on the specific function for the project.
        /// </summary>
        private bool alwaysShowTrackOutlineBackingField;

        /// <summary>
        /// Gets a list of setting sections.
        /// </summary>
        public List<SettingSection> Sections
        {
            get
            {
                return Enum.GetValues<SettingSection>().ToList();
            }
        }

        /// <summary>
        /// Gets or sets the selected section.
        /// </summary>
        public SettingSection SelectedSection
        {
            get
            {
                return selectedSectionBackingField;
            }

            set
            {
                SetProperty(ref selectedSectionBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a rebuild is recommended.
        /// </summary>
        /// <value>
        /// <c>true</c> if a rebuild is recommended; otherwise, <c>false</c>.
        /// </value>
        public bool IsRebuildRecommended
        {
            get
            {
                return isRebuildRecommendedBackingField;
            }

            set
            {
                SetProperty(ref isRebuildRecommendedBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a lap realignment is to be performed.
        /// </summary>
        /// <value>
        /// <c>true</c> if a lap realignment is to be performed; otherwise, <c>false</c>.
        /// </value>
        public bool IsLapRealignmentRequested
        {
            get
            {
                return isLapRealignmentRequestedBackingField;
            }

            set
            {
                SetProperty(ref isLapRealignmentRequestedBackingField, value);
            }
        }

        public bool IsSectorRegenerationRequested
        {
            get
            {
                return _isSectorRegenerationRequested;
            }
            set
            {
                SetProperty(ref _isSectorRegenerationRequested, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a restart is recommended.
        /// </summary>
        /// <value>
        /// <c>true</c> if a restart is recommended; otherwise, <c>false</c>.
        /// </value>
        public bool IsRestartRecommended
        {
            get
            {
                return isRestartRecommendedBackingField;
            }

            set
            {
                SetProperty(ref isRestartRecommendedBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a chart refresh is recommended.
        /// </summary>
        /// <value>
        /// <c>true</c> if a chart refresh is recommended; otherwise, <c>false</c>.
        /// </value>
        public bool IsChartRefreshRequiredBackingField
        {
            get
            {
                return isChartRefreshRequiredBackingField;
            }

            set
            {
                SetProperty(ref isChartRefreshRequiredBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a map refresh is recommended.
        /// </summary>
        /// <value>
        /// <c>true</c> if a map refresh is recommended; otherwise, <c>false</c>.
        /// </value>
        public bool IsMapRefreshRequired
        {
            get
            {
                return isMapRefreshRequiredBackingField;
            }

            set
            {
                SetProperty(ref isMapRefreshRequiredBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a video refresh is recommended.
        /// </summary>
        /// <value>
        /// <c>true</c> if a video refresh is recommended; otherwise, <c>false</c>.
        /// </value>
        public bool IsVideoRefreshRequired
        {
            get
            {
                return isVideoRefreshRequiredBackingField;
            }

            set
            {
                SetProperty(ref isVideoRefreshRequiredBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets the application font size.
        /// </summary>
        public double FontSize
        {
            get
            {
                return IServiceHelper.GetService<IMainViewModel>().FontSize;
            }

            set
            {
                IServiceHelper.GetService<IMainViewModel>().FontSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the large application font size.
        /// </summary>
        public double FontSizeLarge
        {
            get
            {
                return IServiceHelper.GetService<IMainViewModel>().FontSizeLarge;
            }

            set
            {
                IServiceHelper.GetService<IMainViewModel>().FontSizeLarge = value;
            }
        }

        /// <summary>
        /// Gets or sets the culture.
        /// </summary>
        /// <value>
        /// The culture value.
        /// </value>
        public UiCulture Culture
        {
            get
            {
                return cultureBackingField;
            }

            set
            {
                var cultureChanged = !(cultureBackingField == UiCulture.Undefined);

                if (SetProperty(ref cultureBackingField, value) && cultureChanged)
                {
                    IsRestartRecommended = true;
                }

                IServiceHelper.Send(UiCultureChangedMessage.Create(value));
            }
        }

        /// <summary>
        /// Gets the culture values.
        /// </summary>
        public List<UiCulture> CultureValues
        {
            get
            {
                return [UiCulture.English, UiCulture.German];
            }
        }

        /// <summary>
        /// Gets or sets the application font size.
        /// </summary>
        public FontSize ApplicationFontSize
        {
            get
            {
                return applicationFontSizeBackingField;
            }
            set
            {
                SetProperty(ref applicationFontSizeBackingField, value);
                FontSize = (int)value;
                IServiceHelper.Send(ClosePanelMessage.Create());
                OnPropertyChanged(nameof(FontSize));
                OnPropertyChanged(nameof(FontSizeLarge));
            }
        }

        /// <summary>
        /// Gets or sets the speed unit.
        /// </summary>
        public SpeedUnit SpeedUnit
        {
            get
            {
                return speedUnitBackingField;
            }

            set
            {
                if (!SetProperty(ref speedUnitBackingField, value))
                {
                    return;
                }

                IsChartRefreshRequiredBackingField = true;
            }
        }

        /// <summary>
        /// Gets or sets the distance unit.
        /// </summary>
        public DistanceUnit DistanceUnit
        {
            get
            {
                return distanceUnitBackingField;
            }

            set
            {
                if (!SetProperty(ref distanceUnitBackingField, value))
                {
                    return;
                }

                IsChartRefreshRequiredBackingField = true;
            }
        }

        /// <summary>
        /// Gets or sets the acceleration unit.
        /// </summary>
        public AccelerationUnit AccelerationUnit
        {
            get
            {
                return accelerationUnitBackingField;
            }

            set
            {
                if (!SetProperty(ref accelerationUnitBackingField, value))
                {
                    return;
                }

                IsChartRefreshRequiredBackingField = true;
            }
        }

        /// <summary>
        /// Gets or sets the decimal places.
        /// </summary>
        public int DecimalPlaces
        {
            get
            {
                return decimalPlacesBackingField;
            }

            set
            {
                if (!SetProperty(ref decimalPlacesBackingField, value))
                {
                    return;
                }

                IsChartRefreshRequiredBackingField = true;
            }
        }

        /// <summary>
        /// Gets or sets the time format for sector times.
        /// </summary>
        public SectorTimeFormat SectorTimeFormat
        {
            get
            {
                return sectorTimeFormatBackingField;
            }

            set
            {
                if (!SetProperty(ref sectorTimeFormatBackingField, value))
                {
                    return;
                }

                IsRebuildRecommended = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show the Vmax column or not.
        /// </summary>
        public bool ShowVmaxColumn
        {
            get
            {
                return showVmaxColumnBackingField;
            }

            set
            {
                if (!SetProperty(ref showVmaxColumnBackingField, value))
                {
                    return;
                }

                IsChartRefreshRequiredBackingField = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show short laps or not.
        /// </summary>
        public bool ShowShortLaps
        {
            get
            {
                return showShortLapsBackingField;
            }

            set
            {
                if (!SetProperty(ref showShortLapsBackingField, value))
                {
                    return;
                }

                IsRebuildRecommended = true;
                IsMapRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets or sets the number of Sectors that each lap is divided into for Analysis Reports.
        /// </summary>
        /// <value>
        /// The value of sectors per lap.
        /// </value>
        public int SectorsPerLap
        {
            get
            {
                return sectorsPerLapBackingField;
            }

            set
            {
                if (!SetProperty(ref sectorsPerLapBackingField, value))
                {
                    return;
                }


                IsSectorRegenerationRequested = true;
            }
        }

        /// <summary>
        /// Gets or sets the gate width in centimeters.
        /// </summary>
        /// <value>
        /// The gate width in centimeters.
        /// </value>
        public double GateWidth
        {
            get
            {
                return gateWidthBackingField;
            }

            set
            {
                if (!SetProperty(ref gateWidthBackingField, value))
                {
                    return;
                }

                IsRebuildRecommended = true;
                IsMapRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets the a list of available sector colour palettes.
        /// </summary>
        public List<SectorColourPalette> SectorColourPalettes
        {
            get
            {
                return Enum.GetValues(typeof(SectorColourPalette)).OfType<SectorColourPalette>().ToList();
            }
        }

        /// <summary>
        /// Gets or sets the sector colour palette.
        /// </summary>
        public SectorColourPalette SectorColourPalette
        {
            get
            {
                return sectorColourPaletteBackingField;
            }

            set
            {
                if (!SetProperty(ref sectorColourPaletteBackingField, value))
                {
                    return;
                }

                IsRebuildRecommended = true;
                IsMapRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether sector highlighting is to be performed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if sector highlighting; otherwise, <c>false</c>.
        /// </value>
        public bool SectorHighlighting
        {
            get
            {
                return sectorHighlightingBackingField;
            }

            set
            {
                if (!SetProperty(ref sectorHighlightingBackingField, value))
                {
                    return;
                }

                IsMapRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show unfinished laps or not.
        /// </summary>
        public bool ShowUnfinishedLaps
        {
            get
            {
                return showUnfinishedLapsBackingField;
            }

            set
            {
                if (!SetProperty(ref showUnfinishedLapsBackingField, value))
                {
                    return;
                }

                IsRebuildRecommended = true;
                IsMapRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether laps are to be auto coloured or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if auto colour laps; otherwise, <c>false</c>.
        /// </value>
        public bool AutoColourLaps
        {
            get
            {
                return autoColourLapsBackingField;
            }

            set
            {
                if (SetProperty(ref autoColourLapsBackingField, value) && value)
                {
                    IServiceHelper.GetService<ISessionService>().ResetLapColours();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to autogenerate ideal lap video or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if autogenerate ideal lap video; otherwise, <c>false</c>.
        /// </value>
        public bool AutogenerateIdealLapVideo
        {
            get
            {
                return autogenerateIdealLapVideoBackingField;
            }

            set
            {
                SetProperty(ref autogenerateIdealLapVideoBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show lap name on marquee or not.
        /// </summary>
        public bool ShowLapNameOnMarquee
        {
            get
            {
                return showLapNameOnMarqueeBackingField;
            }

            set
            {
                if (!SetProperty(ref showLapNameOnMarqueeBackingField, value))
                {
                    return;
                }

                IsVideoRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets or sets the media player type.
        /// </summary>
        public MediaPlayerType MediaPlayerType
        {
            get
            {
                return mediaPlayerTypeBackingField;
            }

            set
            {
                if (!SetProperty(ref mediaPlayerTypeBackingField, value))
                {
                    return;
                }

                IsVideoRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use video frame recovery or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if use video frame recovery; otherwise, <c>false</c>.
        /// </value>
        public bool UseVideoFrameRecovery
        {
            get
            {
                return useVideoFrameRecoveryBackingField;
            }

            set
            {
                if (!SetProperty(ref useVideoFrameRecoveryBackingField, value))
                {
                    return;
                }

                IsVideoRefreshRequired = true;
            }
        }

        public bool SaveVideoFramesToFile
        {
            get
            {
                return saveVideoFramesToFileBackingField;
            }
            set
            {
                if (!SetProperty(ref saveVideoFramesToFileBackingField, value))
                {
                    return;
                }

                IsVideoRefreshRequired = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether mode is laps or not.
        /// </summary>
        public bool IsLapsMode
        {
            get
            {
                return isLapsModeBackingField;
            }

            set
            {
                SetProperty(ref isLapsModeBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets the graph mode.
        /// </summary>
        public GraphMode GraphMode
        {
            get
            {
                return graphModeBackingField;
            }

            set
            {
                if (!SetProperty(ref graphModeBackingField, value))
                {
                    return;
                }

                IsLapRealignmentRequested = true;
            }
        }

        /// <summary>
        /// Gets or sets the graph line style.
        /// </summary>
        public GraphLineStyle GraphLineStyle
        {
            get
            {
                return graphLineStyleBackingField;
            }

            set
            {
                SetProperty(ref graphLineStyleBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets the acceleration smoothing.
        /// </summary>
        public int AccelerationSmoothing
        {
            get
            {
                return accelerationSmoothingBackingField;
            }

            set
            {
                if (!SetProperty(ref accelerationSmoothingBackingField, value))
                {
                    return;
                }

                IsChartRefreshRequiredBackingField = true;
            }
        }

        /// <summary>
        /// Map background selection to be specified by user
        /// </summary>
        public List<MapProviderType> MapProviders
        {
            get
            {
                return [MapProviderType.None, MapProviderType.Google, MapProviderType.Azure];
            }
        }

        public MapProviderType MapProvider
        {
            get
            {
                return mapProviderBackingField;
            }
            set
            {
                if (!SetProperty(ref mapProviderBackingField, value))
                {
                    return;
                }

                IsMapRefreshRequired = true;
            }
        }
        public List<MapCursorType> MapCursorTypes
        {
            get
            {
                return (from cursor in Enum.GetValues<MapCursorType>()
                        where cursor != MapCursorType.CircuitTools &&
                        cursor != MapCursorType.Custom
                        select cursor).ToList();
            }
        }
        public MapCursorType MapCursorType
        {
            get
            {
                return mapCursorTypeBackingField;
            }
            set
            {
                if (!SetProperty(ref mapCursorTypeBackingField, value))
                {
                    return;
                }

                IsMapRefreshRequired = true;
            }
        }
        public bool AlwaysShowTrackOutline
        {
            get
            {
                return alwaysShowTrackOutlineBackingField;
            }
            set
            {
                if (!SetProperty(ref alwaysShowTrackOutlineBackingField, value))
                {
                    return;
                }

                IsMapRefreshRequired = true;
            }
        }
    }
}
