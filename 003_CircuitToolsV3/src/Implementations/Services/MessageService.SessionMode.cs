/*
 * Rebuilds the graph, video and map when the session mode changes. The current series properties
 * are captured, every session is removed from the graph and video services, and the sector bar and
 * map are cleared. SessionMode.All then re-adds each whole session by index; any other mode clears
 * lap highlights and series, picks each session's fastest lap and replays the selected and ideal
 * laps. Finally the saved series properties and the axis range are reapplied and the map is
 * refreshed, all between a PreserveStateMessage true send and a false send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Charts;
using Melmevo.DataTypes;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Provides an implementation for the Interface <see cref="IMessageService"/> and defines the behaviour
/// when a message is passed from one viewModel to another.
/// </summary>
public partial class MessageService : ServiceBase, IMessageService, IInitializeService,
    IRecipient<ChannelSelectedMessage>, IRecipient<ChannelsSelectionMessage>, IRecipient<ResetRequestMessage>,
    IRecipient<CircuitChangedMessage>, IRecipient<StepChangeMessage>, IRecipient<SyncTokenMessage>,
    IRecipient<LibraryRefreshMessage>, IRecipient<LoadFileMessage>, IRecipient<SaveFileMessage>,
    IRecipient<LapKeyMessage>, IRecipient<WindowLayoutMessage>, IRecipient<LapTimeEditMessage>,
    IRecipient<FolderPathMessage>, IRecipient<VideoPlayerMessage>, IRecipient<FileOpenRequestMessage>,
    IRecipient<SessionSelectedMessage>, IRecipient<ToggleRequestMessage>, IRecipient<VideoPlayerChangedMessage>,
    IRecipient<LapListRequestMessage>, IRecipient<LapChangedMessage>, IRecipient<VideoPlayerUpdateMessage>,
    IRecipient<SortDescriptionRequestMessage>, IRecipient<ResetReferenceLapMessage>, IRecipient<SessionModelChangedMessage>,
    IRecipient<VboOpenDialogueSettingsMessage>, IRecipient<NullableBoolChangedMessage>, IRecipient<SectorClearMessage>,
    IRecipient<RefreshSignalMessage>, IRecipient<SessionViewModelChangedMessage>, IRecipient<SessionModeChangedMessage>,
    IRecipient<CancelSignalMessage>, IRecipient<SplitPointMessage>, IRecipient<RegionChangeMessage>,
    IRecipient<SectorGenerationModeMessage>, IRecipient<SplitPointsRequestMessage>, IRecipient<FlagChangedMessage2>,
    IRecipient<SessionViewMessage>, IRecipient<SettingsVisibilityMessage>, IRecipient<SplitPointListMessage>,
    IRecipient<CircuitVboxTypeMessage>, IRecipient<VboOpenDialogSettingsRequest>, IRecipient<ProgressStatusMessage>,
    IRecipient<ViewFullScreenMessage>, IRecipient<ViewDisplayStateMessage>
{
    /// <summary>
    /// Rebuilds the graph, video and map content for the session mode carried by the message.
    /// </summary>
    /// <param name="message">Message holding the new session mode.</param>
    /// <returns><see cref="Task"/></returns>
    private async Task ChangeSessionModeAsync(SessionModeChangedMessage message)
    {
        // The matching false send is the last step, so every change below falls between the two.
        IServiceHelper.Send(PreserveStateMessage.Create(true));
        // Captured before any series is removed so that RefreshDataSeries can reapply it after the
        // rebuild; taken later, it would reflect the emptied or rebuilt series.
        List<DataSeriesProperties> seriesProperties = graphViewModel.GraphData.Select(DataSeriesProperties.Create).ToList();
        generalSettingsModel.SessionMode = message.Value;
        // Only SessionMode.All takes the whole-session path; every other mode value takes the lap
        // path.
        bool showAllSessions = message.Value == SessionMode.All;

        // The keys are copied with ToList, so the loop works on a fixed snapshot of the session
        // keys.
        foreach (string sessionKey in sessionsModel.SessionModels.Select(s => s.Key).ToList())
        {
            graphService.RemoveSession(sessionKey);
            videoService.RemoveSession(sessionKey);
        }

        // Both modes start from an empty sector bar and map before content is added back.
        graphService.ResetSectorBar();
        mapService.ClearMap(true);

        if (showAllSessions)
        {
            // The loop index goes to AddWholeSessionModelToGraphVideoMap, so the third session is
            // added with index 2.
            for (int i = 0; i < sessionsModel.SessionModels.Count; i++)
            {
                // ElementAtOrDefault returns null if the index is past the end, and that case is
                // skipped.
                ISessionModel? sessionModel = sessionsModel.SessionModels.ElementAtOrDefault(i);
                if (sessionModel != null)
                {
                    AddWholeSessionModelToGraphVideoMap(sessionModel, i);
                }
            }
        }
        else
        {
            foreach (ISessionViewModel sessionViewModel in sessionsViewModel.SessionViewModels)
            {
                foreach (ILapViewModel lapViewModel in sessionViewModel.LapViewModels)
                {
                    lapViewModel.IsHighlighted = false;
                }
            }

            // Empties LapModels by removing every entry.
            graphViewModel.LapModels.RemoveAll(_ => true);
            // GraphData is copied first because Remove changes the collection during the loop;
            // each series is disposed only after it is removed.
            foreach (IDataSeries series in graphViewModel.GraphData.ToList())
            {
                graphViewModel.GraphData.Remove(series);
                ((IDisposable)series).Dispose();
            }

            // Lap alignment is reset before SelectFastestLap runs for each session.
            sessionService.ResetLapAlignment();
            foreach (ISessionViewModel sessionViewModel in sessionsViewModel.SessionViewModels)
            {
                sessionService.SelectFastestLap(sessionViewModel);
            }

            // Sorting descending on the bool puts reference laps (true) ahead of the others, so
            // they are added first.
            List<ILapViewModel> selectedLaps = sessionsViewModel.SessionViewModels
                .SelectMany(s => s.LapViewModels.Where(l => l.IsSelected))
                .OrderByDescending(l => l.IsReferenceLap)
                .ToList();
            foreach (ILapViewModel lapViewModel in selectedLaps)
            {
                await UpdateSelectedLapAsync(lapViewModel, 0L);
            }

            // Each session's selected ideal lap is gathered, and the overall ideal lap is appended
            // last if it is selected.
            List<ILapViewModel> idealLaps = sessionsViewModel.SessionViewModels
                .Where(s => s.IdealLapViewModel != null && s.IdealLapViewModel.IsSelected)
                .Select(s => s.IdealLapViewModel)
                .ToList();
            if (sessionsViewModel.IdealLapViewModel != null && sessionsViewModel.IdealLapViewModel.IsSelected)
            {
                idealLaps.Add(sessionsViewModel.IdealLapViewModel);
            }

            foreach (ILapViewModel? idealLap in idealLaps)
            {
                if (idealLap == null)
                {
                    continue;
                }

                await UpdateSelectedLapAsync(idealLap, 0L);
            }

            // Deltas are updated once, after all selected and ideal laps have been added.
            sessionService.UpdateLapDeltasForSessionView();
        }

        // Reapplies the properties captured at the start to the rebuilt series.
        graphService.RefreshDataSeries(seriesProperties);

        Range<double>? range = graphViewModel.XAxis?.ActualRange;
        // A null axis or an empty range is skipped; Min 5 and Max 5 fails the check, while Min 0
        // and Max 120 is stored and followed by a ToggleSignalMessage.
        if (range.HasValue && range.Value.Max > range.Value.Min)
        {
            graphViewModel.CurrentChartRange = range.Value;
            Messenger.Send(ToggleSignalMessage.Create());
        }

        // The map is refreshed after the graph work, and the SessionMode property change is raised
        // once the map refresh has finished.
        await mapService.RefreshMapAsync();
        sessionsViewModel.RaisePropertyChanged("SessionMode");
        IServiceHelper.Send(PreserveStateMessage.Create(false));
    }
}
