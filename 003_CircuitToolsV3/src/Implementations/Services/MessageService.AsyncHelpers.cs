/*
 * Reacts asynchronously to lap selection, split point, ideal lap, circuit layout, sector mode and
 * reference lap changes by updating the shared sessionsModel, sessionsViewModel and
 * generalSettingsModel and then calling the session, video, graph, map and file services in a
 * fixed order. Lap selection is capped at six laps and the selection update itself is marshalled
 * onto the WPF dispatcher. Split point and setting changes rewrite model state first, then
 * regenerate sectors, deltas or laps, and finally refresh the map or graphs so these read the new
 * state. The ideal lap routine can route deselected ideal laps back through the shared lap
 * selection handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using Melmevo.DataSource;
using Melmevo.FileRoutines;

namespace CircuitToolsV3.Implementations.Services
{
    /// <summary>
    /// An implementation of <see cref="IMessageService"/>.
    /// </summary>
    public partial class MessageService : ServiceBase,
        IMessageService,
        IInitializeService,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ChannelSelectedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ChannelsSelectionMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ResetRequestMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<CircuitChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<StepChangeMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SyncTokenMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<LibraryRefreshMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<LoadFileMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SaveFileMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<LapKeyMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<WindowLayoutMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<LapTimeEditMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<FolderPathMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<VideoPlayerMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<FileOpenRequestMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SessionSelectedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ToggleRequestMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<VideoPlayerChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<LapListRequestMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<LapChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<VideoPlayerUpdateMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SortDescriptionRequestMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ResetReferenceLapMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SessionModelChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<VboOpenDialogueSettingsMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<NullableBoolChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SectorClearMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<RefreshSignalMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SessionViewModelChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SessionModeChangedMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<CancelSignalMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SplitPointMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<RegionChangeMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SectorGenerationModeMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SplitPointsRequestMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<FlagChangedMessage2>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SessionViewMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SettingsVisibilityMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<SplitPointListMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<CircuitVboxTypeMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<VboOpenDialogSettingsRequest>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ProgressStatusMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ViewFullScreenMessage>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<ViewDisplayStateMessage>
    {
        /// <summary>
        /// Handles a change of a lap's selection, refusing the selection once too many laps are selected.
        /// </summary>
        private async Task HandleLapSelectionChangedAsync(ILapViewModel iLapViewModel, long newCurrentCombinedTimeMilliseconds)
        {
            // The limit is six laps: with six already selected, choosing a seventh makes the count
            // 7, which exceeds 6 and is refused.
            if (sessionService.GetSelectedLapCount() > 6)
            {
                // In test mode the warning dialog is skipped, but the lap is still deselected
                // below.
                if (!IServiceHelper.GetService<IGeneralSettingsModel>().IsInTestMode)
                {
                    Window mainWindow = Application.Current.MainWindow;
                    // Without a main window no dialog appears, yet the refusal still takes effect.
                    if (mainWindow != null)
                    {
                        // The message is filled with the same limit of 6 that the check above
                        // uses.
                        string text = string.Format(Resources.MaximumLapsReachedMessage, 6);
                        MessageBox.Show(mainWindow, text, Resources.MaximumLapsReachedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // Reverts the selection the user just made, and the method then returns without
                // updating the selected lap.
                iLapViewModel.IsSelected = false;
                return;
            }

            // InvokeAsync with an async delegate yields a dispatcher operation wrapping a Task;
            // the first await gets that inner Task and the second waits for UpdateSelectedLapAsync
            // to finish, not just to start.
            await await Application.Current.Dispatcher.InvokeAsync(
                () => UpdateSelectedLapAsync(iLapViewModel, newCurrentCombinedTimeMilliseconds));
        }

        /// <summary>
        /// Applies new start/finish and finish split points and recreates the laps if needed.
        /// </summary>
        private async Task ApplySplitPointsAsync(SplitPoint newStartFinish, SplitPoint newFinish, bool forceLapRecreation)
        {
            // The same split points recreate the laps only when that is forced; the recreation
            // refreshes the map itself.
            if (!forceLapRecreation && ReferenceEquals(sessionsModel.StartFinish, newStartFinish) && ReferenceEquals(sessionsModel.Finish, newFinish))
            {
                // ReferenceEquals compares instances, so a new SplitPoint object with equal values
                // still goes on to the update below.
                return;
            }

            // The new points are stored before OnSplitPointsChanging is raised, and the reference
            // lap is reset to follow the fastest lap.
            sessionsModel.StartFinish = newStartFinish;
            sessionsModel.Finish = newFinish;
            OnSplitPointsChanging();
            sessionsViewModel.ReferenceLapAlwaysFastest = true;

            // Each session's CustomLapData is discarded before the session processing runs with
            // the new split points.
            foreach (ISessionModel sessionModel in sessionsModel.SessionModels)
            {
                sessionModel.CustomLapData = null;
            }

            await CommonProcessSessionChanged(newStartFinish, newFinish, forceLapRecreation);
            // Raised only after the awaited session processing has completed.
            OnSplitPointsChanged();
        }

        /// <summary>
        /// Clears all laps on the UI thread.
        /// </summary>
        private async Task ClearAllLapsAsync()
        {
            // ClearAllLaps is run through InvokeOnUiThreadAsync, and this method finishes when
            // that call completes.
            await InvokeOnUiThreadAsync(ClearAllLaps);
        }

        /// <summary>
        /// Updates the ideal laps and their videos after the ideal lap generation setting changed.
        /// </summary>
        private async Task AutogenerateIdealLapsAsync()
        {
            // When autogeneration is off, an ideal lap whose first video filename differs from the
            // expected one gets the placeholder path; index 0 must exist in VideoFilenames.
            if (!generalSettingsModel.AutogenerateIdealLap)
            {
                // Passing null asks for the expected filename of the ideal lap kept on
                // sessionsModel, the one across all sessions.
                string expectedVideoFilename = videoService.GetExpectedVideoFilename(null, true);
                if (!string.IsNullOrEmpty(expectedVideoFilename)
                    && sessionsModel.IdealLapModel != null
                    && !string.Equals(sessionsModel.IdealLapModel.VideoFilenames[0], expectedVideoFilename))
                {
                    sessionsModel.IdealLapModel.VideoFilenames[0] = ChannelNameResolver.IdealPlaceholderPath;
                }

                foreach (ISessionModel iSessionModel in sessionsModel.SessionModels)
                {
                    expectedVideoFilename = videoService.GetExpectedVideoFilename(iSessionModel, true);
                    // A session is skipped when it has no expected filename or no ideal lap, or
                    // when its first video filename already matches.
                    if (string.IsNullOrEmpty(expectedVideoFilename)
                        || iSessionModel.IdealLapModel == null
                        || string.Equals(iSessionModel.IdealLapModel.VideoFilenames[0], expectedVideoFilename))
                    {
                        continue;
                    }

                    iSessionModel.IdealLapModel.VideoFilenames[0] = ChannelNameResolver.IdealPlaceholderPath;

                    // The view model is found by Key and may be missing, in which case nothing
                    // more is done for this session.
                    ISessionViewModel sessionViewModel = sessionsViewModel.SessionViewModels.FirstOrDefault(svm => svm.Key == iSessionModel.Key);
                    ILapViewModel idealLapViewModel = sessionViewModel?.IdealLapViewModel;
                    if (idealLapViewModel == null || !idealLapViewModel.IsSelected)
                    {
                        continue;
                    }

                    // The selected ideal lap is deselected and then sent through the shared
                    // selection handler with a combined time of 0.
                    sessionViewModel.IdealLapViewModel.IsSelected = false;
                    await HandleLapSelectionChangedAsync(sessionViewModel.IdealLapViewModel, 0L);
                }
            }

            // Runs whether autogeneration is on or off: sectors are regenerated for all sessions,
            // lap deltas are recomputed, and the sector bar is reset before it is updated.
            IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();
            sessionService.UpdateLapDeltasForSessionView();
            graphService.ResetSectorBar();
            graphService.UpdateSectorBar();

            if (generalSettingsModel.AutogenerateIdealLap)
            {
                // One ideal lap video is created per session view model index, then the call with
                // null creates it for the ideal lap across all sessions.
                for (int i = 0; i < sessionsViewModel.SessionViewModels.Count; i++)
                {
                    videoService.CreateIdealLapVideo(i);
                }

                videoService.CreateIdealLapVideo(null);
            }
        }

        /// <summary>
        /// Loads the user defined circuit layout from the given circuit file and redraws the map.
        /// </summary>
        private async Task LoadUserDefinedCircuitLayoutAsync(FolderPathMessage message)
        {
            string filePath = message.Value;
            // If the file cannot be parsed, the stored layout stays as it was, but the map is
            // still redrawn below.
            MelmevoDataFile.ParsedData parsedData = IServiceHelper.GetService<IFileService>().LoadCirFile(filePath);
            if (parsedData != null)
            {
                // The satellite channel sets the loop length when present, otherwise the latitude
                // list does; the longitude and latitude lists must hold at least that many
                // entries.
                int sampleCount = parsedData.Data.Satellites?.Count ?? parsedData.Data.LatitudeMinutes.Count;
                List<Point> samples = new List<Point>();
                for (int i = 0; i < sampleCount; i++)
                {
                    // Skip samples without a proper satellite lock.
                    if (parsedData.Data.Satellites == null || parsedData.Data.Satellites[i] >= 4)
                    {
                        // X is longitude minutes and Y is negated latitude minutes, so that north
                        // points up on a screen whose Y axis grows downward.
                        samples.Add(new Point(parsedData.Data.LongitudeMinutes[i], -parsedData.Data.LatitudeMinutes[i]));
                    }
                }

                // An empty sample list keeps the previous user defined layout rather than clearing
                // it.
                if (samples.Count > 0)
                {
                    sessionsModel.UserDefinedCircuitLayoutSamples = samples;
                }
            }

            await mapService.RedrawMapAsync(true);
        }

        /// <summary>
        /// Changes the sector generation mode and refreshes the map.
        /// </summary>
        private async Task ChangeSectorGenerationModeAsync(SectorGenerationModeMessage message)
        {
            // The new mode is saved to the settings file before sectors are regenerated with it.
            generalSettingsModel.SectorGenerationMode = message.Value;
            fileService.SaveSettings();

            await RegenerateSectorsAsync();

            // Map settings are applied after regeneration and before the refresh, so the refresh
            // uses the new sectors and settings.
            mapService.ApplySettings();
            await mapService.RefreshMapAsync();
        }

        /// <summary>
        /// Realigns the laps and updates the lap deltas against the given reference lap.
        /// </summary>
        private async Task UpdateReferenceLapAsync(ILapViewModel referenceLapViewModel)
        {
            (ISessionModel sessionModel, ILapModel lapModel) = sessionService.GetSessionModelAndLapModelMatchingKey(referenceLapViewModel.Key);

            // The laps are realigned before any deltas are recomputed, so the deltas are based on
            // the aligned data.
            await sessionService.AlignLaps();
            sessionService.UpdateLapDeltasForSessionView();

            // Graph deltas are recomputed only when the reference lap's key resolved to both a
            // session and a lap.
            if (lapModel != null && sessionModel != null)
            {
                // ToList builds a new list, so adding the ideal laps below leaves the session's
                // own LapModels unchanged.
                List<ILapModel> lapModels = sessionModel.LapModels.ToList();
                if (sessionModel.IdealLapModel != null)
                {
                    lapModels.Add(sessionModel.IdealLapModel);
                }

                if (sessionsModel.IdealLapModel != null)
                {
                    lapModels.Add(sessionsModel.IdealLapModel);
                }

                // The reference lap is compared against every lap of its session plus the
                // session's ideal lap and the ideal lap across all sessions, when these exist.
                sessionService.UpdateLapDeltasForGraphView(lapModel, lapModels);
            }
        }
    }
}
