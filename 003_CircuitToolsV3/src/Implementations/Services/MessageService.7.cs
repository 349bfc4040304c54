/*
 * Keeps the lap views in step with lap selection, running all of the work through the UI
 * dispatcher. UpdateLapSelectionAsync handles one lap: it pauses playback if that lap's player is
 * playing, aligns laps if needed, removes or adds the lap's player, chart line and map trace, then
 * recolours everything and tells the timing graph to update. RemoveSessions rebuilds the views by
 * clearing every lap and ideal-lap selection, resetting the visualisations, restoring the
 * selections and then refreshing.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MessageService : ServiceBase, IMessageService
    {
        #region Actions

        private async Task UpdateLapSelectionAsync(ILapViewModel iLapViewModel, long newCurrentCombinedTimeMilliseconds)
        {
            // InvokeAsync with an async lambda yields an operation whose result is the lambda's
            // Task, so the outer await gets that Task and the inner await waits until the whole
            // body has finished.
            await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                //Pause the player of this lap while it is being updated
                if (VideoPlayerPanelViewModel.Players.FirstOrDefault(p => string.Equals(p.Key, iLapViewModel.Key))?.MediaPlayer?.State == PlayerState.Playing)
                {
                    // The message carries only the paused state, not this lap's key.
                    await VisualPlayerPanelRepository.HandleChangePlayerState(ChangePlayerStateMessage.Create(PlayerState.Paused));
                }

                var lapModel = LapDataRepository.GetLapModel(iLapViewModel.Key);
                // A lap key with no model ends the update before anything is removed, added or
                // recoloured.
                if (lapModel is null)
                {
                    return;
                }

                if (!lapModel.IsAligned)
                {
                    // Alignment runs before any player, chart line or map trace is added or
                    // removed.
                    await LapDataRepository.AlignLaps();
                }

                if (!iLapViewModel.IsSelected)
                {
                    VisualPlayerPanelRepository.RemovePlayer(iLapViewModel.Key);
                    ChartingVisualisationRepository.RemoveLapFromGraph(iLapViewModel.Key);
                    MapVisualisationRepository.RemoveLapFromMap(lapModel.Key);
                    // Awaiting an empty callback at Background priority lets queued
                    // higher-priority dispatcher work, such as rendering the removals, run before
                    // colours are reassigned.
                    await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }

                // Colours are assigned after a deselected lap has been removed and before a
                // selected lap is added.
                var lapColours = LapDataRepository.AssignColoursToSelectedLaps();

                if (iLapViewModel.IsSelected)
                {
                    var aviTimes = LapDataRepository.GetAviTimesFromSessionContainingLap(iLapViewModel.Key);
                    VisualPlayerPanelRepository.AddPlayer(lapModel, iLapViewModel, aviTimes, newCurrentCombinedTimeMilliseconds);
                    ChartingVisualisationRepository.AddLapToGraph(lapModel);
                    MapVisualisationRepository.AddLapToMap(lapModel, iLapViewModel);
                }

                //apply lap colours to video players and graph
                VisualPlayerPanelRepository.ApplyLapColoursToPlayers(lapColours);
                ChartingVisualisationRepository.ApplyLapColoursToGraph(lapColours);
                ChartingVisualisationRepository.RefreshDataSeries(null);
                await MapVisualisationRepository.RefreshMapAsync();

                // Sent last, so the timing graph updates only after the players, chart and map are
                // refreshed.
                Messenger.Send(TimingGraphStateMessage.Create(TimingGraphStateMessage.UpdateState.Update, null, null));
            });
        }

        private async Task RemoveSessions()
        {
            // Gathers the selected lap view models of every session as a list taken before any
            // selection changes, so the same laps are reselected below.
            var currentlySelectedLaps = SessionViewModels
                .ToList()
                .Select(x => x.LapViewModels)
                .SelectMany(x => x)
                .Where(x => x.IsSelected).ToList();

            await InvokeAsync(async () =>
            {
                // Selected ideal laps are taken only from loaded sessions, and a session without
                // one adds a null entry, which is skipped below.
                var idealLapViewModels = LapsExplorerViewModel.SessionViewModels
                    .Where(x => x.IsLoaded)
                    .Select(x => x.IdealLapViewModel)
                    .Where(x => x is null || x.IsSelected).ToList();

                //Hide all selected laps in lap explorer
                foreach (var iLapViewModel in currentlySelectedLaps)
                {
                    // Each selection change is dispatched and awaited on its own, so they apply
                    // one at a time in list order.
                    await InvokeAsync(() => { iLapViewModel.IsSelected = false; });
                }
                
                //Hide all selected ideal laps in lap explorer
                foreach (var idealLapViewModel in idealLapViewModels)
                {
                    if (idealLapViewModel is null)
                        continue;

                    await InvokeAsync(() => { idealLapViewModel.IsSelected = false; });
                }

                // Visualisations are reset only after every lap and ideal lap has been deselected.
                await InvokeAsync(ResetLapVisualisations);
                
                //Select all laps to allow for player creation
                foreach (var iLapViewModel in currentlySelectedLaps)
                {
                    // Sets IsSelected to true on every lap gathered above.
                    await InvokeAsync(() => { iLapViewModel.IsSelected = true; });
                }
                
                //Select all ideal laps to allow for player creation
                foreach (var idealLapViewModel in idealLapViewModels)
                {
                    if (idealLapViewModel is null)
                        continue;

                    await InvokeAsync(() => { idealLapViewModel.IsSelected = true; });
                }

                await InvokeAsync(RefreshLapVisualisations);
            });
        }

        #endregion
    }
}
