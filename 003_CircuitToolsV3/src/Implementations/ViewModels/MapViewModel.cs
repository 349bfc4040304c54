/*
 * Backs the lap map. It holds the lap traces, start-finish and pit points, sector index ranges and
 * edited sector splits, and it exposes map display settings that are read from and written to the
 * injected general settings model. When the map control finishes loading, it asks for lap data by
 * message and refreshes map visibility. Setting changes that affect drawing are broadcast with
 * GeneralSettingChangedMessage, and the corner label choice is also mirrored to the main view
 * model. Changes to SelectedSector or IsEditingSectors, caught in the OnPropertyChanged override,
 * rebuild or clear the sector editor context panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.MapsLibrary.Model;
using Melmevo.MapsLibrary.Win.ViewModels;
using CircuitToolsV3.Interfaces;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.ViewModels
{
	internal class MapViewModel : ObservableRecipient, IMapViewModel
	{
		private readonly object lapDataLock = new object();
		/// <summary>
		/// True only until the first Loaded event, so the first lap data request can be told apart
		/// from later ones.
		/// </summary>
		private bool initialLoad = true;
		public List<(ILapModel, ILapViewModel)> LapModels { get; set; } = new List<(ILapModel, ILapViewModel)>();
		private BindingList<IMapDataViewModel> lapDataBackingField = new BindingList<IMapDataViewModel>();
		public List<MapDataPoint> StartFinish { get; set; } = new List<MapDataPoint>();
		public Dictionary<int, (int startIndex, int endIndex)> SectorIndexes { get; set; } = new();
		/// <summary>
		/// Looked up from the settings view model on every read; not cached.
		/// </summary>
		public List<SectorColourPalette> SectorColourPalettes => IServiceHelper.GetService<ISettingsViewModel>().SectorColourPalettes;
		public List<MapProviderType> MapProviders => IServiceHelper.GetService<ISettingsViewModel>().MapProviders;

		/// <summary>
		/// Computed on every read and raises no notification by itself, so UpdateMapVisibility must
		/// be called when the sessions change.
		/// </summary>
		public Boolean ShowMap => IServiceHelper.GetService<ISessionsModel>().SessionModels.Count > 0;

		public IMapModel MapModel { get; }

		public MapViewModel(IMapModel mapModel, Melmevo.MapsLibrary.Win.ViewModels.MapViewModel mapViewModel, IGeneralSettingsModel iGeneralSettingsModel) 
		{
			this.iGeneralSettingsModel = iGeneralSettingsModel;
			MapModel = mapModel;
			Map = mapViewModel;
			// Lap data is requested on every Loaded event, including reloads, not only the first.
			Map.Loaded += MapLoaded;
			Messenger.RegisterAll(this);
		}

		private void MapLoaded(object sender, EventArgs eventArgs)
		{
			// Sends true on the first load and false afterwards.
			IServiceHelper.Send(FlagChangedMessage.Create(initialLoad));
			initialLoad = false;
			UpdateMapVisibility();
		}

		public Melmevo.MapsLibrary.Win.ViewModels.MapViewModel Map { get; }

		public BindingList<IMapDataViewModel> LapData
		{
			get
			{
				// The lock serialises reading and replacing the list reference.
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

		private int? selectedSectorBackingField = null;
		public int? SelectedSector
		{
			get => selectedSectorBackingField;
			set
			{
				SetProperty(ref selectedSectorBackingField, value);
			}
		}


		public Boolean CenterOnVehicle
		{
			get
			{
				return iGeneralSettingsModel.CentreOnVehicle;
			}

			// Writes only on a real change and sends no settings message, but it always raises the
			// notification so bindings reread the stored value.
			set
			{
				if (iGeneralSettingsModel.CentreOnVehicle != value)
				{
					iGeneralSettingsModel.CentreOnVehicle = value;
				}
				OnPropertyChanged(nameof(CenterOnVehicle));
			}
		}

		public Boolean SectorHighlighting
		{
			get 
			{
				return iGeneralSettingsModel.SectorHighlighting;
			}

			set
			{
				// A real change is written and broadcast so listeners redraw; the notification is
				// raised even when nothing changed.
				if (iGeneralSettingsModel.SectorHighlighting != value) 
				{
					iGeneralSettingsModel.SectorHighlighting = value;
					IServiceHelper.Send(ToggleRequestMessage.Create());
				}
				OnPropertyChanged(nameof(SectorHighlighting));
			}
		}

		public List<CornerLabelDisplay> CornerLabelDisplays => Enum.GetValues<CornerLabelDisplay>().ToList();

		public CornerLabelDisplay CornerLabelDisplay
		{
			get
			{
				return iGeneralSettingsModel.CornerLabelDisplay;
			}
			set
			{
				if (iGeneralSettingsModel.CornerLabelDisplay != value)
				{
					iGeneralSettingsModel.CornerLabelDisplay = value;
					IServiceHelper.Send(ToggleRequestMessage.Create());
					// Keeps the main window's corner label selector in step; this only raises a
					// notification there.
					IServiceHelper.GetService<IMainViewModel>().OnCornerLabelDisplayChanged(); 
				}
				OnPropertyChanged(nameof(CornerLabelDisplay));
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
				// Like CenterOnVehicle, this changes the setting without broadcasting a settings
				// message.
				if (iGeneralSettingsModel.MapCursorType != value)
				{
					iGeneralSettingsModel.MapCursorType = value;
				}
				OnPropertyChanged(nameof(MapCursorType));
			}
		}
		private List<MapDataPoint> editedSectorSplitsBackingField = new List<MapDataPoint>();
		public List<MapDataPoint> EditedSectorSplits
		{
			get => editedSectorSplitsBackingField;
			set
			{
				SetProperty(ref editedSectorSplitsBackingField, value);
			}
		}

		private IMapContextInfo mapContextInfoBackingField;
		public IMapContextInfo MapContextInfo
		{
			get => mapContextInfoBackingField;
			set
			{
				SetProperty(ref mapContextInfoBackingField, value);
			}
		}

		private readonly IGeneralSettingsModel iGeneralSettingsModel;

		private bool isEditingSectorsBackingField = false;
		public bool IsEditingSectors
		{
			get => isEditingSectorsBackingField;
			set
			{
				SetProperty(ref isEditingSectorsBackingField, value);
			}
		}

		public Boolean ShowMapContextInfo => MapContextInfo != null;

		private bool showSettingsBackingField = false;
		public bool ShowSettings
		{
			get => showSettingsBackingField;
			set
			{
				SetProperty(ref showSettingsBackingField, value);
			}
		}

		public void OnCornerLabelDisplayChanged()
		{
			OnPropertyChanged(nameof(CornerLabelDisplay));
		}



		/// <summary>
		/// While sectors are being edited, an existing sector editor panel is refreshed in place,
		/// and any other context info is replaced with a new sector editor. When editing ends the
		/// panel is cleared, which also makes ShowMapContextInfo false.
		/// </summary>
		public void UpdateMapContextInfo()
		{
			if (IsEditingSectors)
			{
				if (MapContextInfo is SectorEditorMapContextInfo)
				{
					MapContextInfo.Refresh();
				}
				else
				{
					MapContextInfo = new SectorEditorMapContextInfo();
				}
			}
			else
			{
				MapContextInfo = null;
			}
			OnPropertyChanged(nameof(ShowMapContextInfo));
		}
		public void UpdateMapVisibility()
		{
			OnPropertyChanged(nameof(ShowMap));
		}

		/// <summary>
		/// Runs for every notification this class raises, including those from SetProperty. Setting
		/// MapContextInfo inside UpdateMapContextInfo raises a name that is not in the switch, so
		/// the update does not recurse.
		/// </summary>
		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			switch(e.PropertyName)
			{
				case nameof(SelectedSector):
				case nameof(IsEditingSectors):
					UpdateMapContextInfo();
					break;
			}
		}
	}
}
