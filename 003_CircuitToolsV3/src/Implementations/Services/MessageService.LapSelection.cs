/*
 * Handles lap selection: changes of reference lap, adding or removing one lap from the video,
 * graph and map views, and reloading the lap table while keeping the current selection. Both
 * change paths ask the session service to reassign lap colours and pass the returned selected laps
 * to the video players, so assignment must come before applying. They then refresh graph data and
 * the map. ReloadLapsAsync changes only IsSelected flags and table refreshes, and marshals each
 * change to the UI thread one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Views;
using Application = System.Windows.Application;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : ServiceBase, IMessageService, IInitializeService,
                              IRecipient<ChannelSelectedMessage>, IRecipient<ChannelsSelectionMessage>,
                              IRecipient<ResetRequestMessage>, IRecipient<CircuitChangedMessage>,
                              IRecipient<StepChangeMessage>, IRecipient<SyncTokenMessage>,
                              IRecipient<LibraryRefreshMessage>, IRecipient<LoadFileMessage>,
                              IRecipient<SaveFileMessage>, IRecipient<LapKeyMessage>,
                              IRecipient<WindowLayoutMessage>, IRecipient<LapTimeEditMessage>,
                              IRecipient<FolderPathMessage>, IRecipient<VideoPlayerMessage>,
                              IRecipient<FileOpenRequestMessage>, IRecipient<SessionSelectedMessage>,
                              IRecipient<ToggleRequestMessage>, IRecipient<VideoPlayerChangedMessage>,
                              IRecipient<LapListRequestMessage>, IRecipient<LapChangedMessage>,
                              IRecipient<VideoPlayerUpdateMessage>, IRecipient<SortDescriptionRequestMessage>,
                              IRecipient<ResetReferenceLapMessage>, IRecipient<SessionModelChangedMessage>,
                              IRecipient<VboOpenDialogueSettingsMessage>, IRecipient<NullableBoolChangedMessage>,
                              IRecipient<SectorClearMessage>, IRecipient<RefreshSignalMessage>,
                              IRecipient<SessionViewModelChangedMessage>, IRecipient<SessionModeChangedMessage>,
                              IRecipient<CancelSignalMessage>, IRecipient<SplitPointMessage>,
                              IRecipient<RegionChangeMessage>, IRecipient<SectorGenerationModeMessage>,
                              IRecipient<SplitPointsRequestMessage>, IRecipient<FlagChangedMessage2>,
                              IRecipient<SessionViewMessage>, IRecipient<SettingsVisibilityMessage>,
                              IRecipient<SplitPointListMessage>, IRecipient<CircuitVboxTypeMessage>,
                              IRecipient<VboOpenDialogSettingsRequest>, IRecipient<ProgressStatusMessage>,
                              IRecipient<ViewFullScreenMessage>, IRecipient<ViewDisplayStateMessage>
{
    // Runs the shared refresh at the end even when message.Value is null, so a null message still
    // reapplies colours and redraws the graph, sector bar and map.
    private async Task ExecuteAsync(LapChangedMessage message)
    {
        // Handle change of reference lap
        if (message.Value is not null)
        {
            // A lap the user chooses stays until it is reset or deselected; the program's own pick
            // is already the reference lap and leaves "always fastest" on.
            if (message.Value.IsReferenceLap && !Equals(message.Value, sessionsViewModel.ReferenceLapViewModel))
            {
                sessionsViewModel.ReferenceLapAlwaysFastest = false;
                sessionService.SetReferenceLap(message.Value);
            }

            // Only a lap that now equals the current reference lap triggers
            // UpdateReferenceLapAsync; other lap changes go straight to the reference handling and
            // refresh below.
            if (Equals(message.Value, sessionsViewModel.ReferenceLapViewModel))
            {
                await UpdateReferenceLapAsync(message.Value);
            }
        }

        // Runs whatever lap the message carried, so the current reference lap always sets the
        // controlling video player and the summary table handling.
        if (sessionsViewModel.ReferenceLapViewModel is { } referenceLapViewModel)
        {
            videoService.SetControllingPlayer(referenceLapViewModel.Key);

            // With exactly two summary rows, the second row becomes the reference lap; for example
            // rows [A, B] with reference C become [A, C]. An ideal reference lap, or any other row
            // count, leaves the table unchanged.
            if (sessionsViewModel.SummaryLapViewModels.Count == 2 && !referenceLapViewModel.IsIdealLap)
            {
                if (IsOnUiThread)
                {
                    sessionsViewModel.SummaryLapViewModels[1] = referenceLapViewModel;
                }
                else
                {
                    // Off the UI thread the row change is queued and not awaited, so the steps
                    // below can run before the row is replaced.
                    _ = InvokeOnUiThreadAsync(() =>
                    {
                        sessionsViewModel.SummaryLapViewModels[1] = referenceLapViewModel;
                    });
                }
            }

            // Called for every reference lap found here, including a lap already passed to
            // SetReferenceLap a few lines above.
            sessionService.SetReferenceLap(referenceLapViewModel);

            // Handle changes to the summary table messages.
            await HandleSummaryTableSelectionLogicAsync(referenceLapViewModel);
        }

        // Assigns colours to linked data
        var selectedLaps = sessionService.AssignColoursToSelectedLaps();
        sessionService.AssignColoursToSectors();

        // Uses the laps returned by the colour assignment just made, so players get the new
        // colours.
        videoService.ApplyLapColoursToPlayers(selectedLaps);

        graphService.RefreshDataSeries();
        graphService.UpdateSectorBar();
        await mapService.RefreshMapAsync();
    }

    // Adds or removes one lap from the video, graph and map depending on its IsSelected flag;
    // newCurrentCombinedTimeMilliseconds is used only when a player is added.
    private async Task UpdateSelectedLapAsync(ILapViewModel iLapViewModel, long newCurrentCombinedTimeMilliseconds)
    {
        // Pause the lap's player if it is playing before changing the selection.
        var playerViewModel =
            videoViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iLapViewModel.Key));
        // Only a player for this lap's key that is playing causes the pause; a missing player or
        // media player skips it.
        if (playerViewModel?.MediaPlayer?.State == PlayerState.Playing)
        {
            await videoService.HandleChangePlayerState(PlayerStateChangeMessage.Create(PlayerState.Paused));
        }

        // A key with no lap model ends here, after any pause, with no view or colour changes.
        if (sessionService.GetLapModel(iLapViewModel.Key) is not { } lapModel)
        {
            return;
        }

        // Laps are aligned before the lap is added to or removed from any view.
        if (!lapModel.IsAligned)
        {
            await sessionService.AlignLaps();
        }

        if (!iLapViewModel.IsSelected)
        {
            videoService.RemovePlayer(iLapViewModel.Key);
            graphService.RemoveLapFromGraph(iLapViewModel.Key);
            mapService.RemoveLapFromMap(lapModel.Key);

            // ClearSelection is queued at background priority and awaited, so it has finished
            // before colours are reassigned.
            await Application.Current.Dispatcher.InvokeAsync(ClearSelection, DispatcherPriority.Background);
        }

        // Assigns colours to linked data
        var selectedLaps = sessionService.AssignColoursToSelectedLaps();

        if (iLapViewModel.IsSelected)
        {
            var selectedAviFileTimes = sessionService.GetAviTimesFromSessionContainingLap(iLapViewModel.Key);
            videoService.AddPlayer(lapModel, iLapViewModel, selectedAviFileTimes,
                newCurrentCombinedTimeMilliseconds);
            graphService.AddLapToGraph(lapModel);
            mapService.AddLapToMap(lapModel, iLapViewModel);
        }

        // Applied after AddPlayer, so a newly added player also receives its colour.
        videoService.ApplyLapColoursToPlayers(selectedLaps);
        graphService.ApplyLapColoursToGraph(selectedLaps);

        graphService.RefreshDataSeries(null);

        await mapService.RefreshMapAsync();
        // Sent last, after the map refresh has been awaited.
        SendSessionsChanged();
    }

    // Clears and restores the selection around a lap table refresh, reusing the same lap view
    // model objects.
    private async Task ReloadLapsAsync(List<ILapViewModel> currentlySelectedLaps)
    {
        // Captured before any deselection, since only ideal laps still marked selected are kept
        // and restored later.
        var idealLapViewModels = sessionsViewModel.SessionViewModels
            .Where(SessionHasIdealLap)
            .Select(GetIdealLapViewModel)
            .Where(x => x.IsSelected)
            .ToList();

        // Deselect all laps on screen.
        foreach (var iLapViewModel in currentlySelectedLaps)
        {
            await InvokeOnUiThreadAsync(() =>
            {
                iLapViewModel.IsSelected = false;
            });
        }

        foreach (var idealLapViewModel in idealLapViewModels)
        {
            if (idealLapViewModel == null)
            {
                continue;
            }

            await InvokeOnUiThreadAsync(() =>
            {
                idealLapViewModel.IsSelected = false;
            });
        }

        // The lap table is refreshed while no captured lap is selected.
        await InvokeOnUiThreadAsync(RefreshLapTable);

        // Select the same laps again.
        foreach (var iLapViewModel in currentlySelectedLaps)
        {
            await InvokeOnUiThreadAsync(() =>
            {
                iLapViewModel.IsSelected = true;
            });
        }

        foreach (var idealLapViewModel in idealLapViewModels)
        {
            if (idealLapViewModel == null)
            {
                continue;
            }

            await InvokeOnUiThreadAsync(() =>
            {
                idealLapViewModel.IsSelected = true;
            });
        }

        // The summary table is refreshed only after every lap and ideal lap has been reselected.
        await InvokeOnUiThreadAsync(RefreshSummaryTable);
    }
}
