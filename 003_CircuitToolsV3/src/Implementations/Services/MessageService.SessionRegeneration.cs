/*
 * Rebuilds one session's lap models after its finish or start/finish split point changes. First it
 * forces lap mode and tears down the session's video, map laps and graph channels. It then
 * recomputes lap data from the session's raw data, hands the new gates to the session service, and
 * rebuilds the graph channel selection in a fixed order. Afterwards it may build an ideal-lap
 * video and, if the selected session has no laps to show, broadcasts a switch to all-sessions
 * mode.
 */
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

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
        IRecipient<CircuitToolsV3.Implementations.Views.ResetReferenceLapMessage>,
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
        private async Task RegenerateSessionModelsAsync(ISessionModel iSessionModel, SplitPoint newFinish, SplitPoint newStartFinish)
        {
            // Calls this class's own handler directly instead of sending through the messenger, so
            // lap mode is applied before the video, map laps and graph are torn down.
            Receive(Messages.SessionModeChangedMessage.Create(Enums.SessionMode.Laps));
            videoService.RemoveSession(iSessionModel.Key);

            foreach (var lapModel in iSessionModel.LapModels)
            {
                mapService.RemoveLapFromMap(lapModel.Key);
            }

            graphService.ClearChannelsAndGraph();

            // The raw session data feeds both the custom lap data below and the regeneration call;
            // the second output is discarded.
            var data = dataService.Get(iSessionModel.Key, out var _);
            // Collects whichever of the two new gates were supplied; a null argument leaves that
            // gate out of the follow-on tasks.
            var gateTimingsToRemove = new List<SplitPoint>();
            if (newFinish is not null)
            {
                gateTimingsToRemove.Add(newFinish);
            }
            if (newStartFinish is not null)
            {
                gateTimingsToRemove.Add(newStartFinish);
                var circuitService = IServiceHelper.GetService<ICircuitService>();
                // Lap data is recomputed from the new start/finish paired with the sessions
                // model's current finish, before regeneration runs.
                iSessionModel.CustomLapData = circuitService.GetLapData(data, newStartFinish, sessionsModel.Finish);
            }

            await sessionService.RegenerateSessionModels(iSessionModel,
                                                    data,
                                                    newStartFinish,
                                                    newFinish);

            await sessionService.SessionGenerationFollowOnTasks(gateTimingsToRemove);
            // The available channels are set first, so that settings and defaults have channels to
            // select from; the selection state is refreshed last.
            graphService.SetAvailableChannels();
            graphService.ApplyChannelSelectionFromSettings();
            graphService.SelectDefaultGraphChannels();
            graphService.UpdateGraphChannelSelectionState();

            if (generalSettingsModel.AutogenerateIdealLap && iSessionModel.LapModels.Count > 0) 
			{
                // The video service is given the session's position in the sessions list, not its
                // key.
                int sessionIndex = sessionsModel.SessionModels.IndexOf(iSessionModel);
				videoService.CreateIdealLapVideo(sessionIndex);
			}

            var selectedSession = sessionService.GetSelectedSession();
            // A null CustomLapData does not compare equal to zero. So the switch happens only when
            // no circuits are loaded, or when the selected session's custom lap data reports zero
            // laps.
            if (selectedSession is not null && (sessionsModel.CircuitModels.Count == 0 || selectedSession.CustomLapData?.LapCount == 0))
            {
                // Unlike the call at the top, this goes through the messenger so every registered
                // recipient sees the mode change.
                Messenger.Send(Messages.SessionModeChangedMessage.Create(Enums.SessionMode.All));
            }
        }
    }
}
