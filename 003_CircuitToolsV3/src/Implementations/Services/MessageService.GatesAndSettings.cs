/*
 * Handles message-bus notifications for session mode, start/finish split points, pit lane regions,
 * sector generation mode and the closing of the settings window, as part of the MessageService
 * class. Each handler here is async void, so each wraps its body in a try/catch that logs the
 * exception instead of letting it escape. The split point handler works out a start and finish,
 * applies them, refreshes the map and graph channels, then picks a session mode and sends it as a
 * SessionModeChangedMessage, a message type this class also receives. The settings handler does
 * nothing on open; on close it runs only the refresh steps whose settings group changed.
 */
using System;
using System.Linq;
using System.Windows;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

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
    public async void Receive(SessionModeChangedMessage message)
    {
        try
        {
            // A repeat of the last mode that was fully processed is ignored, so resending the same
            // mode does no work.
            if (lastProcessedSessionMode == message.Value) return;
            // Dispatcher.Invoke runs the lambda on the UI thread and returns the Task it produces;
            // awaiting that Task waits for the whole async mode change, not just its first
            // synchronous part.
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                await ChangeSessionModeAsync(message);
            });

            // Stored only after the change completes, so if ChangeSessionModeAsync throws, the
            // mode stays unrecorded and the same mode can be tried again.
            lastProcessedSessionMode = message.Value;
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }

    // Finds a start and finish from one of three sources, checked in order: a reset request, an
    // explicit split in the message, or the current graph cursor position.
    public async void Receive(SplitPointMessage message)
    {
        try
        {
            SplitPoint? start;
            SplitPoint? end;

            if (message.Reset)
            {
                var firstSession = sessionsModel.SessionModels.FirstOrDefault();

                // If a sessions circuit layout has been matched to one of the saved layouts, then set that layout to be the current and return
                if (firstSession?.FileStartFinish != null)
                {
                    var circuits = mainViewModel.AvailableCircuitLayouts;

                    // A saved layout matching the first session's file start/finish takes priority
                    // over the file's own splits.
                    var matchedCircuit = circuits?.FirstOrDefault(c => c.IsMatchForFile(firstSession.FileStartFinish));

                    if (matchedCircuit != null)
                    {
                        // Selection is by name with case ignored, so the matched layout, and any
                        // other layout whose name differs from it only in case, ends up selected.
                        foreach (var c in circuits!)
                        {
                            c.IsSelected = string.Equals(c.Name,
                                matchedCircuit.Name,
                                StringComparison.InvariantCultureIgnoreCase);
                        }

                        mainViewModel.CurrentCircuit = matchedCircuit;

                        Receive(CircuitChangedMessage.Create(matchedCircuit));

                        // Returning here skips ApplySplitPointsAsync, the MaxSpeed reset, the map
                        // and channel refreshes and the session mode update below; the circuit
                        // change handler takes over instead.
                        return;
                    }

                    start = firstSession.FileStartFinish;
                    end = firstSession.FileFinish;
                }
                else
                {
                    // With no file start/finish, the current circuit's original splits are used;
                    // either value is null when there is no current circuit or no split of that
                    // type.
                    start = sessionsModel.CurrentCircuit?.OriginalSplits.FirstOrDefault(x => x.Type == SplitType.StartFinish);
                    end = sessionsModel.CurrentCircuit?.OriginalSplits.FirstOrDefault(x => x.Type == SplitType.Finish);
                }

                // Reached only on the reset paths that did not match a saved layout.
                generalSettingsModel.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
            }
            else if (message.Split != null)
            {
                (start, end) = GetStartAndFinish(message.Split);
            }
            else
            {
                // For example, IsSeparateFinish true places a Finish split named Internal.Finish
                // at the cursor, while false places a StartFinish split.
                var splitType = message.IsSeparateFinish ? SplitType.Finish : SplitType.StartFinish;
                var splitName = splitType == SplitType.Finish ? Internal.Finish : Internal.StartFinish;

                var split = mapService.GetSplitPoint(graphViewModel.CursorValue, splitType, splitName);

                (start, end) = GetStartAndFinish(split);
            }

            await ApplySplitPointsAsync(start, end, true);

            // When showing whole sessions and the graph is still empty, each session is added with
            // its list position as its index.
            if (generalSettingsModel.SessionMode == SessionMode.All && graphViewModel.GraphData.Count == 0)
            {
                for (var index = 0; index < sessionsModel.SessionModels.Count; index++)
                {
                    AddWholeSessionModelToGraphVideoMap(sessionsModel.SessionModels[index], index);
                }
            }

            await mapService.RefreshMapAsync();

            graphService.SetAvailableChannels();
            graphService.ApplyChannelSelectionFromSettings();
            graphService.UpdateGraphChannelSelectionState();

            // Laps mode is chosen as soon as any lap in any session is a reference lap; with none,
            // the mode falls back to All.
            var sessionMode = sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).Any(x => x.IsReferenceLap) ? SessionMode.Laps : SessionMode.All;

            generalSettingsModel.SessionMode = sessionMode;

            IServiceHelper.Send(SessionModeChangedMessage.Create(sessionMode));
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }

    public async void Receive(RegionChangeMessage message)
    {
        try
        {
            // With no session loaded there is nothing to place a pit region on, so the map is not
            // refreshed either.
            if (sessionsModel.SessionModels.FirstOrDefault() == null)
            {
                return;
            }
            switch (message.Value)
            {
                case RegionChangeMessage.RegionChangeType.Entrance:
                    // Pit entrance and exit are taken from the graph cursor position, in the same
                    // way as the start/finish split.
                    sessionsModel.PitEntrance = mapService.GetSplitPoint(graphViewModel.CursorValue, SplitType.Entrance, "Pit Lane Start");
                    break;
                case RegionChangeMessage.RegionChangeType.Exit:
                    sessionsModel.PitExit = mapService.GetSplitPoint(graphViewModel.CursorValue, SplitType.Exit, "Pit Lane Finish");
                    break;
                case RegionChangeMessage.RegionChangeType.Reset:
                    sessionsModel.PitEntrance = null;
                    sessionsModel.PitExit = null;
                    break;
            }
            // Runs after every branch, including a value that matches no case.
            await mapService.RefreshMapAsync();
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }

    public async void Receive(SectorGenerationModeMessage message)
    {
        try
        {
            // The same ChangeSectorGenerationModeAsync is also called when sector settings change
            // on closing the settings window.
            await ChangeSectorGenerationModeAsync(message);
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }

    public async void Receive(SettingsVisibilityMessage message)
    {
        try
        {
            var isVisible = message.Value;

            // The window fills the settings view model from the settings as it opens; the changes
            // are worked out and saved once it closes.
            ShowSettingsView(isVisible);

            // Opening the window ends here; the change checks below run only when it closes.
            if (isVisible)
            {
                return;
            }

            // Each flag drives its own block below, so several refreshes can run after a single
            // close.
            var (processingChanged, mapChanged, sectorsChanged, lapsChanged, timingChanged, drawOptionsChanged) = GetSettingsChanges();

            // Runs on every close, even when no settings changed.
            sessionsViewModel.RefreshSessionsAndLaps();

            if (processingChanged)
            {
                // Reprocessing runs before sector regeneration, so sectors are built from the
                // reprocessed data.
                await CommonProcessSessionChanged(null, null, true);
            }

            if (sectorsChanged)
            {
                await ChangeSectorGenerationModeAsync(
                    SectorGenerationModeMessage.Create(generalSettingsModel.SectorGenerationMode));
            }

            var referenceLap = sessionsViewModel.ReferenceLapViewModel;

            // If the circuit map needs to be updated, then refresh map
            if (mapChanged && referenceLap != null)
            {
                await UpdateReferenceLapAsync(referenceLap);

                await InvokeOnUiThreadAsync(RefreshMapLayer);

                await mapService.RefreshMapAsync();
            }

            if (lapsChanged)
            {
                var (lapModels, lapViewModels) = sessionService.GetAllLapModelsAndLapViewModels();

                foreach (var lapViewModel in lapViewModels)
                {
                    // Laps are paired by Key; a view model with no matching model keeps its old
                    // values.
                    var lapModel = lapModels.FirstOrDefault(l => l.Key == lapViewModel.Key);

                    if (lapModel != null)
                    {
                        lapViewModel.RefreshLap(lapModel, true);
                    }
                }

                graphService.RefreshDataSeries(null);

                IServiceHelper.Send(CheckStateChangedMessage.Create(true, true));
            }

            if (timingChanged)
            {
                // A timing change is passed to the toggle request handler instead of being handled
                // here.
                Receive(ToggleRequestMessage.Create());
            }

            // If video needs to update draw options
            if (drawOptionsChanged)
            {
                // Copied to a list first so the loop works on a fixed set of players while each
                // update message is handled.
                var players = videoViewModel.Players.ToList();

                foreach (var player in players)
                {
                    Receive(VideoPlayerUpdateMessage.Create(player));
                }
            }
        }
        catch (Exception e)
        {
            RLLogger.GetLogger().LogException(e, false);
        }
    }
}
