/*
 * Rebuilds charts, GPS series and the map when the session display mode changes, and imports a
 * newly added file. A mode change saves the current chart series properties, removes every loaded
 * session from the charts and GPS series, and clears the map. It then shows either whole sessions
 * or a per-lap view, and afterwards reapplies the saved properties, chart range and map. Adding a
 * file imports its sessions, processes the file, restores the preserved chart cursor and then
 * invokes the caller's completion callback, strictly in that order.
 */
using Melmevo.Charts;
using Melmevo.DataTypes;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MessageService : ServiceBase, IMessageService, IInitializeService,
        IRecipient<ExitAppMessage>,
        IRecipient<FileLoadedMessage>,
        IRecipient<AddIdealLapMessage>,
        IRecipient<AddDataSeriesMessage>,
        IRecipient<AddVideoPresentationFileMessage>,
        IRecipient<AddLapTimerFileMessage>,
        IRecipient<AddWhatIfVehicleMessage>,
        IRecipient<RemoveLapFromWhatIfVehicleMessage>,
        IRecipient<AdjustTimeMessage>,
        IRecipient<AlignLapMessage>,
        IRecipient<SessionPathSelectionChangedMessage>,
        IRecipient<SessionMapColorStyleChangedMessage>,
        IRecipient<ClearContentMessage>,
        IRecipient<ShowDirectionalArrowMessage>,
        IRecipient<FlipMapMessage>,
        IRecipient<IdealLapSelectedChangedMessage>,
        IRecipient<AddNewFileMessage>,
        IRecipient<RefreshMapMessage>,
        IRecipient<FitMapMessage>,
        IRecipient<GenerateMapImageMessage>,
        IRecipient<ExitFullScreenMessage>,
        IRecipient<ShowLegendMessage>,
        IRecipient<ShowAllSeriesOnMapChangedMessage>,
        IRecipient<ShowStartFinishOnMapChangedMessage>,
        IRecipient<ResetReferenceLapMessage>,
        IRecipient<ShowSectorOnMapChangedMessage>,
        IRecipient<ShowCornerAnnotationOnMapChangedMessage>,
        IRecipient<ShowCornerAnnotationOnChartChangedMessage>,
        IRecipient<ShowScrutineeringLineMessage>,
        IRecipient<ChangeAutoScaleMessage>,
        IRecipient<SessionModeChangedMessage>,
        IRecipient<RefreshViewMessage>,
        IRecipient<RefreshChartLayoutMessage>,
        IRecipient<AddChartScaleToChartMessage>,
        IRecipient<ToggleCursorLockMessage>,
        IRecipient<ToggleSeriesMarkerMapMessage>,
        IRecipient<ToggleOverlaySeriesFromSameSessionMessage>,
        IRecipient<ToggleOverlaySingleSeriesInMapMessage>,
        IRecipient<ToggleHighLightLapSelectionMessage>,
        IRecipient<ToggleMyLapShowOnChartMessage>,
        IRecipient<ExitCursorLockMessage>,
        IRecipient<ExportSetupMessage>,
        IRecipient<ExportChartMessage>,
        IRecipient<ClearTemperatureUnitMessage>,
        IRecipient<ZoomModeChangedMessage>,
        IRecipient<CommitZoomMessage>,
        IRecipient<ShowZoomHintMessage>
    {
        // Clearing always comes first, so neither branch adds to series or map content left over
        // from the previous mode.
        private async Task ChangeSessionModeAsync(SessionModeChangedMessage message)
        {
            IServiceHelper.Send(ShowWaitScreenMessage.Create(true));

            // The properties are captured before any series are removed, because the removals
            // below drop them and they are reapplied at the end of the method.
            var dataSeriesProperties = CurrentModel.GraphData.Select(DataSeriesProperties.Create).ToList();
            SessionState.SessionMode = message.Value;
            bool isOpenAllSessionPath = message.Value == SessionMode.All;

            #region Remove Series
            // The loop runs over a list copy of the session keys, not over the repository
            // collection itself.
            foreach (var session in SessionRepository.SessionModels.Select(z => z.Key).ToList())
            {
                ChartService.RemoveSession(session);
                GpsSeries.RemoveSession(session);
            }

            ChartService.ResetSectorBar();
            MapCommands.ClearMap(true);
            #endregion

            // In All mode every session is added whole, so none of the lap selection steps in the
            // other branch run.
            if (isOpenAllSessionPath)
            {
                foreach (var model in SessionRepository.SessionModels)
                    AddWholeSessionModelToGraphVideoMap(model);
            }
            else
            {
                foreach (var lapViewModel in CurrentViewModel.SessionViewModels.SelectMany(x => x.LapViewModels))
                    lapViewModel.IsHighlighted = false;

                // This removes every lap that belongs to the full lap list of any loaded session;
                // laps in the current model that belong to no session stay.
                CurrentModel.LapModels.RemoveAll(x => SessionRepository.SessionModels.SelectMany(z => z.FullLapModels).ToList().Contains(x));

                // Series that have any entry without a session are taken out and disposed; the
                // ToList snapshot lets the loop remove items from GraphData while it goes over
                // them.
                foreach (var dataStream in CurrentModel.GraphData.Where(x => x.Series.Any(z => z.Session == null)).ToList())
                {
                    CurrentModel.GraphData.Remove(dataStream);
                    ((IDisposable)dataStream).Dispose();
                }

                CursorAndDataGridCommands.ResetLapAlignment();

                // The fastest lap is picked only when the overall ideal lap is not selected, and
                // only for sessions with no selected lap and no selected session ideal lap, so an
                // existing user choice is never replaced.
                if (!(CurrentViewModel.IdealLapViewModel?.IsSelected ?? false))
                    foreach (var sessionViewModel in CurrentViewModel.SessionViewModels)
                    {
                        if (!sessionViewModel.LapViewModels.Any(x => x.IsSelected))
                            if (!(sessionViewModel.IdealLapViewModel?.IsSelected ?? false))
                                CursorAndDataGridCommands.SelectFastestLap(sessionViewModel);
                    }

                // Sorting on IsSelected in descending order puts selected laps (true) before
                // unselected ones (false), so selected laps are switched first.
                var newlyAddedLapViewModels = CurrentViewModel.SessionViewModels.SelectMany(z => z.LapViewModels)
                                                          .OrderByDescending(z => z.IsSelected)
                                                          .ToList();
                foreach (var item in newlyAddedLapViewModels)
                    await SwitchParsingGpsChannelMode(item, 0L);

                // This collects the highlighted lap of each selected session, plus the overall
                // ideal lap when it is selected; a session with no highlighted lap adds a null
                // entry, which the loop below skips.
                var addedLapViewModels = CurrentViewModel.SessionViewModels.Where(x => x.IsSelected)
                                                                      .Select(z => z.HighlightedLap)
                                                                      .ToList();
                if (CurrentViewModel.IdealLapViewModel != null && CurrentViewModel.IdealLapViewModel.IsSelected)
                    addedLapViewModels.Add(CurrentViewModel.IdealLapViewModel);

                foreach (var item in addedLapViewModels)
                {
                    if (item is not null)
                        await SwitchParsingGpsChannelMode(item, 0L);
                }
                CursorAndDataGridCommands.UpdateLapDeltasForSessionView();
            }

            ChartService.RefreshDataSeries(dataSeriesProperties);

            // The previous range is kept only when it is non-empty; for example, Min 0 and Max 0
            // fails Max > Min, so no range is stored and no reset view message is sent.
            if (CurrentModel.XAxis?.ActualRange is Range<double> chartRange && chartRange.Max > chartRange.Min)
            {
                CurrentModel.CurrentChartRange = chartRange;
                Messenger.Send(ResetViewMessage.Create());
            }

            await MapCommands.RefreshMapAsync();

            CurrentViewModel.RaisePropertyChanged(nameof(SessionMode));

            IServiceHelper.Send(ShowWaitScreenMessage.Create(false));
        }

        // Each step waits for the previous one, so the cursor is restored and completion is
        // reported only after both the import and the processing have finished.
        private async Task LoadNewFileAsync(AddNewFileMessage message)
        {
            await IServiceHelper.GetService<ISessionFromVboSync>().AddSessions(message);
            await AddNewFileAsync(message);
            ChartService.RestorePreservedCursorAcrossReferenceChange();
            message.FileLoadCompleted?.Invoke();
        }

        // Keys are compared with invariant culture and ignoring case, so "Abc" and "ABC" count as
        // the same session.
        private static bool IsActiveSession(ISessionModel model, string activeSessionKey)
            => string.Equals(model.Key, activeSessionKey, StringComparison.InvariantCultureIgnoreCase);
    }
}
