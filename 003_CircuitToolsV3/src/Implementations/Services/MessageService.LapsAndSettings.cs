/*
 * Handles messenger notifications and requests for sector highlighting, lap stepping, resetting
 * the reference lap, file-open dialog settings and lap sort order, mostly by delegating to the
 * session, settings, file, graph, video and map services held by the class. Laps and whole
 * sessions reach the display along one path: the graph first, then a video player, then the map
 * line, then a refresh of the maths channels in the graph channel list. Settings are saved through
 * the settings and file services, and their pending refresh flags are read and cleared together so
 * they are acted on once. Lap stepping is throttled through the shared lastCompareLapLastCycled
 * timestamp.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.DataSource;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : ServiceBase, IMessageService
{
    #region Methods

    public void Receive(NullableBoolChangedMessage message)
    {
        bool? sectorHighlighting = message.Value;
        // Nothing happens when the incoming value already matches the map's state, which avoids a
        // needless map redraw.
        if (sectorHighlighting != mapViewModel.SectorHighlighting)
        {
            // A null message means toggle: with highlighting on and a null value it becomes off,
            // while true or false is applied as given.
            mapViewModel.SectorHighlighting = sectorHighlighting ?? !mapViewModel.SectorHighlighting;
            settingsService.GetSettingsViewModel();
            // The redraw is started without being awaited, so this handler returns before the map
            // is drawn again.
            mapService.RedrawMapAsync(false);
        }
    }

    /// <summary>
    /// The lap model is looked up by key for each service, and the video player gets the AVI times
    /// of the session that holds the lap plus the optional starting time in milliseconds.
    /// </summary>
    private async Task sendLapsToGraphVideoMap(ILapViewModel iLapViewModel, long newCurrentCombinedTimeMilliseconds = 0)
    {
        //Add the lap data to the framework
        graphService.AddLapToGraph(sessionService.GetLapModel(iLapViewModel.Key));
        videoService.AddPlayer(sessionService.GetLapModel(iLapViewModel.Key), iLapViewModel, sessionService.GetAviTimesFromSessionContainingLap(iLapViewModel.Key), newCurrentCombinedTimeMilliseconds);

        //Add the lap line to the map
        mapService.AddLapToMap(sessionService.GetLapModel(iLapViewModel.Key), iLapViewModel);

        //Update the maths channles on the graph channel list:
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<IMathsChannelService>()
                                                        .UpdateMathsChannelsOnGraphMenu(graphViewModel.ChannelListRoot, true);
    }

    public void AddWholeSessionModelToGraphVideoMap(ISessionModel iSessionModel, int colourIndex)
    {
        // A session model with no matching view model is ignored without any error.
        ISessionViewModel? selectedSessionVM = sessionsViewModel.SessionViewModels.FirstOrDefault(s => s.Key == iSessionModel.Key);
        if (selectedSessionVM == null)
        {
            return;
        }

        var aviStartTimes = iSessionModel.AviStartTimes;

        // The whole session is wrapped as a lap of type All so the graph, video and map services
        // can treat it like any other lap.
        selectedSessionVM.WholeSessionViewModel = iSessionModel.WholeSessionModel.ToViewModel(LapType.All);
        selectedSessionVM.WholeSessionViewModel.RefreshLap(iSessionModel.WholeSessionModel, false);

        // colourIndex must be a valid index into IConstants.Colours, and that entry must be a
        // colour string the WPF ColorConverter can parse.
        selectedSessionVM.WholeSessionViewModel.DisplayColour = (Color)ColorConverter.ConvertFromString(IConstants.Colours[colourIndex]);
        selectedSessionVM.WholeSessionViewModel.IsSelected = true;

        //Add the lap data to the framework
        graphService.AddLapToGraph(iSessionModel.WholeSessionModel);
        // A whole session always starts its video player at time 0.
        videoService.AddPlayer(iSessionModel.WholeSessionModel, selectedSessionVM.WholeSessionViewModel, aviStartTimes, 0L);

        //Add the lap line to the map
        mapService.AddLapToMap((ILapModel)iSessionModel.WholeSessionModel, selectedSessionVM.WholeSessionViewModel);

        //Update the maths channels on the graph channel list:
        CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<IMathsChannelService>()
                                                        .UpdateMathsChannelsOnGraphMenu(graphViewModel.ChannelListRoot, true);
    }

    public void Receive(StepChangeMessage message)
    {
        // Steps arriving within 1.5 seconds of the last accepted one are dropped.
        DateTime now = DateTime.UtcNow;
        if (now - lastCompareLapLastCycled < TimeSpan.FromSeconds(1.5))
        {
            return;
        }

        // The timestamp is updated before the checks below, so a step that is later rejected still
        // starts a new 1.5 second window.
        lastCompareLapLastCycled = now;

        if (!sessionsViewModel.SessionViewModels.Any())
        {
            return;
        }

        var selectedSessionVM = sessionsViewModel.SessionViewModels.FirstOrDefault(s => s.LapViewModels.Any(l => l.IsSelected));
        var currentSortingOrder = sessionsViewModel.SessionSortDescriptions.FirstOrDefault();
        // With no lap selected in any session there is nothing to step from.
        var laps = selectedSessionVM?.LapViewModels.Where(l => l.IsSelected).ToArray() ?? [];
        // Stepping needs exactly one selected lap in the first session that has any selection.
        if (laps.Length != 1)
        {
            return;
        }

        var lap = laps.First();

        // Unfinished laps are left out, and the rest are ordered by the first sort description
        // shown in the session list.
        var sortedLaps = sessionService.SortLaps(selectedSessionVM.LapViewModels.Where(l => !l.IsUnfinishedLap),
                                                 currentSortingOrder.PropertyName,
                                                 currentSortingOrder.Direction == ListSortDirection.Ascending).ToArray();

        if (!sortedLaps.Any())
        {
            RLLogger.GetLogger().LogMessage("An error occured while cycling laps, aborting.");
            return;
        }

        var currentIndex = sortedLaps.IndexOf(lap);
        var newIndex = currentIndex + message.Value;

        // Any index below 0 wraps to the last lap and any index past the end wraps to the first;
        // with 5 laps, +1 from index 4 gives 0 and -1 from index 0 gives 4.
        if (newIndex < 0)
        {
            newIndex = sortedLaps.Length - 1; //If we're going down then set it to the last index.
        }
        else if (newIndex >= sortedLaps.Length)
        {
            newIndex = 0; //If we're going past the end then set it to start at 0 in the array.
        }

        // The old lap is cleared before the new one is set, so exactly one lap stays selected.
        lap.IsSelected = false;
        sortedLaps[newIndex].IsSelected = true;
    }

    public void SelectFastestLapOfSelectedSession(RefreshSignalMessage message)
    {
        if (!sessionsViewModel.SessionViewModels.Any())
        {
            return;
        }

        // When sessions exist, one of them must be selected, because First throws if none is.
        var selectedSessionVM = sessionsViewModel.SessionViewModels.First(s => s.IsSelected);
        sessionService.SelectFastestLap(selectedSessionVM);
    }

    public void Receive(ResetReferenceLapMessage message)
    {
        // Setting the flag before passing null lets the session service fall back to the fastest
        // lap as the reference.
        sessionsViewModel.ReferenceLapAlwaysFastest = true;
        sessionService.SetReferenceLap(null);
    }

    public void Receive(VboOpenDialogSettingsRequest message)
    {
        message.Reply(fileService.LoadFileOpenDialogueSettings());
    }

    public void Receive(VboOpenDialogueSettingsMessage message)
    {
        fileService.SaveFileOpenDialogueSettings(message.Value);
    }

    /// <summary>
    /// A null split point returns the stored pair unchanged, and a point of any other type also
    /// leaves both values as stored.
    /// </summary>
    private (SplitPoint StartFinish, SplitPoint Finish) GetStartAndFinish(SplitPoint splitPoint)
    {
        SplitPoint startFinish = sessionsModel.StartFinish;
        SplitPoint finish = sessionsModel.Finish;
        if (splitPoint is null)
        {
            return (startFinish, finish);
        }

        if (splitPoint.Type == SplitType.StartFinish)
        {
            startFinish = splitPoint;
        }

        if (splitPoint.Type == SplitType.Finish)
        {
            finish = splitPoint;
        }

        return (startFinish, finish);
    }

    /// <summary>
    /// Minutes are divided by 60 to give degrees, so 3060 minutes becomes 51.0.
    /// </summary>
    private static (double Latitude, double Longitude) LatitudeLongitudeMinutes(LatitudeMinutes latitudeMinutes,
                                                                                LongitudeMinutes longitudeMinutes) =>
        ((double)latitudeMinutes / 60.0, (double)longitudeMinutes / 60.0);

    /// <summary>
    ///     A method to refresh the data series.
    /// </summary>
    private void RefreshGraphChannelsHolder()
    {
        graphService.RefreshDataSeries();
    }

    /// <summary>
    /// Copies the settings view model into the model and writes it to file, then returns the six
    /// refresh flags as they stood.
    /// </summary>
    private (bool IsRebuildRecommended, bool IsLapRealignmentRequested, bool IsSectorRegenerationRequested, bool IsChartRefreshRequired, bool IsMapRefreshRequired, bool IsVideoRefreshRequired) SaveSettingsAndResetRefreshFlags()
    {
        ISettingsViewModel settingsViewModel = CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<ISettingsViewModel>();
        settingsService.SetSettingsModel(settingsViewModel);
        fileService.SaveSettings();

        // The flags are captured before being cleared, because reading them afterwards would
        // return all false.
        var refreshFlags = (settingsViewModel.IsRebuildRecommended,
                            settingsViewModel.IsLapRealignmentRequested,
                            settingsViewModel.IsSectorRegenerationRequested,
                            settingsViewModel.IsChartRefreshRequiredBackingField,
                            settingsViewModel.IsMapRefreshRequired,
                            settingsViewModel.IsVideoRefreshRequired);

        settingsViewModel.IsRebuildRecommended = false;
        settingsViewModel.IsLapRealignmentRequested = false;
        settingsViewModel.IsSectorRegenerationRequested = false;
        settingsViewModel.IsChartRefreshRequiredBackingField = false;
        settingsViewModel.IsMapRefreshRequired = false;
        settingsViewModel.IsVideoRefreshRequired = false;

        return refreshFlags;
    }

    private static void ShowSettingsView(bool newCheckState)
    {
        if (newCheckState)
        {
            // ShowDialog is modal, so this call blocks until the settings window is closed.
            new SettingsView().ShowDialog();
        }
    }

    /// <summary>
    /// Clamps the value to the range 0 to Count - 1 and then truncates it, so with 100 samples
    /// 150.7 gives 99, -3 gives 0 and 42.9 gives 42.
    /// </summary>
    private static int ClampToSampleIndex(double value, ILapModel lapModel) =>
        (int)(value < 0 ? 0 : value > lapModel.SampleModels.Count - 1 ? lapModel.SampleModels.Count - 1 : value);

    private void RefreshGraphDataSeries()
    {
        graphService.RefreshDataSeries();
    }

    private void ClearAllLaps()
    {
        // Players, graph channels, lap view models and map lines are removed in turn, and the
        // cleared map is then refreshed.
        videoService.RemoveAllPlayers();
        graphService.ClearChannelsAndGraph();
        sessionService.RemoveAllLapViewModels();
        mapService.ClearMap(true);
        mapService.RefreshMapAsync();
    }

    private void DeselectReferenceLap()
    {
        // ReferenceLapViewModel must be set before this is called.
        sessionsViewModel.ReferenceLapViewModel.IsSelected = false;
    }

    private void SelectReferenceLap()
    {
        sessionsViewModel.ReferenceLapViewModel.IsSelected = true;
    }

    public void Receive(SortDescriptionRequestMessage message)
    {
        // General settings are loaded on first use so a stored sort order is available.
        if (!generalSettingsModel.SettingsLoaded)
        {
            fileService.LoadGeneralSettings();
        }

        if (message.SortDescription is null)
        {
            (string? PropertyName, ListSortDirection direction) = (generalSettingsModel.SortPropertyName, generalSettingsModel.SortDirection);

            // When no sort property is stored, the default is lap number, ascending.
            if (string.IsNullOrEmpty(PropertyName))
            {
                PropertyName = "LapNumber";
                direction = ListSortDirection.Ascending;
            }

            generalSettingsModel.SortPropertyName = PropertyName;
            generalSettingsModel.SortDirection = direction;
            // The chosen order is saved even when it was only read, so the default is written to
            // file the first time it is used.
            fileService.SaveSettings();
            var newValue = new SortDescription(PropertyName, direction);
            message.Reply(newValue);
        }
        else
        {
            // An explicit sort description is stored, saved, and returned to the sender unchanged.
            SortDescription sortDescription = message.SortDescription.Value;
            generalSettingsModel.SortPropertyName = sortDescription.PropertyName;
            generalSettingsModel.SortDirection = sortDescription.Direction;
            fileService.SaveSettings();
            message.Reply(sortDescription);
        }
    }

    #endregion
}
