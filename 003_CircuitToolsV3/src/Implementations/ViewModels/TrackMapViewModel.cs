/*
 * Backs a track map panel by wrapping a map model and a map view model and exposing lap data,
 * sector selection and map options. The option properties read and write the general settings
 * model directly rather than keeping their own fields. Changing sector highlighting, the palette
 * or the map provider broadcasts a ResetViewMessage on the default weak-reference messenger so
 * listeners redraw. When the map raises Loaded, a FlagMessage is sent carrying true the first time
 * and false after that.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.MapsLibrary.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CircuitToolsV3.Implementations.ViewModels
{
    internal class TrackMapViewModel : ObservableRecipient, IMapViewModel
    {
        private readonly IGeneralSettingsModel iGeneralSettingsModel;
        /// <summary>
        /// Cleared after the first map Loaded event, so only that first FlagMessage carries true.
        /// </summary>
        private bool initialLoad = true;
        /// <summary>
        /// Guards only reads and replacements of the LapData reference. Adding or removing items in
        /// the BindingList is not covered.
        /// </summary>
        private readonly object lapDataLock = new object();

        public TrackMapViewModel(IMapModel mapModel, Melmevo.MapsLibrary.Win.ViewModels.MapViewModel mapViewModel, IGeneralSettingsModel iGeneralSettingsModel)
        {
            this.iGeneralSettingsModel = iGeneralSettingsModel;
            ShowMap = true;

            this.MapModel = mapModel;
            this.Map = mapViewModel;

            // Subscribed before registering for messages, so the first-load flag is sent even if
            // the map loads early.
            this.Map.Loaded += this.MapOnLoaded;
            this.Messenger.RegisterAll(this);
        }

        /// <summary>
        /// Resolved from the IoC container on every read. GetRequiredService throws if no
        /// ISettingsViewModel is registered.
        /// </summary>
        public List<SectorColourPalette> SectorColourPalettes =>
            Ioc.Default.GetRequiredService<ISettingsViewModel>().SectorColourPalettes;

        public List<MapProviderType> MapProviders =>
            Ioc.Default.GetRequiredService<ISettingsViewModel>().MapProviders;

        private bool showMapBackingField;
        public bool ShowMap
        {
            get => showMapBackingField;
            set => SetProperty(ref showMapBackingField, value);
        }

        public IMapModel MapModel { get; }
        public Melmevo.MapsLibrary.Win.ViewModels.MapViewModel Map { get; }

        private BindingList<IMapDataViewModel> lapDataBackingField = new BindingList<IMapDataViewModel>();

        /// <summary>
        /// Each entry pairs a lap model with its view model.
        /// </summary>
        public List<(ILapModel Model, ILapViewModel ViewModel)> LapModels { get; set; } = new List<(ILapModel Model, ILapViewModel ViewModel)>();

        public BindingList<IMapDataViewModel> LapData
        {
            get
            {
                lock (lapDataLock)
                {
                    return lapDataBackingField;
                }
            }
            set
            {
                lock (lapDataLock)
                {
                    // SetProperty swaps the reference and raises PropertyChanged while the lock is
                    // still held.
                    SetProperty(ref lapDataBackingField, value);
                }
            }
        }

        public List<MapDataPoint> StartFinish { get; set; } = new List<MapDataPoint>();

        public MapDataPoint? PitEntry { get; set; }

        public MapDataPoint? PitExit { get; set; }

        private int? selectedSectorBackingField;
        public int? SelectedSector
        {
            get => selectedSectorBackingField;
            set => SetProperty(ref selectedSectorBackingField, value);
        }

        public Dictionary<int, (int StartPoint, int FinishPoint)> SectorIndexes { get; set; } =
            new Dictionary<int, (int StartPoint, int FinishPoint)>();

        /// <summary>
        /// PropertyChanged is raised on every set, even when the value equals the stored setting,
        /// so bound controls re-read it.
        /// </summary>
        public bool CenterOnVehicle
        {
            get => this.iGeneralSettingsModel.CentreOnVehicle;
            set
            {
                if (this.iGeneralSettingsModel.CentreOnVehicle != value)
                {
                    this.iGeneralSettingsModel.CentreOnVehicle = value;
                }
                OnPropertyChanged(nameof(CenterOnVehicle));
            }
        }

        public bool SectorHighlighting
        {
            get => this.iGeneralSettingsModel.SectorHighlighting;
            set
            {
                if (this.iGeneralSettingsModel.SectorHighlighting != value)
                {
                    this.iGeneralSettingsModel.SectorHighlighting = value;
                    // Sent only when the value actually changed; setting the same value just
                    // raises PropertyChanged.
                    WeakReferenceMessenger.Default.Send(ResetViewMessage.Create());
                }

                OnPropertyChanged(nameof(SectorHighlighting));
            }
        }

        public SectorColourPalette SectorColourPalette
        {
            get => this.iGeneralSettingsModel.SectorColourPalette;
            set
            {
                if (this.iGeneralSettingsModel.SectorColourPalette != value)
                {
                    this.iGeneralSettingsModel.SectorColourPalette = value;
                    WeakReferenceMessenger.Default.Send(ResetViewMessage.Create());
                }
                OnPropertyChanged(nameof(SectorColourPalette));
            }
        }

        public MapProviderType MapProvider
        {
            get => this.iGeneralSettingsModel.MapProvider;
            set
            {
                if (this.iGeneralSettingsModel.MapProvider != value)
                {
                    this.iGeneralSettingsModel.MapProvider = value;
                    WeakReferenceMessenger.Default.Send(ResetViewMessage.Create());
                }
                OnPropertyChanged(nameof(MapProvider));
            }
        }

        /// <summary>
        /// Unlike the sector and provider options, a cursor change sends no ResetViewMessage.
        /// </summary>
        public MapCursorType MapCursorType
        {
            get => this.iGeneralSettingsModel.MapCursorType;
            set
            {
                if (this.iGeneralSettingsModel.MapCursorType != value)
                {
                    this.iGeneralSettingsModel.MapCursorType = value;
                }
                OnPropertyChanged(nameof(MapCursorType));
            }
        }

        /// <summary>
        /// Always false, but re-announced whenever SelectedSector changes so bindings re-evaluate
        /// it.
        /// </summary>
        public bool ShowContextualInfo => false;

        private bool showSettingsBackingField = false;
        public bool ShowSettings
        {
            get => showSettingsBackingField;
            set => SetProperty(ref showSettingsBackingField, value);
        }

        /// <summary>
        /// SetProperty and the OnPropertyChanged(string) overload both route through this override,
        /// so SelectedSector changes made either way also notify ShowContextualInfo.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName == nameof(SelectedSector))
            {
                OnPropertyChanged(nameof(ShowContextualInfo));
            }
        }

        private void MapOnLoaded(object sender, EventArgs eventArgs)
        {
            // Sent on the default messenger rather than this recipient's Messenger property.
            WeakReferenceMessenger.Default.Send(FlagMessage.Create(initialLoad));
            initialLoad = false;
        }
    }
}
