/*
 * Holds the bindable state of one track report: session details, lap statistics text, the track
 * outline, corners, racing-line points with their channel values, and the state of the channel
 * picker and filter. None of these values is computed here. ITrackManagementService fills them in,
 * and this class calls back into it with itself as the argument when the selected lap, the
 * selected channel or the absolute-value mode changes. Font sizes and the corner label mode are
 * not stored here. They are read from and written to IMainViewModel and IGeneralSettingsModel, so
 * every open report shares them.
 */
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CircuitToolsV3.Interfaces.Classes;

namespace CircuitToolsV3.Implementations.ViewModels
{
    /// <summary>
    /// Implements IRecipient for FontSizeChangedMessage so that a change to the shared font sizes
    /// makes this document refresh its own bindings.
    /// </summary>
    internal class TrackReportViewModel : ObservableRecipient, IMainDocumentViewModel, ITrackReportViewModel, IFontSize, IServiceHelper, IRecipient<FontSizeChangedMessage>
    {
        /// <summary>
        /// Unlike the other list fields, this has no initial value, so TrackOutline is null until
        /// it is first assigned.
        /// </summary>
        private List<Point> trackOutlineBackingField;
        private ILapViewModel? selectedLapBackingField;
        private SplitPoint? startFinishBackingField;
        private LibraryChannelModel? selectedChannelModelBackingField;
        private DataFilterBase? searchFilterBackingField;
        private bool isFilterActiveBackingField;
        private bool popupOpenBackingField;
        private bool flipColoursBackingField;
        private bool showRacingLineBackingField;
        private bool useAbsoluteValuesBackingField;
        private string windowTitleBackingField = string.Empty;
        private string trackNameBackingField = string.Empty;
        private string fileNameBackingField = string.Empty;
        private string driverBackingField = string.Empty;
        private string vehicleBackingField = string.Empty;
        private string weatherBackingField = string.Empty;
        private string notesBackingField = string.Empty;
        private string dateBackingField = string.Empty;
        private string bestLapTextBackingField = string.Empty;
        private string bestLapDescriptorBackingField = string.Empty;
        private string idealLapTextBackingField = string.Empty;
        private string idealLapDeltaBackingField = string.Empty;
        private string topSpeedTextBackingField = string.Empty;
        private string topSpeedLocationBackingField = string.Empty;
        private string highestBrakingGTextBackingField = string.Empty;
        private string maxBrakingLocationBackingField = string.Empty;
        private string highestCorneringGTextBackingField = string.Empty;
        private string maxLateralLocationBackingField = string.Empty;
        private string lapCountTextBackingField = string.Empty;
        private string sessionDurationTextBackingField = string.Empty;
        private List<ILapViewModel> availableLapsBackingField = new List<ILapViewModel>();
        private List<TrackMapPoint> racingLineBackingField = new List<TrackMapPoint>();
        private List<double> racingLineValuesBackingField = new List<double>();
        private string racingLineMinTextBackingField = string.Empty;
        private string racingLineMaxTextBackingField = string.Empty;
        private List<TrackReportCorner> cornersBackingField = new List<TrackReportCorner>();
        /// <summary>
        /// Top node of the channel tree that the channel picker binds to. It starts empty and is
        /// replaced wholesale through ChannelsRoot.
        /// </summary>
        private LibraryItemModel channelsRootBackingField = new LibraryItemModel { Name = "root" };

        public TrackReportViewModel()
        {
            // Activating the ObservableRecipient registers this instance's IRecipient interfaces
            // with its messenger. Without this line, Receive would never be called and font-size
            // bindings would go stale.
            IsActive = true;
        }

        public double FontSize
        {
            // The value lives on IMainViewModel. The setter therefore raises no change
            // notification here, and bindings refresh only when Receive handles a
            // FontSizeChangedMessage.
            get => IServiceHelper.GetService<IMainViewModel>().FontSize;
            set => IServiceHelper.GetService<IMainViewModel>().FontSize = value;
        }
        
        public double FontSizeLarge
        {
            get => IServiceHelper.GetService<IMainViewModel>().FontSizeLarge;
            set => IServiceHelper.GetService<IMainViewModel>().FontSizeLarge = value;
        }

        /// <summary>
        /// The message does not say which size changed, so both properties are re-announced and the
        /// getters re-read the shared values.
        /// </summary>
        public void Receive(FontSizeChangedMessage message)
        {
            OnPropertyChanged(nameof(FontSize));
            OnPropertyChanged(nameof(FontSizeLarge));
        }

        /// <summary>
        /// A plain auto-property: assigning a new session raises no change notification, so
        /// anything bound to it will not update.
        /// </summary>
        public ISessionModel? CurrentSession { get; set; }

        public string WindowTitle
        {
            get => windowTitleBackingField;
            set => SetProperty(ref windowTitleBackingField, value);
        }

        public string TrackName
        {
            get => trackNameBackingField;
            set => SetProperty(ref trackNameBackingField, value);
        }

        public string FileName
        {
            get => fileNameBackingField;
            set => SetProperty(ref fileNameBackingField, value);
        }

        //Meta Data
        public string Driver
        {
            get => driverBackingField;
            set => SetProperty(ref driverBackingField, value);
        }

        public string Vehicle
        {
            get => vehicleBackingField;
            set => SetProperty(ref vehicleBackingField, value);
        }

        public string Weather
        {
            get => weatherBackingField;
            set => SetProperty(ref weatherBackingField, value);
        }

        public string Notes
        {
            get => notesBackingField;
            set => SetProperty(ref notesBackingField, value);
        }

        public string Date
        {
            get => dateBackingField;
            set => SetProperty(ref dateBackingField, value);
        }

        //Stats
        public string BestLapText
        {
            get => bestLapTextBackingField;
            set => SetProperty(ref bestLapTextBackingField, value);
        }

        public string BestLapDescriptor
        {
            get => bestLapDescriptorBackingField;
            set => SetProperty(ref bestLapDescriptorBackingField, value);
        }

        public string IdealLapText
        {
            get => idealLapTextBackingField;
            set => SetProperty(ref idealLapTextBackingField, value);
        }

        public string IdealLapDelta
        {
            get => idealLapDeltaBackingField;
            set => SetProperty(ref idealLapDeltaBackingField, value);
        }

        public string TopSpeedText
        {
            get => topSpeedTextBackingField;
            set => SetProperty(ref topSpeedTextBackingField, value);
        }

        public string TopSpeedLocation
        {
            get => topSpeedLocationBackingField;
            set => SetProperty(ref topSpeedLocationBackingField, value);
        }

        public string HighestBrakingGText
        {
            get => highestBrakingGTextBackingField;
            set => SetProperty(ref highestBrakingGTextBackingField, value);
        }

        public string MaxBrakingLocation
        {
            get => maxBrakingLocationBackingField;
            set => SetProperty(ref maxBrakingLocationBackingField, value);
        }

        public string HighestCorneringGText
        {
            get => highestCorneringGTextBackingField;
            set => SetProperty(ref highestCorneringGTextBackingField, value);
        }

        public string MaxLateralLocation
        {
            get => maxLateralLocationBackingField;
            set => SetProperty(ref maxLateralLocationBackingField, value);
        }

        public string LapCountText
        {
            get => lapCountTextBackingField;
            set => SetProperty(ref lapCountTextBackingField, value);
        }

        public string SessionDurationText
        {
            get => sessionDurationTextBackingField;
            set => SetProperty(ref sessionDurationTextBackingField, value);
        }

        public List<Point> TrackOutline
        {
            get => trackOutlineBackingField;
            set => SetProperty(ref trackOutlineBackingField, value);
        }

        public List<ILapViewModel> AvailableLaps
        {
            get => availableLapsBackingField;
            set => SetProperty(ref availableLapsBackingField, value);
        }

        public ILapViewModel? SelectedLap
        {
            get => selectedLapBackingField;
            set
            {
                // SetProperty returns false when the value is unchanged, so reselecting the
                // current lap does no recomputation. Clearing the selection to null raises the
                // change but does not call the service. The field is written before the service
                // call, so the service sees the new SelectedLap when it reads this instance.
                if (!SetProperty(ref selectedLapBackingField, value)) return;
                if (value is null) return;
                IServiceHelper.GetService<ITrackReportService>().OnSelectedLapChanged(this);
            }
        }

        public List<TrackMapPoint> RacingLine
        {
            get => racingLineBackingField;
            set => SetProperty(ref racingLineBackingField, value);
        }

        public List<double> RacingLineValues
        {
            get => racingLineValuesBackingField;
            set => SetProperty(ref racingLineValuesBackingField, value);
        }

        public string RacingLineMinText
        {
            get => racingLineMinTextBackingField;
            set => SetProperty(ref racingLineMinTextBackingField, value);
        }

        public string RacingLineMaxText
        {
            get => racingLineMaxTextBackingField;
            set => SetProperty(ref racingLineMaxTextBackingField, value);
        }

        public List<TrackReportCorner> Corners
        {
            get => cornersBackingField;
            set => SetProperty(ref cornersBackingField, value);
        }

        public SplitPoint? StartFinish
        {
            get => startFinishBackingField;
            set => SetProperty(ref startFinishBackingField, value);
        }

        public LibraryItemModel ChannelsRoot
        {
            get => channelsRootBackingField;
            set => SetProperty(ref channelsRootBackingField, value);
        }

        public LibraryChannelModel SelectedChannelModel
        {
            // The null-forgiving getter returns null until a channel is first chosen, despite the
            // non-nullable property type.
            get => selectedChannelModelBackingField!;
            set
            {
                // An equal value returns early with no recompute. A null value is stored and
                // announced but leaves LastSelectedChannelName holding the previous channel's
                // name.
                if (!SetProperty(ref selectedChannelModelBackingField, value)) return;
                if (value is null) return;
                // The name is recorded before RecomputeRacingLineValues runs, so the service sees
                // the current name if it reads it from this instance.
                LastSelectedChannelName = value.ChannelName;
                IServiceHelper.GetService<ITrackReportService>().RecomputeRacingLineValues(this);
            }
        }

        /// <summary>
        /// Written only by the SelectedChannelModel setter, and only for a non-null channel. It
        /// therefore keeps the last real choice across a reset to null.
        /// </summary>
        public string? LastSelectedChannelName { get; private set; }

        public DataFilterBase? SearchFilter
        {
            get => searchFilterBackingField;
            set => SetProperty(ref searchFilterBackingField, value);
        }

        public bool IsFilterActive
        {
            get => isFilterActiveBackingField;
            set => SetProperty(ref isFilterActiveBackingField, value);
        }

        public bool PopupOpen
        {
            get => popupOpenBackingField;
            set => SetProperty(ref popupOpenBackingField, value);
        }

        /// <summary>
        /// Toggling this or ShowRacingLine only raises a change notification. Neither triggers a
        /// recompute of the racing-line values, unlike UseAbsoluteValues.
        /// </summary>
        public bool FlipColours
        {
            get => flipColoursBackingField;
            set => SetProperty(ref flipColoursBackingField, value);
        }

        public bool ShowRacingLine
        {
            get => showRacingLineBackingField;
            set => SetProperty(ref showRacingLineBackingField, value);
        }

        public bool UseAbsoluteValues
        {
            get => useAbsoluteValuesBackingField;
            set
            {
                // Only an actual change from true to false or back recomputes the racing-line
                // values. Assigning the current value does nothing.
                if (!SetProperty(ref useAbsoluteValuesBackingField, value)) return;
                IServiceHelper.GetService<ITrackReportService>().RecomputeRacingLineValues(this);
            }
        }

        /// <summary>
        /// Builds a new list from every CornerLabelDisplay member on each read, in the enum's
        /// declared order.
        /// </summary>
        public List<CornerLabelDisplay> CornerLabelDisplays => Enum.GetValues<CornerLabelDisplay>().ToList();

        public CornerLabelDisplay CornerLabelDisplay
        {
            // No field backs this property. It reads the shared general settings, so every report
            // shows the same corner label mode.
            get => IServiceHelper.GetService<IGeneralSettingsModel>().CornerLabelDisplay;
            set
            {
                IGeneralSettingsModel generalSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();
                // Returning early on an equal value stops repeated assignments from broadcasting
                // the message and re-notifying the map and main view models.
                if (generalSettingsModel.CornerLabelDisplay == value) return;
                // The setting is written first, so the notification, the message and both direct
                // calls below all read the new mode. In order: this view's binding is refreshed,
                // the CornerLabelDisplayChangedMessage goes to any registered recipients, and then
                // IMapViewModel and IMainViewModel are told directly.
                generalSettingsModel.CornerLabelDisplay = value;
                OnPropertyChanged(nameof(CornerLabelDisplay));
                IServiceHelper.Send(CornerLabelDisplayChangedMessage.Create());
                IServiceHelper.GetService<IMapViewModel>().OnCornerLabelDisplayChanged();
                IServiceHelper.GetService<IMainViewModel>().OnCornerLabelDisplayChanged();
            }
        }
    }
}
