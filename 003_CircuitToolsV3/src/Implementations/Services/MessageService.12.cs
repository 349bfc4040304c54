/*
 * Rebuilds timing gates and laps when the gates change, or when a single session's data is reset.
 * ApplyGateChangesAsync clears every lap from the map and merges the supplied gates with the
 * stored ones. It rebuilds the gates at the configured width, publishes them globally and
 * regenerates all sessions whenever a start/finish gate exists.
 * ResetSessionModelAsync does the same for one session and then refreshes the graph channels. Both
 * read parsed input from parsedDataCache by session key, and both fall back to whole-session
 * display when no laps result.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using Melmevo.LapTiming;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CircuitToolsV3.Implementations.Services
{
    /// <summary>
    /// Service class for Messages
    /// </summary>
    public partial class MessageService
    {
        /// <summary>
        /// Applies new start/finish gates and regenerates the laps of every session.
        /// </summary>
        /// <param name="newStartFinish">The new start/finish gate, or null to keep the current one.</param>
        /// <param name="newFinish">The new finish gate, or null to keep the current one.</param>
        /// <param name="forceLapRecreation">Whether the laps are recreated even if the gates have not moved.</param>
        private async Task ApplyGateChangesAsync(SplitPoint newStartFinish, SplitPoint newFinish, bool forceLapRecreation)
        {
            // Keys are copied with ToList first, so the loop works on a fixed set of keys even if
            // removing laps changes LapModels.
            foreach (var key in this.selectionService.LapModels.Select(x => x.Item1.Key).ToList())
                this.mapService.RemoveLapFromMap(key);

            this.mapService.ClearMap(true);
            await this.mapService.RefreshMapAsync();

            var oldStart = this.dataStore.StartFinish;
            var oldFinish = this.dataStore.Finish;

            // A null argument keeps the stored gate, so passing only a new finish leaves the
            // current start/finish in place.
            newStartFinish ??= oldStart;
            newFinish ??= oldFinish;

            await this.ClearAllLaps();

            var mapGateWidthAsDouble = this.settingsService.GateWidthMetres;
            if (newStartFinish != null)
            {
                // The gate is rebuilt from its coordinates, type and name with the current gate
                // width, so a width change takes effect even when the position is unchanged.
                newStartFinish = SplitPoint.GetEcefSplitPoint(
                    newStartFinish.LatitudeMinutes,
                    newStartFinish.LongitudeMinutes,
                    newStartFinish.LatitudeMinutesMinus10,
                    newStartFinish.LongitudeMinutesMinus10,
                    mapGateWidthAsDouble,
                    newStartFinish.Type,
                    newStartFinish.Name);
            }

            if (newFinish != null)
            {
                newFinish = SplitPoint.GetEcefSplitPoint(
                    newFinish.LatitudeMinutes,
                    newFinish.LongitudeMinutes,
                    newFinish.LatitudeMinutesMinus10,
                    newFinish.LongitudeMinutesMinus10,
                    mapGateWidthAsDouble,
                    newFinish.Type,
                    newFinish.Name);
            }

            // The list holds the start/finish first, then the finish; it is empty when neither
            // gate exists.
            var list = newStartFinish != null ? new List<SplitPoint>(1) { newStartFinish } : new List<SplitPoint>();
            if (newFinish != null)
                list.Add(newFinish);

            // The splits and width are published globally before the virtual gate information is
            // recalculated.
            Global.Instance.Splits = new ObservableCollection<SplitPoint>(list);
            Global.Instance.GateWidthMetres = this.settingsService.GateWidthMetres;
            LapTiming.CalculateVirtualGateInformation();

            // Settings are saved whichever branch follows.
            this.configurationService.SaveSettings();

            // Without a start/finish gate there are no laps, so each session is added whole to the
            // graph, video and map.
            if (newStartFinish == null)
            {
                foreach (var sessionModel in this.dataStore.SessionModels)
                    this.AddWholeSessionModelToGraphVideoMap(sessionModel);

                this.graphService.ApplyChannelSelectionFromSettings();
                await RunOnDispatcherAsync(this.graphService.UpdateGraphChannelSelectionState);
                await this.mapService.RefreshMapAsync();
            }
            else
            {
                foreach (var iSessionModel in this.dataStore.SessionModels)
                {
                    // The failure message from the cache is ignored here; the cached input is
                    // passed on as returned.
                    var inputArgs = this.parsedDataCache.Get(iSessionModel.Key, out var _);

                    await this.sessionService.RegenerateSessionModels(iSessionModel, inputArgs, newStartFinish, newFinish);
                }

                // Follow-on tasks run once, after every session has been regenerated, with the
                // same gate list.
                await this.sessionService.SessionGenerationFollowOnTasks(list);

                await RunOnDispatcherAsync(this.graphService.UpdateGraphChannelSelectionState);

                // If regeneration produced no lap view models in any session, the tool switches to
                // All mode and shows whole sessions instead.
                if (!this.viewModelService.SessionViewModels.SelectMany(x => x.LapViewModels).Any())
                {
                    this.settingsService.SessionMode = SessionMode.All;

                    foreach (var sessionModel in this.dataStore.SessionModels)
                        this.AddWholeSessionModelToGraphVideoMap(sessionModel);

                    this.graphService.ApplyChannelSelectionFromSettings();
                    await this.mapService.RefreshMapAsync();
                }
            }
        }

        /// <summary>
        /// Removes a session model from the map and graph and regenerates it against the given gates.
        /// </summary>
        /// <param name="iSessionModel">The session model to regenerate.</param>
        /// <param name="newFinish">The finish gate, if any.</param>
        /// <param name="newStartFinish">The start/finish gate, if any.</param>
        private async Task ResetSessionModelAsync(ISessionModel iSessionModel, SplitPoint newFinish, SplitPoint newStartFinish)
        {
            // Receive is called directly, so only this service handles the switch to lap mode,
            // whereas the later switch to All goes through Messenger to every recipient.
            this.Receive(SessionModeChangedMessage.Create(SessionMode.Laps));

            this.videoService.RemoveSession(iSessionModel.Key);

            foreach (var lapModel in iSessionModel.LapModels)
            {
                this.mapService.RemoveLapFromMap(lapModel.Key);
            }

            this.graphService.ClearChannelsAndGraph();
            var inputArgs = this.parsedDataCache.Get(iSessionModel.Key, out var failureMessage);

            // Here the finish is added before the start/finish, the reverse of the order used in
            // ApplyGateChangesAsync.
            var list = new List<SplitPoint>();

            if (newFinish != null)
                list.Add(newFinish);

            if (newStartFinish != null)
            {
                list.Add(newStartFinish);
                var circuitService = IServiceHelper.GetService<CircuitToolsV3.Interfaces.Services.ICircuitService>();
                // Custom lap data pairs the new start/finish with the finish already held in
                // dataStore, not with newFinish.
                iSessionModel.CustomLapData = circuitService.GetLapData(inputArgs, newStartFinish, this.dataStore.Finish);
            }

            await this.sessionService.RegenerateSessionModels(iSessionModel, inputArgs, newStartFinish, newFinish);

            await this.sessionService.SessionGenerationFollowOnTasks(list);

            // Channels are made available before the saved selection and defaults are applied, and
            // the selection state is updated last.
            this.graphService.SetAvailableChannels();
            this.graphService.ApplyChannelSelectionFromSettings();
            this.graphService.SelectDefaultGraphChannels();
            this.graphService.UpdateGraphChannelSelectionState();
            // An ideal-lap video is made only when the setting is on and regeneration left this
            // session with at least one lap; its index is the session's position in
            // dataStore.SessionModels.
            if (this.settingsService.AutogenerateIdealLap && iSessionModel.LapModels.Count > 0)
            {
                var index = this.dataStore.SessionModels.IndexOf(iSessionModel);
                this.videoService.CreateIdealLapVideo(index);
            }

            var sessionModel = this.sessionService.GetSelectedSession();

            if (sessionModel != null)
            {
                // When CustomLapData is null the LapCount test is false, so the fallback to All
                // happens only if there are no circuits or zero custom laps.
                if (this.dataStore.CircuitModels.Count == 0 || sessionModel.CustomLapData?.LapCount == 0)
                {
                    this.Messenger.Send(SessionModeChangedMessage.Create(SessionMode.All));
                }
            }
        }
    }
}
