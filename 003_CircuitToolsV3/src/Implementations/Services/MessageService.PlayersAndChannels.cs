/*
 * Handles messenger messages about sessions, laps, graph channels, video players, the sync cursor
 * and split points for the partial MessageService. The handlers read and change shared state held
 * in fields (sessionsViewModel, sessionsModel, graphViewModel, videoViewModel, mapViewModel,
 * generalSettingsModel) and hand the real work to session, graph, video, settings and file
 * services. Request messages such as LapListRequestMessage and SplitPointsRequestMessage are
 * answered through Reply, so the sender gets the result back. SyncTokenMessage turns the graph
 * cursor into a video time and seeks the controlling player, while CancelSignalMessage tears down
 * every session and resets circuit and sector state.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using Melmevo.LapTiming;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MessageService : ServiceBase, IMessageService, IInitializeService,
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
        // Saves the session's settings; with a null payload it falls back to the session whose
        // view model is the first to have any laps, matched to its model by key, and saves nothing
        // if no model matches.
        public void Receive(SessionModelChangedMessage message)
        {
            var sessionModel = message.Value;
            if (sessionModel == null)
            {
                var activeSessionKey = sessionsViewModel.SessionViewModels.FirstOrDefault(s => s.LapViewModels.Any())?.Key;
                var activeSession = sessionsModel.SessionModels.FirstOrDefault(s => s.Key == activeSessionKey);
                if (activeSession != null)
                {
                    sessionModel = activeSession;
                }
                else
                {
                    return;
                }
            }

            // Settings are copied from the session before SaveSettings so the written file holds
            // them.
            settingsService.SessionToSettings(sessionModel);
            fileService.SaveSettings();
        }

        // Replies with the laps to show. In All mode it uses each session's whole-session view
        // model, skipping nulls. Otherwise, for each session in order, it adds the selected laps,
        // then that session's ideal lap if selected, and last the cross-session ideal lap if
        // selected. Example: session A with laps 2 and 5 selected and session B with only its
        // ideal lap selected gives [A2, A5, B-ideal].
        public void Receive(LapListRequestMessage message)
        {
            var lapViewModels = new List<ILapViewModel>();
            if (generalSettingsModel.SessionMode == SessionMode.All)
            {
                lapViewModels.AddRange(sessionsViewModel.SessionViewModels.Select(s => s.WholeSessionViewModel).Where(l => l != null));
            }
            else
            {
                foreach (var sessionViewModel in sessionsViewModel.SessionViewModels)
                {
                    lapViewModels.AddRange(sessionViewModel.LapViewModels.Where(l => l.IsSelected));
                    if (sessionViewModel.IdealLapViewModel?.IsSelected ?? false)
                    {
                        lapViewModels.Add(sessionViewModel.IdealLapViewModel);
                    }
                }

                if (sessionsViewModel.IdealLapViewModel != null && sessionsViewModel.IdealLapViewModel.IsSelected)
                {
                    lapViewModels.Add(sessionsViewModel.IdealLapViewModel);
                }
            }

            message.Reply(lapViewModels);
        }

        [ExcludeFromCodeCoverage]
        public void Receive(VideoPlayerMessage message)
        {
            var playerControl = message.Value;

            // The key is passed through TrimFull before lookup; an unknown lap creates no player.
            var iLapModel = sessionService.GetLapModel(playerControl.Key.TrimFull());
            if (iLapModel == null)
            {
                return;
            }

            videoService.InstantiateMediaPlayer(playerControl, iLapModel, message.Control);
        }

        [ExcludeFromCodeCoverage]
        public async void Receive(VideoPlayerUpdateMessage message)
        {
            // The key is looked up as given, without trimming; a missing lap model or lap view
            // model ends the update with nothing changed.
            var iLapModel = sessionService.GetLapModel(message.Value.Key);
            if (iLapModel == null)
            {
                return;
            }

            var iLapViewModel = sessionService.GetLapViewModel(iLapModel.Key);
            if (iLapViewModel == null)
            {
                return;
            }

            var sessions = sessionService.GetAviTimesFromSessionContainingLap(iLapViewModel.Key);
            // The combined time is read before the player is replaced, so the graph cursor is set
            // to where the old player was.
            var currentCombinedTimeMilliseconds = message.Value.CombinedCurrentTimeMilliseconds;

            // The player is rebuilt so that it takes its lap's current media and draw options.
            await ReplacePlayerAsync(message, iLapModel, iLapViewModel, sessions, currentCombinedTimeMilliseconds);

            // The cursor is set in seconds on a separate task that is not awaited; for example
            // 83500 ms becomes 83.5.
            Task.Factory.StartNew(() => graphService.SetControllingPlayerCursorPosition(currentCombinedTimeMilliseconds / 1000m));
        }

        public void Receive(SessionViewMessage message)
        {
            sessionService.UpdateSessionsSummaryData(message.Value);
        }

        // Ignored when there is no controlling player or it is playing. A true payload only
        // reports the player's absolute time; a false one moves the video to the graph cursor.
        public void Receive(SyncTokenMessage message)
        {
            var currentLapMapViewModel = videoViewModel.ControllingPlayer;
            if (currentLapMapViewModel == null || currentLapMapViewModel.State == PlayerState.Playing)
            {
                return;
            }

            var isTimeMode = message.Value;

            var cursorValue = graphViewModel.CursorValue;
            var seekMode = generalSettingsModel.SessionMode == SessionMode.All ? GraphMode.Time : graphViewModel.GraphMode;  //Override if in overlay mode
            var model = sessionService.GetSessionModelAndLapModelMatchingKey(currentLapMapViewModel.Key);
            var lapModel = model.Item2;

            if (lapModel == null)
            {
                return;
            }

            double relativeTimeMilliseconds;

            if (isTimeMode)
            {
                if (currentLapMapViewModel.MediaPlayer != null)
                {
                    var currentTimeMilliseconds = currentLapMapViewModel.MediaPlayer.Time;
                    // Media time is relative to the current file, so that file's start offset is
                    // added; for example 12000 ms into a file starting at 60000 ms gives 72000.
                    currentTimeMilliseconds += Convert.ToInt64(currentLapMapViewModel.AviStartTimesMilliseconds[currentLapMapViewModel.CurrentFile]);
                    Messenger.Send(SynchTimeChangedMessage.Create(currentTimeMilliseconds));
                }
                return;
            }

            // A NaN cursor means no cursor position, so no seek happens.
            if (double.IsNaN(cursorValue))
            {
                return;
            }

            var channelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;

            // Converts the cursor to seconds from lap start. Distance mode asks the graph view
            // model. Position mode finds the sample at the cursor distance, clamped to the last
            // sample, and subtracts the first sample's elapsed time; for example 125.4 minus 100.0
            // gives 25.4. Time mode uses the cursor as it is.
            var relativeGraphNumber = seekMode switch
            {
                GraphMode.Distance => graphViewModel.DistanceCursorToVideoCursor(),
                GraphMode.Position => lapModel.SampleModels[Math.Min((int)lapModel.FindPositionAtDistance(cursorValue), lapModel.SampleModels.Count - 1)].GetChannelValue(channelName) -
                                      lapModel.SampleModels[0].GetChannelValue(channelName),
                _ => cursorValue,
            };

            // Example: 25.4 s with a combined start of 300000 ms gives 325400 ms; in All mode the
            // player's own start time is also added. The cast below drops any fraction.
            relativeTimeMilliseconds = relativeGraphNumber * 1000 + currentLapMapViewModel.CombinedStartTimeMilliseconds;
            if (generalSettingsModel.SessionMode == SessionMode.All)
            {
                relativeTimeMilliseconds += currentLapMapViewModel.StartTimeMilliseconds;
            }
            currentLapMapViewModel.CombinedCurrentTimeMilliseconds = (long)relativeTimeMilliseconds;

            videoService.SeekPlayer(currentLapMapViewModel, currentLapMapViewModel.CombinedCurrentTimeMilliseconds, 0);

            if (mapViewModel.SelectedSector.HasValue)
            {
                if (mapViewModel.SectorIndexes.TryGetValue(mapViewModel.SelectedSector.Value, out var indexes))
                {
                    // Moving the cursor more than half an index outside the selected sector clears
                    // the selection; with indexes (10, 20), 9.4 clears and 9.6 keeps it.
                    if (graphViewModel.CursorValue < indexes.Item1 - .5 || graphViewModel.CursorValue > indexes.Item2 + .5)
                    {
                        Messenger.Send(SectorClearMessage.Create(mapViewModel.SelectedSector.Value, SectorClearMessage.DisplaySource.Chart));
                    }
                }
            }
        }

        public void Receive(ChannelSelectedMessage message)
        {
            // Each channel change is followed by rebuilding and saving the selected channel list,
            // so the saved file follows the graph.
            graphService.AddOrRemoveGraphChannel(message.Value);
            UpdateSelectedChannels();
        }

        public void Receive(ChannelsSelectionMessage message)
        {
            message.Value.ForEach(graphService.AddRemoveChannel);
            UpdateSelectedChannels();
        }

        // Replaces SelectedChannels with every checked channel in the tree, storing name, channel
        // type as group name and graph index, then writes the channel settings file.
        private void UpdateSelectedChannels()
        {
            channelSettingsModel.SelectedChannels = graphViewModel.ChannelListRoot.GetChannels().Where(s => s.IsChecked)
                                                                  .Select(s => new ChannelSettingsChannelModel { ChannelName = s.Channel.Channel.Name, GroupName = s.Channel.ChannelType.ToString(), GraphIndex = s.Channel.GraphIndex }).ToList();
            fileService.SaveChannelSettings();
        }

        public void Receive(SplitPointsRequestMessage message)
        {
            // Uses the reference lap's session when a reference lap exists, otherwise the selected
            // session; with neither, no reply is sent.
            var session = sessionsViewModel.ReferenceLapViewModel != null ? sessionService.GetSessionModelAndLapModelMatchingKey(sessionsViewModel.ReferenceLapViewModel.Key).Item1 : sessionService.GetSelectedSession();
            if (session == null)
            {
                return;
            }

            var circuitModel = sessionsModel.CircuitModels.FirstOrDefault(c => c.Name == sessionsModel.CircuitName);

            var listOfSplits = sessionsModel.Splits.ToList();

            // Fallback order: session splits, then start/finish and finish with nulls dropped,
            // then the original splits of the circuit named by CircuitName, then the global
            // splits. Sectors are appended in every case.
            if (listOfSplits.Count == 0)
            {
                listOfSplits = new List<SplitPoint> { sessionsModel.StartFinish, sessionsModel.Finish }.Where(s => s != null).ToList();
            }
            if (listOfSplits.Count == 0 && circuitModel != null)
            {
                listOfSplits = circuitModel.OriginalSplits.Cast<SplitPoint>().ToList();
            }
            if (listOfSplits.Count == 0)
            {
                listOfSplits = Global.Instance.Splits.ToList();
            }
            listOfSplits.AddRange(sessionsModel.Sectors);

            var listOfClonedSplits = new List<SplitPoint>();
            // Null entries are dropped; the reply holds the same SplitPoint instances, not copies.
            foreach (var split in listOfSplits)
            {
                if (split != null)
                {
                    listOfClonedSplits.Add(split);
                }
            }

            message.Reply(listOfClonedSplits);
        }

        public void Receive(CancelSignalMessage message)
        {
            // Each session is run through the SessionViewModelChangedMessage handler while looping
            // over a copy, so changes that handler makes to SessionViewModels do not break the
            // loop.
            foreach (var session in new ConcurrentQueue<ISessionViewModel>(sessionsViewModel.SessionViewModels))
            {
                ((IRecipient<SessionViewModelChangedMessage>)this).Receive(SessionViewModelChangedMessage.Create(session));
            }

            graphService.ClearChannelsAndGraph();

            sessionsModel.StartFinish = null;
            sessionsModel.Finish = null;
            sessionsModel.CircuitName = String.Empty;
            sessionsModel.UserDefinedSectors.Clear();
            sessionsModel.UserDefinedCircuitLayoutSamples = null;
            sessionsModel.IdealLapModel = null;
            sessionsModel.AviStartTimes.Clear();
            sessionsModel.IdealLapSources.Clear();
            sessionsModel.Sectors.Clear();
            sessionsModel.CircuitModels.Clear();
            generalSettingsModel.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
            // Global splits are cleared and the gate width set to 40 before the virtual gate
            // information is recalculated, so the recalculation uses the reset values.
            Global.Instance.Splits.Clear();
            Global.Instance.GateWidthMetres = 40;
            LapTiming.CalculateVirtualGateInformation();

            // The map is refreshed and any sector editing is ended with an empty list of edited
            // splits.
            mapViewModel.UpdateMapVisibility();
            mapViewModel.IsEditingSectors = false;
            mapViewModel.EditedSectorSplits = new List<MapDataPoint>();
        }

        // Clears user-defined sectors if the collection exists; the generation mode falls back to
        // MaxSpeed only when it was UserDefined, and other modes are kept.
        private void ResetUserDefinedSectors()
        {
            sessionsModel.UserDefinedSectors?.Clear();
            if (generalSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined)
            {
                generalSettingsModel.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
            }
        }

        // Points the first video file name of each session's ideal lap at the placeholder path,
        // but only where both the ideal lap view model and model exist, and records those session
        // indexes.
        private void RegenerateIdealLapVideos()
        {
            var sessionIndexes = new List<int>();
            for (var index = 0; index < sessionsModel.SessionModels.Count; index++)
            {
                // Reads SessionViewModels by the same index as SessionModels, so it needs at least
                // as many view models, in the same order.
                var idealLapViewModel = sessionsViewModel.SessionViewModels[index].IdealLapViewModel;
                var idealLapModel = sessionsModel.SessionModels[index].IdealLapModel;
                if (idealLapViewModel != null && idealLapModel != null)
                {
                    idealLapModel.VideoFilenames[0] = ChannelNameResolver.IdealPlaceholderPath;
                    sessionIndexes.Add(index);
                }
            }

            // The placeholder paths stay set even when automatic generation is off; then no videos
            // are created.
            if (!generalSettingsModel.AutogenerateIdealLap)
            {
                return;
            }

            foreach (var sessionIndex in sessionIndexes)
            {
                videoService.CreateIdealLapVideo(sessionIndex);
            }

            // With more than one session, a null index asks for the combined ideal lap video as
            // well.
            if (sessionsModel.SessionModels.Count > 1)
            {
                videoService.CreateIdealLapVideo(null);
            }
        }
    }
}
