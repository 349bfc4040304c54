/*
 * Holds the main window's shared state as bindable properties: the title with its version suffix,
 * recent files, the progress bar, view layout and visibility flags, font sizes and the corner
 * label choice. Initialize must run once at start-up: it fills in the version suffix and loads the
 * recent file list through the file service, and it is the only place that sets the version. Most
 * properties are plain change-notifying values. ProgressVisible, FontSizeLarge and
 * CornerLabelDisplay are derived, and the last is read from and written to the general settings
 * model, kept in step with the map view model.
 */
using ActiproSoftware.Windows.DocumentManagement;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmevo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace CircuitToolsV3.Implementations.ViewModels
{
	public class MainViewModel : ObservableRecipient, IMainViewModel, IInitializeService, IFontSize
	{
		private ICircuitModel currentCircuitBackingField;
		private ObservableCollection<ICircuitModel> availableCircuitsBackingField;
		/// <summary>
		/// Keeps at most nine recent documents.
		/// </summary>
		private RecentDocumentManager recentFilesManagerBackingField = new RecentDocumentManager()
		{
			MaxDocumentCount = 9,
		};
		/// <summary>
		/// Stays empty until Initialize runs; it begins with a space so it can be appended straight
		/// onto the title.
		/// </summary>
		private string applicationVersion = string.Empty;
		public void Initialize()
		{
			currentCircuitBackingField = null;
			// GetEntryAssembly returns null when the process has no managed entry point; the
			// version suffix then stays empty.
			var version = System.Reflection.Assembly.GetEntryAssembly();
			if (version != null)
			{
				var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(version.Location);
				applicationVersion = $" {fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}";
			}

			IFileService fileService = IServiceHelper.GetService<IFileService>();
			var recentFileHistory = fileService.LoadRecentFiles();
			// Nothing saved yet, so the manager keeps its empty default list.
			if (string.IsNullOrEmpty(recentFileHistory))
			{
				return;
			}

			try
			{
				RecentFilesManager.Deserialize(recentFileHistory);
			}
			catch (Exception ex)
			{
				// A saved history that fails to load is logged and then deleted, so the same
				// failure is not hit on the next start.
				RLLogger.GetLogger().LogException(ex, false);

				// A failed delete is only logged, so it does not escape Initialize.
				try
				{
					fileService.DeleteRecentFiles();
				}
				catch(Exception ex2)
				{
					RLLogger.GetLogger().LogException(ex2, false);
				}
			}
		}
		public Dictionary<string, bool> ViewState { get; set; } = new Dictionary<string, bool>();
		private Dictionary<Enums.Views, bool> preFullScreenViewStateBackingField = new Dictionary<Enums.Views, bool>();
		public Dictionary<Enums.Views, bool> PreFullScreenViewState
		{
			get => preFullScreenViewStateBackingField;
			set
			{
				SetProperty(ref preFullScreenViewStateBackingField, value);
			}
		}
		public string ApplicationTitle
		{
			get
			{
				// No change notification is raised for this, so a binding read before Initialize
				// shows the title without the version.
				return Resources.Application_Title + applicationVersion;
			}
		}
		private double fontSizeBackingField;
		public double FontSize
		{
			get => fontSizeBackingField;
			set
			{
				SetProperty(ref fontSizeBackingField, value);
				OnPropertyChanged(nameof(FontSizeLarge));
			}
		}
		/// <summary>
		/// Has no storage of its own and is always one point above FontSize; setting it to 15
		/// stores 14 in FontSize's field.
		/// </summary>
		public double FontSizeLarge
		{
			get => fontSizeBackingField + 1;
			set
			{
				SetProperty(ref fontSizeBackingField, value - 1);
				OnPropertyChanged(nameof(FontSize));
			}
		}
		public ICircuitModel CurrentCircuit
		{
			get => currentCircuitBackingField;
			set
			{
				SetProperty(ref currentCircuitBackingField, value);
			}
		}

		public ObservableCollection<ICircuitModel> AvailableCircuitLayouts
		{
			get => availableCircuitsBackingField;
			set
			{
				SetProperty(ref availableCircuitsBackingField, value);
			}
		}

		public RecentDocumentManager RecentFilesManager
		{
			get
			{
				return recentFilesManagerBackingField;
			}
			set
			{
				SetProperty(ref recentFilesManagerBackingField, value);
			}
		}

		/// <summary>
		/// Both progress values start at -1 and are equal, so the progress bar starts collapsed.
		/// </summary>
		private int progressMaximumValueBackingField = -1;
		public int ProgressMaximumValue
		{
			get => progressMaximumValueBackingField;
			set
			{
				SetProperty(ref progressMaximumValueBackingField, value);
				// Each setter recomputes visibility, because visibility depends on both values.
				UpdateProgressVisibility();
			}
		}

		private int progressCurrentValueBackingField = -1;
		public int ProgressCurrentValue
		{
			get => progressCurrentValueBackingField;
			set
			{
				SetProperty(ref progressCurrentValueBackingField, value);
				UpdateProgressVisibility();
			}
		}
		private Enums.Views lastViewBackingField = Enums.Views.Reset;
		public Enums.Views LastView
		{
			get => lastViewBackingField;
			set
			{
				SetProperty(ref lastViewBackingField, value);
			}
		}
		private Enums.Views currentViewBackingField = Enums.Views.Reset;
		public Enums.Views CurrentView
		{
			get => currentViewBackingField;
			set
			{
				SetProperty(ref currentViewBackingField, value);
			}
		}
		private bool currentViewIsFullScreenBackingField;
		public bool CurrentViewIsFullScreen
		{
			get => currentViewIsFullScreenBackingField;
			set
			{
				SetProperty(ref currentViewIsFullScreenBackingField, value);
			}
		}
		private bool currentShowBackingField;
		public bool CurrentShow
		{
			get => currentShowBackingField;
			set
			{
				SetProperty(ref currentShowBackingField, value);
			}
		}
		private (double, double, double, double, double, double, double, double) toolWindowsSizesBackingField;
		public (double, double, double, double, double, double, double, double) ToolWindowSizes
		{
			get => toolWindowsSizesBackingField;
			set
			{
				SetProperty(ref toolWindowsSizesBackingField, value);
			}
		}
		private bool toolWindowsSizesSetBackingField;
		public bool ToolWindowSizesSet
		{
			get => toolWindowsSizesSetBackingField;
			set
			{
				SetProperty(ref toolWindowsSizesSetBackingField, value);
			}
		}
		private string progressTextBackingField = String.Empty;
		public string ProgressText
		{
			get => progressTextBackingField;
			set
			{
				SetProperty(ref progressTextBackingField, value);
			}
		}
		private Visibility progressVisibleBackingField = Visibility.Collapsed;
		public Visibility ProgressVisible
		{
			get => progressVisibleBackingField;
			set
			{
				SetProperty(ref progressVisibleBackingField, value);
			}
		}

		private bool displaySessionsViewBackingField = true;
		public bool DisplaySessionsView
		{
			get => displaySessionsViewBackingField;
			set
			{
				SetProperty(ref displaySessionsViewBackingField, value);
			}
		}
		private bool displayGraphViewBackingField = true;
		public bool DisplayGraphView
		{
			get => displayGraphViewBackingField;
			set
			{
				SetProperty(ref displayGraphViewBackingField, value);
			}
		}
		private bool displayVideoViewBackingField = true;
		public bool DisplayVideoView
		{
			get => displayVideoViewBackingField;
			set
			{
				SetProperty(ref displayVideoViewBackingField, value);
			}
		}
		private bool displayMapViewBackingField = true;
		public bool DisplayMapView
		{
			get => displayMapViewBackingField;
			set
			{
				SetProperty(ref displayMapViewBackingField, value);
			}
		}

		/// <summary>
		/// A new list of all enum values is built on every read.
		/// </summary>
		public List<CornerLabelDisplay> CornerLabelDisplays
		{
			get
			{
				return Enum.GetValues<CornerLabelDisplay>().ToList();
			}
		}

		public CornerLabelDisplay CornerLabelDisplay
		{
			get
			{
				return IServiceHelper.GetService<IGeneralSettingsModel>().CornerLabelDisplay;
			}
			// The value lives in the general settings model, which the map view model shares;
			// nothing happens unless the value really changes.
			set
			{
				var generalSettingsModel = IServiceHelper.GetService<IGeneralSettingsModel>();
				if (generalSettingsModel.CornerLabelDisplay != value)
				{
					generalSettingsModel.CornerLabelDisplay = value;
					IServiceHelper.Send(ToggleRequestMessage.Create());
					OnPropertyChanged(nameof(CornerLabelDisplay));
					// This only raises a notification in the map view model; that model's setter
					// calls back OnCornerLabelDisplayChanged here, which also only notifies, so
					// the two never set each other in a loop.
					IServiceHelper.GetService<IMapViewModel>().OnCornerLabelDisplayChanged();
				}
			}
		}
		/// <summary>
		/// Called by the map view model after it changes the shared setting, so this window's
		/// binding rereads the value.
		/// </summary>
		public void OnCornerLabelDisplayChanged()
		{
			OnPropertyChanged(nameof(CornerLabelDisplay));
		}
		private void UpdateProgressVisibility()
		{
			// Visible whenever the two values differ: a maximum of 100 with a current value of 40
			// shows the bar, and a current value of 100 hides it. Setting the maximum before the
			// current value can show the bar briefly.
			ProgressVisible = ProgressMaximumValue == ProgressCurrentValue ? Visibility.Collapsed : Visibility.Visible;
		}

		private bool suspendMainViewKeyPreviewBackingField = false;
		public bool SuspendMainViewKeyPreview
		{
			get => suspendMainViewKeyPreviewBackingField;
			set
			{
				SetProperty(ref suspendMainViewKeyPreviewBackingField, value);
			}
		}
	}
}
