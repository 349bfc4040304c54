/*
 * Routes messenger traffic between the app's services, models and view models, one Receive handler
 * per message type. The constructor stores the injected services, models and view models, and
 * Initialize subscribes the instance to every message it handles. The handlers shown save window
 * layout, log product usage, switch panes and full screen, drive the progress bar, reset the
 * sector cursor, and start exports of reference laps, pit lanes and lap clips. Lap clip export
 * runs on a background task, and the isExportingSessionVideo flag guards it so only one export
 * runs at a time.
 */
using System.Diagnostics;
using System.Reflection;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.Licensing;

namespace CircuitToolsV3.Implementations.Services;

/// <inheritdoc cref="IMessageService"/>
public partial class MessageService : ServiceBase,
    IMessageService,
    IInitializeService,
    IRecipient<ChannelSelectedMessage>,
    IRecipient<ChannelsSelectionMessage>,
    IRecipient<ResetRequestMessage>,
    IRecipient<CircuitChangedMessage>,
    IRecipient<StepChangeMessage>,
    IRecipient<SyncTokenMessage>,
    IRecipient<LibraryRefreshMessage>,
    IRecipient<LoadFileMessage>,
    IRecipient<SaveFileMessage>,
    IRecipient<LapKeyMessage>,
    IRecipient<WindowLayoutMessage>,
    IRecipient<LapTimeEditMessage>,
    IRecipient<FolderPathMessage>,
    IRecipient<VideoPlayerMessage>,
    IRecipient<FileOpenRequestMessage>,
    IRecipient<SessionSelectedMessage>,
    IRecipient<ToggleRequestMessage>,
    IRecipient<VideoPlayerChangedMessage>,
    IRecipient<LapListRequestMessage>,
    IRecipient<LapChangedMessage>,
    IRecipient<VideoPlayerUpdateMessage>,
    IRecipient<SortDescriptionRequestMessage>,
    IRecipient<ResetReferenceLapMessage>,
    IRecipient<SessionModelChangedMessage>,
    IRecipient<VboOpenDialogueSettingsMessage>,
    IRecipient<NullableBoolChangedMessage>,
    IRecipient<SectorClearMessage>,
    IRecipient<RefreshSignalMessage>,
    IRecipient<SessionViewModelChangedMessage>,
    IRecipient<SessionModeChangedMessage>,
    IRecipient<CancelSignalMessage>,
    IRecipient<SplitPointMessage>,
    IRecipient<RegionChangeMessage>,
    IRecipient<SectorGenerationModeMessage>,
    IRecipient<SplitPointsRequestMessage>,
    IRecipient<FlagChangedMessage2>,
    IRecipient<SessionViewMessage>,
    IRecipient<SettingsVisibilityMessage>,
    IRecipient<SplitPointListMessage>,
    IRecipient<CircuitVboxTypeMessage>,
    IRecipient<VboOpenDialogSettingsRequest>,
    IRecipient<ProgressStatusMessage>,
    IRecipient<ViewFullScreenMessage>,
    IRecipient<ViewDisplayStateMessage>
{
    #region Fields

    // Services that the handlers pass work to, such as sector bar updates, ideal lap videos and
    // file exports.
    private ISessionService sessionService;
    private IGraphService graphService;
    private IVideoService videoService;
    private IMapService mapService;
    private ISettingsService settingsService;
    private IFileService fileService;
    private IDataService dataService;

    // Persisted settings and session state that the handlers read or write, such as window
    // geometry and the current circuit's pit lane points.
    private IGeneralSettingsModel generalSettingsModel;
    private IChannelSettingsModel channelSettingsModel;
    private ISessionsModel sessionsModel;

    // View models whose display flags and selections the handlers read or change directly.
    private ISessionsViewModel sessionsViewModel;
    private IGraphViewModel graphViewModel;
    private IMapViewModel mapViewModel;
    private IMainViewModel mainViewModel;
    private IVideoViewModel videoViewModel;

    /// <summary>
    /// Flag to stop more than one invocation of <see cref="Receive(LapKeyMessage)"/>
    /// </summary>
    private bool isExportingSessionVideo;

    /// <summary>
    /// Track the last processed session mode to prevent unnecessary re-processing.
    /// </summary>
    private SessionMode? lastProcessedSessionMode;

    /// <summary>
    /// Stopwatch to track time elapsed between the last two loading VBO files.
    /// </summary>
    private Stopwatch loadVboStopwatch;

    /// <summary>
    /// The DateTime that the last compare lap was identified.
    /// </summary>
    private DateTime lastCompareLapLastCycled;


    #endregion

    #region Constructors

    /// <summary>
    /// Creates a new instance of <see cref="MessageService"/>
    /// </summary>
    /// <param name="iSessionService">A reference to an <see cref="ISessionService"/> interface.</param>
    /// <param name="iGraphService">A reference to an <see cref="IGraphService"/> interface.</param>
    /// <param name="iVideoService">A reference to an <see cref="IVideoService"/> interface.</param>
    /// <param name="iMapService">A reference to an <see cref="IMapService"/> interface.</param>
    /// <param name="iSettingsService">A reference to an <see cref="ISettingsService"/> interface.</param>
    /// <param name="iFileService">A reference to an <see cref="IFileService"/> interface.</param>
    /// <param name="iDataService">A reference to an <see cref="IDataService"/> interface.</param>
    /// <param name="iGeneralSettingsModel">A reference to an <see cref="IGeneralSettingsModel"/> interface.</param>
    /// <param name="iChannelSettingsModel">A reference to an <see cref="IChannelSettingsModel"/> interface.</param>
    /// <param name="iSessionsModel">A reference to an <see cref="ISessionsModel"/> interface.</param>
    /// <param name="iSessionsViewModel"> A reference to an <see cref="ISessionsViewModel"/> interface.</param>
    /// <param name="iGraphViewModel"> A reference to an <see cref="IGraphViewModel"/> interface.</param>
    /// <param name="iMapViewModel">A reference to an <see cref="IMapViewModel"/> interface.</param>
    /// <param name="iMainViewModel">A reference to an <see cref="IMainViewModel"/> interface.</param>
    /// <param name="iVideoViewModel">A reference to an <see cref="IVideoViewModel"/> interface.</param>
    public MessageService(
        ISessionService iSessionService, IGraphService iGraphService, IVideoService iVideoService,
        IMapService iMapService, ISettingsService iSettingsService, IFileService iFileService,
        IDataService iDataService, IGeneralSettingsModel iGeneralSettingsModel, IChannelSettingsModel iChannelSettingsModel,
        ISessionsModel iSessionsModel, ISessionsViewModel iSessionsViewModel, IGraphViewModel iGraphViewModel,
        IMapViewModel iMapViewModel, IMainViewModel iMainViewModel, IVideoViewModel iVideoViewModel)
    {
        sessionService = iSessionService;
        graphService = iGraphService;
        videoService = iVideoService;
        mapService = iMapService;
        settingsService = iSettingsService;
        fileService = iFileService;
        dataService = iDataService;

        generalSettingsModel = iGeneralSettingsModel;
        channelSettingsModel = iChannelSettingsModel;
        sessionsModel = iSessionsModel;

        sessionsViewModel = iSessionsViewModel;
        graphViewModel = iGraphViewModel;
        mapViewModel = iMapViewModel;
        mainViewModel = iMainViewModel;
        videoViewModel = iVideoViewModel;

        // Both timing fields get a value at construction, so no handler ever sees a null stopwatch
        // or a default DateTime. The stopwatch is created stopped.
        loadVboStopwatch = new Stopwatch();
        lastCompareLapLastCycled = DateTime.UtcNow;
    }


    #endregion

    #region Public Methods

    /// <summary>
    /// Setup any required items.
    /// </summary>
    public void Initialize()
    {
        // RegisterAll subscribes this instance to every IRecipient<T> it implements. Until this
        // runs, none of the Receive handlers are called, so it must come before any message is
        // sent.
        Messenger.RegisterAll(this); // Register all the messages for this class
    }

    #region Messages

    // Lets callers see whether a lap clip export is still running on the background task.
    public bool IsExportingSessionVideo => isExportingSessionVideo;
    // Logs a usage record. The info string is "appVersion;databaseVersion", and any "*" in the
    // file version becomes "0", so "3.1.*" and database version 42 give "3.1.0;42". If there is no
    // file version, the string starts with ";".
    public void Receive(CircuitVboxTypeMessage message) { SendProductKeyChangedMessage(message); }
    private static void SendProductKeyChangedMessage(CircuitVboxTypeMessage message)
    {
        var version = IServiceHelper.GetService<ICircuitService>().GetCircuitDatabaseVersion();
        string appVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()?.Location ?? string.Empty).FileVersion?.Replace("*", "0") ?? string.Empty;
        string useInfo = $"{appVersion};{version}";
        var (productKey, userGuid) = message.Value;
        SoftwareUsageLogger.Instance.Log(Properties.Internal.ProductIdentifier, productKey, useInfo, string.Empty, userGuid);
    }
    // While the flag is true, the main view stops previewing key presses.
    public void Receive(FlagChangedMessage2 message) { mainViewModel.SuspendMainViewKeyPreview = message.Value; }
    // Copies the whole window layout into the general settings, then saves once. Saving after all
    // seven assignments keeps the stored layout consistent.
    public void Receive(WindowLayoutMessage message)
    {
        var (top, left, width, height, windowState, paneContainers, viewState) = message.Value;
        generalSettingsModel.LastTop = top;
        generalSettingsModel.LastLeft = left;
        generalSettingsModel.LastWindowState = windowState;
        generalSettingsModel.LastHeight = height;
        generalSettingsModel.LastWidth = width;
        generalSettingsModel.SerializedContainers = paneContainers;
        generalSettingsModel.ViewState = viewState;
        fileService.SaveSettings();
    }
    // A LapKeyMessage exports only the lap with that key, into the default folder beside each
    // session file.
    public void Receive(LapKeyMessage message) => ExportLapVideos(message.LapKey, null);

    /// <summary>
    /// Cuts a clip and writes a data file for each selected lap of the selected sessions (only the lap of
    /// lapKey when one is given), beside each session file or into destinationFolder when one is given.
    /// </summary>
    private void ExportLapVideos(string? lapKey, string? destinationFolder)
    {
        // The re-entrance guard: a request that arrives while an export runs is dropped, not
        // queued.
        if(this.isExportingSessionVideo)
        {
            return;
        }

        List<ISessionViewModel> iSessionViewModels = this.sessionsViewModel.SessionViewModels.Where(p => p.IsSelected).ToList();

        if (!iSessionViewModels.Any())
        {
            this.isExportingSessionVideo = false;
            return;
        }

        // Get the selected sessons.
        var selectedSessions = this.sessionService.GetAllSessionModels().Where(p => iSessionViewModels.Any(x => x.Key == p.Key)).ToList();

        if (!selectedSessions.Any())
        {
            this.isExportingSessionVideo = false;
            return;
        }

        // Get a combination of all the checked laps within all the selected sessions
        var selectedLaps = iSessionViewModels.SelectMany(p => p.LapViewModels.Where(q => q.IsSelected).Select(r => r.Key)).Where(k => lapKey is null || k == lapKey).ToList();

        // The selected lap keys are pooled across all selected sessions and then narrowed to
        // lapKey. For example, with lapKey "A" and selected laps "B" and "C", the list is empty
        // and nothing is exported.
        if (!selectedLaps.Any())
        {
            this.isExportingSessionVideo = false;
            return;
        }

        // Get a list of laps that need to export
        var exportSettings = new List<ILapExportSettings>();
        // Builds one export setting per selected session, holding that session's video files, key
        // and sample interval.
        foreach (var iSessionModel in selectedSessions)
        {
            var exportSetting = IServiceHelper.GetService<ILapExportSettings>();
            // The video file list comes from the session's first lap model, so each selected
            // session needs at least one lap.
            exportSetting.SetInitialValues(ChannelNameResolver.FfprobePath, ChannelNameResolver.FfmpegPath, iSessionModel.LapModels[0].VideoFilenames?.ToArray() ?? Array.Empty<string>(), iSessionModel.Key, iSessionModel.SampleInterval);
            // The clips go into the chosen folder, else beside the session file.
            exportSetting.DestinationFolder = destinationFolder ?? System.IO.Path.GetDirectoryName(iSessionModel.Key) ?? string.Empty;
            
            // The pooled keys are checked against this session's laps, so only laps belonging to
            // this session are added here.
            var iLapModels = iSessionModel.LapModels.Where(p => selectedLaps.Contains(p.Key));
            foreach (var iLapModel in iLapModels)
            {
                var lapInfo = IServiceHelper.GetService<ILapInfo>();
                // Start and end times come from the first and last samples, with CombinedTime
                // divided by 1000; a value of 65432 becomes 65.432. The file numbers are truncated
                // to int. The lap needs at least one sample.
                lapInfo.SetInitialValues($"{Resources.Lap} {iLapModel.LapNumber}", 
                    iLapModel.SampleModels[0].GetChannelValue(VBoxChannel.CombinedTime) / 1000.0,
                    (int)iLapModel.SampleModels[0].GetChannelValue(VBoxChannel.FileNumber),
                    iLapModel.SampleModels[^1].GetChannelValue(VBoxChannel.CombinedTime) / 1000.0,
                    (int)iLapModel.SampleModels[^1].GetChannelValue(VBoxChannel.FileNumber));
                // The lap's rows in the session file are found by the same video sync times.
                lapInfo.StartKeyTime = lapInfo.StartSyncTime;
                lapInfo.EndKeyTime = lapInfo.EndSyncTime;

                exportSetting.LapInfo.Add(lapInfo);
            }

            // A session with no matching laps adds no setting, so the background task does no work
            // for it.
            if (exportSetting.LapInfo.Count != 0)
            {
                exportSettings.Add(exportSetting);
            }
        }

        // The flag is set only after every early return, so a request with nothing to export never
        // blocks later ones.
        this.isExportingSessionVideo = true;

        // Create the separate thread, this is responsible for kicking off the ffmpeg exports.
        var taskFactory = new TaskFactory();
        // The task is started and not awaited, so this handler returns at once while the export
        // continues in the background.
        taskFactory.StartNew(() =>
        {
            try
            {
                // Each lap gets its clip and a data file of its own that points at that clip.
                foreach (var exportSetting in exportSettings)
                {
                    // For each session, the clips are cut first, then the data files that point at
                    // them are written, one session after another.
                    IServiceHelper.GetService<IVideoGenerationService>().ExportLapVideo(exportSetting);
                    IServiceHelper.GetService<IExportService>().ExportLapVbos(exportSetting);
                }
            }
            finally
            {
                // The flag is cleared in finally, so a failing export still lets the next request
                // through.
                this.isExportingSessionVideo = false;
            }
        });
    }
    // Passes the message value straight to the export service, which writes the reference lap.
    public void Receive(SaveFileMessage message)
    {
        IExportService iLapExporter = IServiceHelper.GetService<IExportService>();
        iLapExporter.ExportReferenceLap(message.Value);
    }
    public void Receive(ViewDisplayStateMessage message)
    {
        // Each named view flips its own pane's visibility. Video also sends the new state, and Map
        // asks the map view model to refresh its visibility.
        switch (message.Value.Item1)
        {
            case Enums.Views.Sessions:
                mainViewModel.DisplaySessionsView = !mainViewModel.DisplaySessionsView;
                break;
            case Enums.Views.Graph:
                mainViewModel.DisplayGraphView = !mainViewModel.DisplayGraphView;
                break;
            case Enums.Views.Video:
                mainViewModel.DisplayVideoView = !mainViewModel.DisplayVideoView;
                Messenger.Send(StateToggledMessage.Create(mainViewModel.DisplayVideoView));
                break;
            case Enums.Views.Map:
                mainViewModel.DisplayMapView = !mainViewModel.DisplayMapView;
                mapViewModel.UpdateMapVisibility();
                break;
            // Reset and any unknown value show all four panes. They also record all four as
            // visible in the saved pre-full-screen state, so a later exit from full screen
            // restores every pane.
            case Enums.Views.Reset:
            default:
                mainViewModel.DisplayGraphView = true;
                mainViewModel.DisplayMapView = true;
                mainViewModel.DisplaySessionsView = true;
                mainViewModel.DisplayVideoView = true;
                mainViewModel.LastView = Enums.Views.Reset;
                mainViewModel.PreFullScreenViewState[Enums.Views.Sessions] = true;
                mainViewModel.PreFullScreenViewState[Enums.Views.Graph] = true;
                mainViewModel.PreFullScreenViewState[Enums.Views.Video] = true;
                mainViewModel.PreFullScreenViewState[Enums.Views.Map] = true;
                mapViewModel.UpdateMapVisibility();
                Messenger.Send(StateToggledMessage.Create(true));
                break;
        }
    }
    // Exports the pit lane for the current reference lap. It returns without writing anything if
    // there is no reference lap, its session or lap can't be found, or either pit point is
    // missing.
    public void Receive(LoadFileMessage message)
    {
        if(sessionsViewModel.ReferenceLapViewModel == null)
        {
            return;
        }

        // Get the session and lap model of the current reference lap.
        var (iSessionModel, iLapModel) = sessionService.GetSessionModelAndLapModelMatchingKey(sessionsViewModel.ReferenceLapViewModel.Key);

        if (iSessionModel == null || iLapModel ==  null)
        {
            return;
        }

        ICircuitModel? iCircuitModel = sessionsModel.CurrentCircuit;
        // If no circuit is recognised, the literal "Unrecognised" is used as the type.
        string type = iCircuitModel != null ? iCircuitModel.Name! : "Unrecognised";

        if (sessionsModel.PitEntrance == null || sessionsModel.PitExit == null)
        {
            return;
        }

        // The pit lane is always passed as four points in this order: entrance, entrance Minus10,
        // exit, exit Minus10.
        List<(double, double)> pitLaneLocationsInDecimalMinutes = new List<(double, double)>()
        {
            (sessionsModel.PitEntrance.LatitudeMinutes, sessionsModel.PitEntrance.LongitudeMinutes),
            (sessionsModel.PitEntrance.LatitudeMinutesMinus10, sessionsModel.PitEntrance.LongitudeMinutesMinus10),
            (sessionsModel.PitExit.LatitudeMinutes, sessionsModel.PitExit.LongitudeMinutes),
            (sessionsModel.PitExit.LatitudeMinutesMinus10, sessionsModel.PitExit.LongitudeMinutesMinus10),
        };

        this.fileService.ExportPitLane(message.Value, type, pitLaneLocationsInDecimalMinutes);
    }
    public void Receive(SessionSelectedMessage message)
    {
        UpdateIdealLapVideo(message);
    }
    // With no index, an ideal lap video over all sessions is made, but only when more than one
    // session is loaded in Laps mode. With an index of 0 or more in Laps mode, the video is made
    // for that session. With -1, or in any other mode, nothing happens.
    private void UpdateIdealLapVideo(SessionSelectedMessage message)
    {
        int? sessionIndex = message.Value;

        if (!sessionIndex.HasValue)
        {
            if (sessionsViewModel.SessionViewModels.Count > 1 && generalSettingsModel.SessionMode == SessionMode.Laps)
            {
                videoService.CreateIdealLapVideo(null);
            }
        }
        else if (sessionIndex > -1 && generalSettingsModel.SessionMode == SessionMode.Laps)
        {
            videoService.CreateIdealLapVideo(sessionIndex);
        }
    }
    public void Receive(ViewFullScreenMessage message)
    {
        // A request for the view that is already current ignores the requested flag and toggles
        // full screen. For example, a second Graph request while Graph is full screen exits full
        // screen.
        var (view, isFullscreen) = message.Value;
        if (mainViewModel.CurrentView == view)
        {
            isFullscreen = !mainViewModel.CurrentViewIsFullScreen;
        }

        mainViewModel.CurrentView = view;
        mainViewModel.CurrentShow = isFullscreen;
        mainViewModel.CurrentViewIsFullScreen = isFullscreen;

        // Save the pre full screen view state
        if (mainViewModel.PreFullScreenViewState.Count == 0 | isFullscreen)
        {
            mainViewModel.PreFullScreenViewState[Enums.Views.Graph] = mainViewModel.DisplayGraphView;
            mainViewModel.PreFullScreenViewState[Enums.Views.Sessions] = mainViewModel.DisplaySessionsView;
            mainViewModel.PreFullScreenViewState[Enums.Views.Map] = mainViewModel.DisplayMapView;
            mainViewModel.PreFullScreenViewState[Enums.Views.Video] = mainViewModel.DisplayVideoView;
        }

        // Entering full screen shows only the requested view. Leaving it restores the saved
        // visibility of all four panes.
        if (isFullscreen)
        {
            mainViewModel.DisplayGraphView = (view == Enums.Views.Graph);
            mainViewModel.DisplaySessionsView = (view == Enums.Views.Sessions);
            mainViewModel.DisplayMapView = (view == Enums.Views.Map);
            mainViewModel.DisplayVideoView = (view == Enums.Views.Video);
        }
        else
        {
            mainViewModel.DisplayGraphView = mainViewModel.PreFullScreenViewState[Enums.Views.Graph];
            mainViewModel.DisplaySessionsView = mainViewModel.PreFullScreenViewState[Enums.Views.Sessions];
            mainViewModel.DisplayMapView = mainViewModel.PreFullScreenViewState[Enums.Views.Map];
            mainViewModel.DisplayVideoView = mainViewModel.PreFullScreenViewState[Enums.Views.Video];
        }
    }
    public void Receive(LibraryRefreshMessage message)
    {
        // Rebuilds the sector bar whenever the library reports a refresh.
        graphService.UpdateSectorBar();
    }
    public void Receive(ProgressStatusMessage message)
    {
        // The tuple holds the progress text, the current value and the maximum, in that order.
        var (name, intValue, otherIntValue) = message.Value;
        mainViewModel.ProgressText = name;
        mainViewModel.ProgressCurrentValue = intValue;
        mainViewModel.ProgressMaximumValue = otherIntValue;
    }
    public void Receive(ResetRequestMessage message)
    {
        // The sector bar is rebuilt first, so the selected region read next reflects the refreshed
        // bar.
        graphService.UpdateSectorBar();
        Region? currentSelectedRegion = graphService.GetSelectedSectorBarRegion();
        // The cursor is reset to the selected region with its end extended by one, so a region of
        // 10 to 20 gives a cursor of 10 to 21. With no region selected, both bounds are null.
        Messenger.Send(currentSelectedRegion != null
            ? CursorUpdateMessage.Create(CursorUpdateMessage.UpdateState.Reset, currentSelectedRegion.StartValue, currentSelectedRegion.EndValue + 1)
            : CursorUpdateMessage.Create(CursorUpdateMessage.UpdateState.Reset, null, null));
    }
    #endregion

    #endregion
}
