/*
 * Adapts a library map view model to this program's settings and messages. Most map options read
 * from and write to IGeneralSettingsModel. Some of them also send a ToggleRequestMessage when
 * their value changes. Each time the map loads it requests map data, flagging whether it is the
 * first load. Changes to the selected sector or the editing mode rebuild the context panel through
 * the OnPropertyChanged override.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core;
using Melmevo.LapTiming.Views;
using Melmevo.MapsLibrary.Model;
using Melmevo.MapsLibrary.Win.ViewModels;
using Melmevo.Utilities;
using Melmevo.Utilities.Win.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Color = Melmevo.DataTypes.Color;

namespace CircuitToolsV3.Implementations.ViewModels;
internal class MapViewModel : ObservableRecipient, IMapViewModel
{
    private readonly IGeneralSettingsModel iGeneralSettingsModel;

    public List<(ILapModel lapModel, ILapViewModel lapViewModel)> LapModels { get; set; } = [];
    public List<MapDataPoint> StartFinish { get; set; } = [];
    public Dictionary<int, (int startIndex, int endIndex)> SectorIndexes { get; set; } = [];

    public MapViewModel(IMapModel mapModel, Melmevo.MapsLibrary.Win.ViewModels.MapViewModel mapViewModel, IGeneralSettingsModel iGeneralSettingsModel)
    {
        this.iGeneralSettingsModel = iGeneralSettingsModel;
        MapModel = mapModel;
        Map = mapViewModel;
        // Subscribing here makes every Loaded event of the map send a data request through
        // Map_Loaded.
        Map.Loaded += Map_Loaded;
        // Registers all IRecipient<> interface message handlers in this type.
        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// Each read fetches the list from the settings view model again; nothing is cached.
    /// </summary>
    public List<SectorColourPalette> SectorColourPalettes => IServiceHelper.GetService<ISettingsViewModel>().SectorColourPalettes;
    public List<MapProviderType> MapProviders => IServiceHelper.GetService<ISettingsViewModel>().MapProviders;
    /// <summary>
    /// The map is shown only when at least one session model exists. UpdateMapVisibility re-raises
    /// this property so bindings pick up changes.
    /// </summary>
    public bool ShowMap => IServiceHelper.GetService<ISessionsModel>().SessionModels.Count > 0;
    public IMapModel MapModel { get; }
    public Melmevo.MapsLibrary.Win.ViewModels.MapViewModel Map { get; }
    private readonly object lapDataLock = new();
    private BindingList<IMapDataViewModel> lapDataBackingField = [];
    public BindingList<IMapDataViewModel> LapData
    {
        get
        {
            // The lock covers only reading and replacing the reference; changes to the list's
            // items are not guarded by it.
            lock (lapDataLock)
            {
                return lapDataBackingField;
            }
        }
        set
        {
            lock (lapDataLock)
            {
                SetProperty(ref lapDataBackingField, value);
            }
        }
    }
    public MapDataPoint? PitEntry { get; set; }
    public MapDataPoint? PitExit { get; set; }
    private int? selectedSectorBackingField;
    public int? SelectedSector { get => selectedSectorBackingField; set => SetProperty(ref selectedSectorBackingField, value); }
    public bool CenterOnVehicle
    {
        get
        {
            return iGeneralSettingsModel.CentreOnVehicle;
        }
        set
        {
            // The settings model is written only on a real change, but the change notification is
            // always raised, even when the value is the same.
            if (iGeneralSettingsModel.CentreOnVehicle != value)
            {
                iGeneralSettingsModel.CentreOnVehicle = value;
            }
            OnPropertyChanged(nameof(CenterOnVehicle));
        }
    }
    public bool SectorHighlighting
    {
        get
        {
            return iGeneralSettingsModel.SectorHighlighting;
        }
        set
        {
            if (iGeneralSettingsModel.SectorHighlighting != value)
            {
                iGeneralSettingsModel.SectorHighlighting = value;
                // A ToggleRequestMessage is sent here, and by the palette and map provider
                // setters, only when the value actually changes. CenterOnVehicle and MapCursorType
                // send none.
                IServiceHelper.Send(ToggleRequestMessage.Create());
            }
            OnPropertyChanged(nameof(SectorHighlighting));
        }
    }
    public SectorColourPalette SectorColourPalette
    {
        get
        {
            return iGeneralSettingsModel.SectorColourPalette;
        }
        set
        {
            if (iGeneralSettingsModel.SectorColourPalette != value)
            {
                iGeneralSettingsModel.SectorColourPalette = value;
                IServiceHelper.Send(ToggleRequestMessage.Create());
            }
            OnPropertyChanged(nameof(SectorColourPalette));
        }
    }
    public MapProviderType MapProvider
    {
        get
        {
            return iGeneralSettingsModel.MapProvider;
        }
        set
        {
            if (iGeneralSettingsModel.MapProvider != value)
            {
                iGeneralSettingsModel.MapProvider = value;
                IServiceHelper.Send(ToggleRequestMessage.Create());
            }
            OnPropertyChanged(nameof(MapProvider));
        }
    }
    public MapCursorType MapCursorType
    {
        get
        {
            return iGeneralSettingsModel.MapCursorType;
        }
        set
        {
            if (iGeneralSettingsModel.MapCursorType != value)
            {
                iGeneralSettingsModel.MapCursorType = value;
            }
            OnPropertyChanged(nameof(MapCursorType));
        }
    }

    private List<MapDataPoint> editedSectorSplitsBackingField = [];
    public List<MapDataPoint> EditedSectorSplits
    {
        get => editedSectorSplitsBackingField;
        set => SetProperty(ref editedSectorSplitsBackingField, value);
    }

    private IMapContextInfo? mapContextInfoBackingField;
    public IMapContextInfo? MapContextInfo
    {
        get => mapContextInfoBackingField;
        set => SetProperty(ref mapContextInfoBackingField, value);
    }

    private bool isEditingSectorsBackingField;
    public bool IsEditingSectors
    {
        get => isEditingSectorsBackingField;
        set => SetProperty(ref isEditingSectorsBackingField, value);
    }

    public bool ShowMapContextInfo => MapContextInfo is not null;
    private bool initialLoad = true;
    private bool showSettingsBackingField;

    /// <summary>
    /// Controls the visibility of the map settings control.
    /// </summary>
    public bool ShowSettings
    {
        get => showSettingsBackingField;
        set => SetProperty(ref showSettingsBackingField, value);
    }

    public void UpdateMapContextInfo()
    {
        // While sectors are being edited, an existing SectorEditorMapContextInfo is refreshed in
        // place rather than replaced. A new one is created only when no sector editor panel is
        // present.
        if (IsEditingSectors)
        {
            if (MapContextInfo is SectorEditorMapContextInfo seci)
            {
                seci.Refresh();
            }
            else
            {
                MapContextInfo = new SectorEditorMapContextInfo();
            }
        }
        else
        {
            // Leaving edit mode removes the panel, which makes ShowMapContextInfo false.
            MapContextInfo = null;
        }
        // ShowMapContextInfo is derived, so it needs its own notification after MapContextInfo
        // changes.
        OnPropertyChanged(nameof(ShowMapContextInfo));
    }

    public void UpdateMapVisibility()
    {
        OnPropertyChanged(nameof(ShowMap));
    }

    private void Map_Loaded(object? sender, EventArgs eventArgs)
    {
        // Request the map data, flagging whether this is the initial load.
        IServiceHelper.Send(FlagChangedMessage.Create(initialLoad));
        initialLoad = false;
        UpdateMapVisibility();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Setting MapContextInfo inside UpdateMapContextInfo passes through here too. It matches
        // no case, so it does not recurse.
        switch (e.PropertyName)
        {
            case nameof(SelectedSector):
            case nameof(IsEditingSectors):
                UpdateMapContextInfo();
                break;
        }
    }
}
