/*
 * Handles the app's messenger requests for the lap-analysis workspace and forwards each one to the
 * aa-prefixed service fields. A full reset removes every session, then clears maths channels,
 * splits, sectors, circuit data and gate settings, and resets the map editing state. Session
 * removal takes out players and laps first and drops session models only once no session has laps
 * left. The sort, file-dialog and settings handlers read or write settings through aan and aal and
 * persist them straight away. Lap cycling is throttled by the shared lastCompareLapLastCycled
 * timestamp.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Classes.HistoryUndo;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Loggers;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services.SessionTab;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.Services.SessionTab;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using Melmevo.LapTiming;
using Melmevo.Maths;
using Melmevo.Utilities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MessageService : ServiceBase, IMessageService
    {
        #region Recipients
        public void Receive(RefreshApplicationMessage message)
        {
            // Settings are cleared before sessions are removed, so the removals below run against
            // the cleared settings.
            ClearSettings();

            // The sessions are copied into a ConcurrentQueue so the loop walks a fixed set while
            // each removal changes aaq.SessionViewModels. Because the removal handler is async
            // void, each call runs only up to its first await before the loop moves on.
            foreach (var sessionViewModel in new ConcurrentQueue<ISessionViewModel>(aaq.SessionViewModels))
            {
                Receive(new RemovingSessionMessage(sessionViewModel));
            }

            // Clear all maths channels
            foreach (var checkedChannel in IServiceHelper.GetService<IMathsChannelsViewModel>().LibraryRoot.Children.OfType<LibrarySectionModel>().SelectMany(x => x.Children).Where(x => x.IsChecked))
                checkedChannel.IsChecked = false;

            // Clear all channels and graph + map sector splits
            aah.ClearChannelsAndGraph();

            // Every circuit-level value goes back to empty, so the next loaded session starts with
            // no start/finish, sectors or ideal lap.
            aap.StartFinish = null;
            aap.Finish = null;
            aap.CircuitName = string.Empty;
            aap.UserDefinedSectors.Clear();
            aap.UserDefinedCircuitLayoutSamples = null;
            aap.IdealLapModel = null;
            aap.AviStartTimes.Clear();
            aap.IdealLapSources.Clear();
            aap.Sectors.Clear();
            aap.CircuitModels.Clear();

            aan.SectorGenerationMode = SectorGenerationMode.MaxSpeed;

            // Splits are cleared and the gate width is reset to 40 metres before
            // CalculateVirtualGateInformation runs, so the virtual gates are rebuilt from the
            // reset state.
            Global.Instance.Splits.Clear();
            Global.Instance.GateWidthMetres = (DistanceMetres)40.0;
            LapTiming.CalculateVirtualGateInformation();

            // Sector editing is turned off and given a new empty list, so no half-edited split
            // points carry over after the reset.
            aas.UpdateMapVisibility();
            aas.IsEditingSectors = false;
            aas.EditedSectorSplits = new List<MapDataPoint>();
        }
        public async void Receive(RemovingSessionMessage message)
        {
            // The laps are copied to an array first, so the loop runs over a fixed set while laps
            // are being removed.
            var iLapViewModels = message.Value.LapViewModels.ToArray();

            aai.RemovePlayer(message.Value);

            // Each lap is removed with MapRefreshType.DoNotRefresh, so the map is not redrawn once
            // per lap. ClearAllLaps then clears the map once, if no laps remain anywhere.
            foreach (var iLapViewModel in iLapViewModels)
                await RemoveLapAsync(iLapViewModel.LapModel, MapRefreshType.DoNotRefresh);

            await ClearAllLaps();
        }
        private async Task ClearAllLaps()
        {
            // A session counts as having laps only when its whole-session view is not checked and
            // its LapCount is above zero. A session shown only as a whole session therefore does
            // not stop the cleanup.
            bool anySessionsHaveLaps = aaq.SessionViewModels.Any(x => !x.WholeSessionViewModel.IsChecked && x.LapCount > 0);

            if (!anySessionsHaveLaps)
            {
                // The session models are snapshotted so that RemoveSessionModel can change
                // aap.SessionModels during the loop. The map and circuit models are cleared only
                // after every session model is gone.
                foreach (var sessionModel in new ConcurrentQueue<ISessionModel>(aap.SessionModels))
                    aag.RemoveSessionModel(sessionModel);

                await aaj.ClearMapAndCircuitModels(false);
            }
        }
        public async void Receive(LapQueuedForAdditionMessage message)
        {
            switch (message.Result)
            {
                // These four results lead to loading the lap. Any other SessionMetaDataResult
                // drops the queued lap without loading it.
                case SessionMetaDataResult.Success:
                case SessionMetaDataResult.PitEntryPoint:
                case SessionMetaDataResult.NotPitsView:
                case SessionMetaDataResult.NotPitsViewOrPitInProgress:
                    await LoadAndRebuildIfNecessaryAsync(message.LapModel);
                    break;
                default:
                    break;
            }
        }

        public async void Receive(SetChannelsAndFiltersMessage message)
        {
            // The check is made before the maths-channel task starts, so the callback uses whether
            // any lap existed when the message arrived.
            bool refreshChartWithoutFilter = aaq.SessionViewModels.SelectMany(x => x.LapViewModels).Any();

            // Create maths channels for test session
            CreateMathsChannelsTask((DateTime rebuildStartTime) =>
            {
                // The chart is refreshed only when at least one lap exists. The callback receives
                // the rebuild start time and logs how long the refresh took.
                if (refreshChartWithoutFilter)
                    aah.RefreshDataSeries(() => RLLogger.GetLogger().LogMessage($"Refreshing chart took: {DateTime.Now - rebuildStartTime}"));

                // Iterate over sessions and update the maths channels
                data.ForEach(session => aak.UpdateSessionViewModelMathsChannelValues(session));
            });
        }
        public async void Receive(RebuildChartMessage message)
        {
            await RebuildMapAsync();
        }

        public void AddWholeSessionModelToGraphVideoMap(ISessionModel iSessionModel)
        {
            // Should never be null, but there are instances in older versions of the software where this has been the case.
            ISessionViewModel sessionViewModel = aaq.SessionViewModels.FirstOrDefault(x => x.SessionModel == iSessionModel);

            // A session model with no matching view model is skipped quietly rather than added
            // half-built.
            if (sessionViewModel == null)
                return;

            var aviStartTimes = iSessionModel.AviStartTimes;
            // One colour comes from the session and is given to the whole-session view and to
            // every Normal lap, so they all look the same across the app.
            Color displayColor = aag.GetSessionDisplayColour(iSessionModel);

            sessionViewModel.WholeSessionViewModel = iSessionModel.WholeSessionModel.ToViewModel(LapType.All);
            sessionViewModel.WholeSessionViewModel.RefreshLap(iSessionModel.WholeSessionModel, false);
            sessionViewModel.WholeSessionViewModel.DisplayColour = displayColor;
            sessionViewModel.WholeSessionViewModel.IsSelected = true;

            foreach (var normalLap in sessionViewModel.LapViewModels.Where(x => x.LapType == LapType.Normal))
                normalLap.DisplayColour = displayColor;

            // The whole-session model is added to the graph, then the player with a start offset
            // of 0, then the map. The graph-menu maths channels are updated last.
            aah.AddLapToGraph(iSessionModel.WholeSessionModel);
            aai.AddPlayer(iSessionModel.WholeSessionModel, sessionViewModel.WholeSessionViewModel, aviStartTimes, 0L);
            aaj.AddLapToMap(iSessionModel.WholeSessionModel, sessionViewModel.WholeSessionViewModel);
            IServiceHelper.GetService<IMathsChannelService>().UpdateMathsChannelsOnGraphMenu(aar.ChannelListRoot, true);
        }

        public async void Receive(RemoveEventFromIdealLapsMessage message)
        {
            await aai.RemoveEventFromIdealLap(message);
        }

        public void Receive(SetSectorHighlightingMessage message)
        {
            // A null message.Value never equals the current bool, so null always toggles
            // highlighting. An equal true or false value does nothing and causes no redraw.
            if (message.Value != aas.SectorHighlighting)
            {
                aas.SectorHighlighting = message.Value ?? !aas.SectorHighlighting;
                aak.GetSettingsViewModel(); // update view
                aaj.RedrawMapAsync(false);
            }
        }

        public void Receive(RequestSortDescriptionMessage message)
        {
            // Settings are loaded before use, so the first sort request does not read the
            // defaults.
            if (!aan.SettingsLoaded)
                aal.LoadGeneralSettings();

            // With no sort given, the stored sort is returned. If none was ever stored, the
            // fallback is LapNumber ascending, and it is saved so later requests get the same
            // answer.
            if (message.SortDescription is null)
            {
                // Get the sort settings
                var (sortPropertyName, sortDirection) = (aan.SortPropertyName, aan.SortDirection);

                // If is the case it is never sorted, then sort it by the lap number
                if (string.IsNullOrEmpty(sortPropertyName))
                    (sortPropertyName, sortDirection) = (nameof(ILapViewModel.LapNumber), ListSortDirection.Ascending);

                // Set the setting to reflect the correct sorting
                aan.SortPropertyName = sortPropertyName;
                aan.SortDirection = sortDirection;
                aal.SaveSettings();

                message.Reply(new SortDescription(sortPropertyName, sortDirection));
            }
            else
            {
                // A sort from the message replaces the stored one, is saved at once, and is echoed
                // back as the reply.
                aan.SortPropertyName = message.SortDescription.Value.PropertyName;
                aan.SortDirection = message.SortDescription.Value.Direction;
                aal.SaveSettings();

                message.Reply(message.SortDescription.Value);
            }
        }

        public void Receive(CycleCompareLapMessage message)
        {
            // Ignore requests that arrive too quickly after the previous one
            DateTime now = DateTime.UtcNow;
            // Requests that arrive within 1.5 seconds of the last accepted cycle are ignored. The
            // timestamp is updated only for accepted requests, so a steady stream of fast requests
            // cannot push the next cycle further away.
            if (now - lastCompareLapLastCycled < TimeSpan.FromSeconds(1.5))
                return;

            lastCompareLapLastCycled = now;

            if (!aaq.SessionViewModels.Any())
                return;

            // Only the first session that has laps and an unchecked whole-session view is cycled.
            // If aaq.SessionSortDescriptions is empty, the default SortDescription is passed to
            // SortLaps.
            ISessionViewModel sessionViewModel = aaq.SessionViewModels.FirstOrDefault(x => !x.WholeSessionViewModel.IsChecked && x.LapCount > 0);
            if (sessionViewModel == null)
                return;
            SortDescription sortDescription = aaq.SessionSortDescriptions.FirstOrDefault();

            ILapViewModel[] selectedLaps = sessionViewModel.LapViewModels.Where(x => x.IsSelected).ToArray();

            // Only cycle when exactly one lap is being compared
            if (selectedLaps.Length != 1)
                return;

            ILapViewModel lapToRemove = selectedLaps.First();
            // Only laps of the same LapType as the selected lap are candidates, sorted the way the
            // list is shown, so cycling follows the on-screen order.
            ILapViewModel[] sortedLaps = aag.SortLaps(sessionViewModel.LapViewModels.Where(x => x.LapType == lapToRemove.LapType), sortDescription.PropertyName, sortDescription.Direction == ListSortDirection.Ascending).ToArray();

            if (!sortedLaps.Any())
            {
                RLLogger.GetLogger().LogMessage("An error occured while cycling laps, aborting.");
                return;
            }

            // Moving past either end jumps to the other end rather than taking a modulus. For
            // example, with 5 sorted laps, index 4 plus 1 gives 5, which becomes 0, and index 0
            // minus 1 gives -1, which becomes 4.
            int newIndex = sortedLaps.IndexOf(lapToRemove) + message.Value;

            // Wrap around at either end of the list
            if (newIndex < 0)
                newIndex = sortedLaps.Length - 1;
            else if (newIndex >= sortedLaps.Length)
                newIndex = 0;

            // The old lap is deselected before the new one is selected, so exactly one lap stays
            // compared.
            lapToRemove.IsSelected = false;
            sortedLaps[newIndex].IsSelected = true;
        }

        public void Receive(SelectFastestLapMessage message)
        {
            if (!aaq.SessionViewModels.Any())
                return;

            // The fastest lap is chosen from the same session that cycling uses: the first one
            // with laps and an unchecked whole-session view.
            ISessionViewModel sessionViewModel = aaq.SessionViewModels.FirstOrDefault(x => !x.WholeSessionViewModel.IsChecked && x.LapCount > 0);
            if (sessionViewModel == null)
                return;
            aag.SelectFastestLap(sessionViewModel);
        }

        public void Receive(ResetReferenceLapMessage message)
        {
            // Passing null clears the reference lap.
            aag.SetReferenceLap(null);
        }

        public void Receive(RequestFileOpenDialogueSettingsMessage message)
        {
            message.Reply(aal.LoadFileOpenDialogueSettings());
        }

        public void Receive(SaveFileOpenDialogueSettingsMessage message)
        {
            aal.SaveFileOpenDialogueSettings(message.Value);
        }

        public void Receive(ApplyLapColoursMessage message)
        {
            // With no session models loaded there is nothing to recolour, so the chart, players
            // and map are left alone.
            if (!aap.SessionModels.Any())
                return;

            // The colours are assigned first, and that list is passed to the players and the
            // graph, so all views show the same colours. The data series, sector bar and map are
            // refreshed after that.
            List<ILapViewModel> colouredLaps = aag.AssignColoursToSelectedLaps();
            aag.AssignColoursToSectors(null);
            aai.ApplyLapColoursToPlayers(colouredLaps);
            aah.ApplyLapColoursToGraph(colouredLaps);
            aah.RefreshDataSeries(null);
            aah.UpdateSectorBar();
            aaj.RefreshMapAsync();
        }

        #endregion

        #region Private Methods
        private async Task InsertSplitAsync(SplitPoint newStartFinish, SplitPoint newFinish, bool forceLapRecreation)
        {
            // The new start/finish is applied, then user-defined sectors are cleared, because
            // sectors set against the old split no longer line up.
            var (updatedStartFinish, updatedFinish) = UpdateSplitPoints(newStartFinish);

            await NewStartFinishSettingProcessingAsync(newStartFinish, newFinish, forceLapRecreation);

            ClearSectorModelsIfUserDefined();
        }
        private void ClearSectorModelsIfUserDefined()
        {
            aap.UserDefinedSectors?.Clear();

            // Once the user-defined sectors are gone, the mode cannot stay UserDefined, so it
            // falls back to MaxSpeed.
            if (aan.SectorGenerationMode == SectorGenerationMode.UserDefined)
                aan.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
        }
        private async Task NewStartFinishSettingProcessingAsync(SplitPoint newStartFinish, SplitPoint newFinish, bool forceLapRecreation)
        {
            // Only files of sessions whose view model has at least one lap are processed again.
            List<string> targetFiles = aap.SessionModels
                .Where(x => x.ViewModel != null && x.ViewModel.LapViewModels.Any())
                .Select(x => x.Filename)
                .ToList();

            await NewStartFinishSettingProcessingAsync(targetFiles, newStartFinish, newFinish, forceLapRecreation);
        }
        private void ResetIdealLapVideos()
        {
            List<int> sessionIndices = new List<int>();

            // Mark every existing ideal lap video as a placeholder
            for (int i = 0; i < aap.SessionModels.Count; i++)
            {
                // Indices are shared between aap.SessionModels and aaq.SessionViewModels. This
                // needs the view-model list to be at least as long as the model list and in the
                // same order.
                ILapViewModel idealLapViewModel = aaq.SessionViewModels[i].IdealLapViewModel;
                ILapModel idealLapModel = aap.SessionModels[i].IdealLapModel;

                if (idealLapViewModel != null && idealLapModel != null)
                {
                    // The first video filename is replaced with the placeholder path, and only
                    // sessions that have both an ideal view model and an ideal model are counted.
                    idealLapModel.VideoFilenames[0] = Helpers.IdealPlaceholderPath;
                    sessionIndices.Add(i);
                }
            }

            // When auto-generation is off, the videos stay as placeholders and nothing is rebuilt.
            if (!aan.AutogenerateIdealLap)
                return;

            foreach (int sessionIndex in sessionIndices)
                aai.CreateIdealLapVideo(sessionIndex);

            // With more than one session model, CreateIdealLapVideo is called once more with null
            // instead of a session index.
            if (aap.SessionModels.Count > 1)
                aai.CreateIdealLapVideo(null);
        }
        private (SplitPoint StartFinish, SplitPoint Finish) UpdateSplitPoints(SplitPoint splitPoint)
        {
            SplitPoint startFinish = aap.StartFinish;
            SplitPoint finish = aap.Finish;

            // A null split returns the current pair unchanged. Otherwise only the slot that
            // matches the split's Type is replaced.
            if (splitPoint is null)
                return (startFinish, finish);

            if (splitPoint.Type == SplitType.StartFinish)
                startFinish = splitPoint;

            if (splitPoint.Type == SplitType.Finish)
                finish = splitPoint;

            return (startFinish, finish);
        }
        internal static (double Latitude, double Longitude) GetCoordinatesFromSplitComponent(LatitudeMinutes latitudeMinutes, LongitudeMinutes longitudeMinutes)
        {
            // Minutes are divided by 60 to give degrees. For example, 3060 latitude minutes gives
            // 51.0.
            return ((double)latitudeMinutes / 60.0, (double)longitudeMinutes / 60.0);
        }
        /// <summary>
        /// The result is clamped to the range from 0 to SampleModels.Count minus 1 and then
        /// truncated. With 100 samples, -3 gives 0, 150.7 gives 99 and 42.9 gives 42. An empty lap
        /// gives -1.
        /// </summary>
        internal static int ConstrainPosition(double value, ILapModel lapModel)
        {
            // Handle crazy positions outside of the lap, and snap them inwards to the boundaries.
            return (int)((value < 0) ? 0.0 : ((value > lapModel.SampleModels.Count - 1) ? lapModel.SampleModels.Count - 1 : value));
        }
        /// <summary>
        /// Both helpers only refresh the data series with no completion callback.
        /// </summary>
        private void ProcessRebuildPostamble()
        {
            aah.RefreshDataSeries(null);
        }
        private void ResetScrollbarRange()
        {
            aah.RefreshDataSeries(null);
        }
        private (bool OldRebuildRecommended, 
            bool OldLapRealighmentRequested, 
            bool OldSectorRegenerationRequested, 
            bool OldChartRefreshRequired, 
            bool OldMapRefreshRequired, 
            bool OldVideoRefreshRequired) UpdateSettingFlags()
        {
            // Handle Auto-Save (doing this with the settings view navigation warning would be too restrictive)
            ISettingsViewModel iSettingsViewModel = IServiceHelper.GetService<ISettingsViewModel>();
            // The settings are copied and saved before the flags are read, so changes are kept
            // even if the caller goes no further.
            aak.SetSettingsModel(iSettingsViewModel);
            aal.SaveSettings();

            (bool OldRebuildRecommended,
             bool OldLapRealighmentRequested,
             bool OldSectorRegenerationRequested,
             bool OldChartRefreshRequired,
             bool OldMapRefreshRequired,
             bool OldVideoRefreshRequired) = (iSettingsViewModel.IsRebuildRecommended,
                                              iSettingsViewModel.IsLapRealignmentRequested,
                                              iSettingsViewModel.IsSectorRegenerationRequested,
                                              iSettingsViewModel.IsChartRefreshRequiredBackingField,
                                              iSettingsViewModel.IsMapRefreshRequired,
                                              iSettingsViewModel.IsVideoRefreshRequired);

            // Reset toggles
            iSettingsViewModel.IsRebuildRecommended = false;
            // The six flags are read and then cleared, so each requested rebuild or refresh is
            // returned to the caller only once.
            iSettingsViewModel.IsLapRealignmentRequested = false;
            iSettingsViewModel.IsSectorRegenerationRequested = false;
            iSettingsViewModel.IsChartRefreshRequiredBackingField = false;
            iSettingsViewModel.IsMapRefreshRequired = false;
            iSettingsViewModel.IsVideoRefreshRequired = false;

            return (OldRebuildRecommended, OldLapRealighmentRequested, OldSectorRegenerationRequested, OldChartRefreshRequired, OldMapRefreshRequired, OldVideoRefreshRequired);
        }
        internal static void ShowSettingsView(bool newCheckState)
        {
            // Only a true check state opens the window. False returns at once and leaves an open
            // settings window as it is.
            if (!newCheckState)
                return;

            // Only one settings window is kept: an open one is brought to the front instead of
            // opening a second.
            if (Application.Current?.Windows.OfType<SettingsView>()?.FirstOrDefault() is { } settingsView)
            {
                settingsView.Activate();
                return;
            }

            // The window is owned by the main window, so it stays above it.
            new SettingsView { Owner = Application.Current?.MainWindow }.Show();
        }
        private void RemoveAllSignalsAndSessions()
        {
            // Players, graph channels and lap view models are removed before the map is cleared
            // and refreshed, so the map is redrawn with nothing left on it.
            aai.RemoveAllPlayers();
            aah.ClearChannelsAndGraph();
            aag.RemoveAllLapViewModels();
            aaj.ClearMap(true);
            aaj.RefreshMapAsync();
        }
        #endregion
    }
}
