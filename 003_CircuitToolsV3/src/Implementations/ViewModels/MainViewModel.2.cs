/*
 * Supplies the main window's state: the title with the version number, the font sizes, the
 * progress indicator, which tool views are shown, and the circuit layouts. It also keeps the list
 * of recently opened files. Initialize reads the program version and loads the saved recent-file
 * list through IFileService. Progress visibility is worked out again each time the maximum or
 * current value is set.
 */
using ActiproSoftware.Windows.DocumentManagement;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;

namespace CircuitToolsV3.Implementations.ViewModels;

public partial class MainViewModel : ObservableRecipient, IMainViewModel, IInitializeService, Interfaces.IFontSize
{
    #region Fields

    public Dictionary<string, bool> ViewState { get; set; } = [];
    /// <summary>
    /// The recent-file list is capped at nine entries.
    /// </summary>
    private RecentDocumentManager recentFilesManagerBackingField = new() { MaxDocumentCount = 9 };

    /// <summary>
    /// The maximum and current progress values both start at -1. They are therefore equal, which
    /// matches the initial Collapsed visibility.
    /// </summary>
    private int progressMaximumValueBackingField = -1;
    private int progressCurrentValueBackingField = -1;
    private string progressTextBackingField = string.Empty;
    private Visibility progressVisibleBackingField = Visibility.Collapsed;
    private bool displaySessionsViewBackingField = true;
    private bool displayGraphViewBackingField = true;
    private bool displayVideoViewBackingField = true;
    private bool displayMapViewBackingField = true;
    private Dictionary<Enums.Views, bool> preFullScreenViewStateBackingField = [];
    private Enums.Views lastViewBackingField = Enums.Views.Reset;
    private Enums.Views currentViewBackingField = Enums.Views.Reset;
    private string applicationVersion = string.Empty;

    #endregion Fields

    #region Methods

    public void Initialize()
    {
        // Sets the backing field directly, so no change notification is raised for CurrentCircuit.
        currentCircuitBackingField = null;

        var exeAssembly = System.Reflection.Assembly.GetEntryAssembly();
        
        // If there is no entry assembly, the version stays empty and the title carries only the
        // name and the release type.
        if (exeAssembly is not null)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(exeAssembly.Location);
            // The leading space separates it from the title, for example " 3.1.42" built from the
            // major, minor and build parts.
            applicationVersion = $" {versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}";
        }

        // Initialize recent files list.
        var recentFiles = IServiceHelper.GetService<IFileService>().LoadRecentFiles();

        // A missing or empty saved list leaves the manager as constructed; Deserialize is not
        // called.
        if (string.IsNullOrEmpty(recentFiles))
            return;

        RecentFilesManager.Deserialize(recentFiles);
    }

    #endregion Methods

    #region Properties

    /// <summary>
    /// Keyed by view; it is only stored and raised here, and nothing in this class reads it.
    /// </summary>
    public Dictionary<Enums.Views, bool> PreFullScreenViewState { get => preFullScreenViewStateBackingField; set => SetProperty(ref preFullScreenViewStateBackingField, value); }

    public string ApplicationTitle
    {
        get
        {
            return Resources.Application_Title + applicationVersion + " " + Resources.AppReleaseType;
        }
    }

    /// <summary>
    /// FontSize and FontSizeLarge share this one field, so each setter raises the other's change
    /// notification.
    /// </summary>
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

    public double FontSizeLarge
    {
        get
        {
            // Always one point above FontSize; for example, a FontSize of 12 gives 13.
            return fontSizeBackingField + 1;
        }

        set
        {
            // Stores the value minus one, so setting 14 here makes FontSize 13.
            SetProperty(ref fontSizeBackingField, value - 1);
            OnPropertyChanged(nameof(FontSize));
        }
    }

    private ICircuitModel? currentCircuitBackingField;

    public ICircuitModel? CurrentCircuit { get => currentCircuitBackingField; set => SetProperty(ref currentCircuitBackingField, value); }
    private ObservableCollection<ICircuitModel>? availableCircuitsBackingField;

    public ObservableCollection<ICircuitModel>? AvailableCircuitLayouts
    {
        get => availableCircuitsBackingField;
        set => SetProperty(ref availableCircuitsBackingField, value);
    }

    public RecentDocumentManager RecentFilesManager { get => recentFilesManagerBackingField; set => SetProperty(ref recentFilesManagerBackingField, value); }

    /// <summary>
    /// Each setter works out visibility again after storing. Setting the maximum to 100 while the
    /// current value is still -1 already shows the indicator.
    /// </summary>
    public int ProgressMaximumValue { get => progressMaximumValueBackingField; set { SetProperty(ref progressMaximumValueBackingField, value); UpdateProgressVisible(); } }

    public int ProgressCurrentValue { get => progressCurrentValueBackingField; set { SetProperty(ref progressCurrentValueBackingField, value); UpdateProgressVisible(); } }
    public Enums.Views LastView { get => lastViewBackingField; set => SetProperty(ref lastViewBackingField, value); }
    public Enums.Views CurrentView { get => currentViewBackingField; set => SetProperty(ref currentViewBackingField, value); }

    private bool currentViewIsFullScreenBackingField;
    public bool CurrentViewIsFullScreen { get => currentViewIsFullScreenBackingField; set => SetProperty(ref currentViewIsFullScreenBackingField, value); }

    private bool currentShowBackingField;
    public bool CurrentShow { get => currentShowBackingField; set => SetProperty(ref currentShowBackingField, value); }

    /// <summary>
    /// One tuple holds the widths and heights of the tool windows. It is replaced as a whole, which
    /// raises a single change notification.
    /// </summary>
    private (double graphWidth, double graphHeight, double mapWidth, double mapHeight,
             double sessionsWidth, double sessionsHeight, double videoAndGaugesWidth,
             double videoHeight) toolWindowsSizesBackingField;

    public (double graphWidth, double graphHeight, double mapWidth, double mapHeight,
            double sessionsWidth, double sessionsHeight, double videoAndGaugesWidth,
            double videoHeight) ToolWindowSizes
    {
        get => toolWindowsSizesBackingField;
        set => SetProperty(ref toolWindowsSizesBackingField, value);
    }

    private bool toolWindowsSizesSetBackingField;
    public bool ToolWindowSizesSet { get => toolWindowsSizesSetBackingField; set => SetProperty(ref toolWindowsSizesSetBackingField, value); }

    public string ProgressText
    {
        get => progressTextBackingField;
        set
        {
            SetProperty(ref progressTextBackingField, value);
        }
    }

    public Visibility ProgressVisible
    {
        get => progressVisibleBackingField;
        set
        {
            SetProperty(ref progressVisibleBackingField, value);
        }
    }

    public bool DisplaySessionsView
    {
        get => displaySessionsViewBackingField;
        set
        {
            SetProperty(ref displaySessionsViewBackingField, value);
        }
    }

    public bool DisplayGraphView
    {
        get => displayGraphViewBackingField;
        set
        {
            SetProperty(ref displayGraphViewBackingField, value);
        }
    }

    public bool DisplayVideoView
    {
        get => displayVideoViewBackingField;
        set
        {
            SetProperty(ref displayVideoViewBackingField, value);
        }
    }

    public bool DisplayMapView
    {
        get => displayMapViewBackingField;
        set
        {
            SetProperty(ref displayMapViewBackingField, value);
        }
    }

    #endregion Properties

    #region Methods

    private void UpdateProgressVisible()
    {
        // The indicator is visible while the two values differ and collapses once they are equal.
        // For example, maximum 100 and current 40 is Visible, and current 100 is Collapsed.
        ProgressVisible = (ProgressMaximumValue == ProgressCurrentValue) ? Visibility.Collapsed : Visibility.Visible;
    }

    #endregion Methods


    #region MainView Key Preview control

    private bool suspendMainViewKeyPreviewBackingField;

    public bool SuspendMainViewKeyPreview
    {
        get => suspendMainViewKeyPreviewBackingField;
        set => SetProperty(ref suspendMainViewKeyPreviewBackingField, value);
    }

    #endregion MainView Key Preview control

}
