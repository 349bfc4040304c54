/*
 * Turns user-edited split points into timing gates and rebuilds the session and lap data that
 * depend on them. The message handler does three things. It turns the user-defined points into
 * named sectors. It adopts the message's start/finish and finish gates, switching the sector
 * generation mode and regenerating each session when those gates change. It then reselects laps
 * and announces whether lap or whole-session mode applies. CommonProcessSessionChanged clears the
 * map and laps and rebuilds both gates with the current gate width. It pushes them into the global
 * timing state, then regenerates sessions, or shows whole sessions when no start/finish gate
 * exists.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using Melmevo.LapTiming;
using Melmevo.Utilities;
using System.Windows;

namespace CircuitToolsV3.Implementations.Services;
public partial class MessageService : ServiceBase, IMessageService, IInitializeService, IRecipient<ChannelSelectedMessage>, IRecipient<ChannelsSelectionMessage>, IRecipient<ResetRequestMessage>, IRecipient<CircuitChangedMessage>, IRecipient<StepChangeMessage>, IRecipient<SyncTokenMessage>, IRecipient<LibraryRefreshMessage>, IRecipient<LoadFileMessage>, IRecipient<SaveFileMessage>, IRecipient<LapKeyMessage>, IRecipient<WindowLayoutMessage>, IRecipient<LapTimeEditMessage>, IRecipient<FolderPathMessage>, IRecipient<VideoPlayerMessage>, IRecipient<FileOpenRequestMessage>, IRecipient<SessionSelectedMessage>, IRecipient<ToggleRequestMessage>, IRecipient<VideoPlayerChangedMessage>, IRecipient<LapListRequestMessage>, IRecipient<LapChangedMessage>, IRecipient<VideoPlayerUpdateMessage>, IRecipient<SortDescriptionRequestMessage>, IRecipient<ResetReferenceLapMessage>, IRecipient<SessionModelChangedMessage>, IRecipient<VboOpenDialogueSettingsMessage>, IRecipient<NullableBoolChangedMessage>, IRecipient<SectorClearMessage>, IRecipient<RefreshSignalMessage>, IRecipient<SessionViewModelChangedMessage>, IRecipient<SessionModeChangedMessage>, IRecipient<CancelSignalMessage>, IRecipient<SplitPointMessage>, IRecipient<RegionChangeMessage>, IRecipient<SectorGenerationModeMessage>, IRecipient<SplitPointsRequestMessage>, IRecipient<FlagChangedMessage2>, IRecipient<SessionViewMessage>, IRecipient<SettingsVisibilityMessage>, IRecipient<SplitPointListMessage>, IRecipient<CircuitVboxTypeMessage>, IRecipient<VboOpenDialogSettingsRequest>, IRecipient<ProgressStatusMessage>, IRecipient<ViewFullScreenMessage>, IRecipient<ViewDisplayStateMessage>
{

    #region Methods

    // Being async void, any exception that escapes is not seen by the sender, so the whole body
    // runs inside a try block that logs failures instead.
    public async void Receive(SplitPointListMessage message)
    {
        try
        {
            // Only UserDefined points become sectors; StartFinish and Finish points are read
            // separately further down.
            List<SplitPoint> userDefined = [.. message.Value.Where(x => x.Type == SplitType.UserDefined)];
            List<SplitPoint> userDefinedSectors = [];
            int counter = 1;
            SplitPoint prevSplit = null;
            foreach (SplitPoint item in userDefined)
            {
                // Only a point that differs from the last kept point is kept, comparing both
                // coordinates to within 1e-11. Non-adjacent repeats are still kept.
                if (prevSplit is null || 
                    (Maths.Compare(item.LatitudeMinutes, prevSplit.LatitudeMinutes, 1e-11) != ValueIs.Equal) || 
                    (Maths.Compare(item.LongitudeMinutes, prevSplit.LongitudeMinutes, 1e-11) != ValueIs.Equal))
                {
                    // Each kept point is rebuilt with the current gate width rather than reused as
                    // given.
                    userDefinedSectors.Add(SplitPoint.GetEcefSplitPoint(
                    item.LatitudeMinutes,
                    item.LongitudeMinutes,
                    item.LatitudeMinutesMinus10,
                    item.LongitudeMinutesMinus10,
                    generalSettingsModel.GateWidthMetres,
                    SplitType.UserDefined,
                    $"UserDefined {counter}"));
                    // The counter and prevSplit advance only for kept points, so names stay
                    // contiguous. For example, points A, A, B yield "UserDefined 1" at A and
                    // "UserDefined 2" at B.
                    counter++;
                    prevSplit = item;
                }
            }
            sessionsModel.UserDefinedSectors = [.. userDefinedSectors];
            SplitPoint userStartFinish = message.Value.FirstOrDefault(x => x.Type == SplitType.StartFinish);
            SplitPoint userFinish = message.Value.FirstOrDefault(x => x.Type == SplitType.Finish);
            // Without a start/finish gate, only the user-defined sectors are updated; the mode,
            // the sessions and the laps are left untouched.
            if (userStartFinish is null)
            {
                return;
            }
            await ChangeSectorGenerationModeAsync(SectorGenerationModeMessage.Create(SectorGenerationMode.UserDefined));
            // Sessions are regenerated only when either gate differs from the model's under the !=
            // operator. A null finish is assigned as it stands.
            if (sessionsModel.StartFinish != userStartFinish || sessionsModel.Finish != userFinish)
            {
                sessionsModel.StartFinish = userStartFinish;
                sessionsModel.Finish = userFinish;
                foreach (ISessionModel sessionModel in sessionsModel.SessionModels)
                {
                    await RegenerateSessionModelsAsync(sessionModel, sessionsModel.Finish, sessionsModel.StartFinish);
                }
            }
            // The selection is captured before reloading so the same laps can be selected again
            // afterwards.
            List<ILapViewModel> currentlySelectedLaps = [.. sessionsViewModel.SessionViewModels
                .SelectMany(x => x.LapViewModels)
                .Where(x => x.IsSelected)];

            // The laps are reloaded only when a reference lap exists and is itself selected.
            if (sessionsViewModel.ReferenceLapViewModel?.IsSelected == true)
            {
                await ContinueOnUiThreadAsync(ReloadLapsAsync(currentlySelectedLaps));
            }

            // Lap mode is chosen if any session view model holds at least one lap, otherwise all
            // mode.
            IServiceHelper.Send(SessionModeChangedMessage.Create(sessionsViewModel.SessionViewModels
                .SelectMany(x => x.LapViewModels).Any() ? SessionMode.Laps : SessionMode.All));
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception, false);
        }
    }

    // Null arguments mean keep the current gate. forceLapRecreation is not read in this body.
    internal async Task CommonProcessSessionChanged(SplitPoint newStartFinish = null, SplitPoint newFinish = null, bool forceLapRecreation = false)
    {
        // The keys are copied with ToList before the loop so that removing laps from the map does
        // not alter the sequence being enumerated.
        foreach (string lapId in mapViewModel.LapModels.Select(x => x.Item1.Key).ToList())
        {
            mapService.RemoveLapFromMap(lapId);
        }
        mapService.ClearMap(true);
        await mapService.RefreshMapAsync();
        SplitPoint prevStartFinish = sessionsModel.StartFinish;
        SplitPoint prevFinish = sessionsModel.Finish;
        // If the model also has no start/finish gate, newStartFinish stays null and the
        // whole-session path below is taken.
        newStartFinish ??= prevStartFinish;
        newFinish ??= prevFinish;
        await ClearAllLapsAsync();
        double gateWidthMetres = generalSettingsModel.GateWidthMetres;
        if (newStartFinish != null)
        {
            // Both gates are rebuilt with the current gate width, so a changed width takes effect
            // even when the gate positions stay the same.
            newStartFinish = SplitPoint.GetEcefSplitPoint(
                newStartFinish.LatitudeMinutes,
                newStartFinish.LongitudeMinutes,
                newStartFinish.LatitudeMinutesMinus10,
                newStartFinish.LongitudeMinutesMinus10,
                gateWidthMetres,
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
                gateWidthMetres,
                newFinish.Type,
                newFinish.Name);
        }
        // The list is ordered start/finish first, then finish. It is shared by the global timing
        // state and the follow-on session tasks.
        List<SplitPoint> splitPoints = newStartFinish != null ? new List<SplitPoint>(1) { newStartFinish } : new List<SplitPoint>();
        if (newFinish != null)
        {
            splitPoints.Add(newFinish);
        }
        // The splits and the gate width must be set before CalculateVirtualGateInformation, which
        // is called right after they are assigned. The settings are saved only after that.
        Global.Instance.Splits = [.. splitPoints];
        Global.Instance.GateWidthMetres = gateWidthMetres;
        LapTiming.CalculateVirtualGateInformation();
        fileService.SaveSettings();
        // For determining between Create Track and others where a gate isn't defined.
        if (newStartFinish == null)
        {
            // The index i is passed with each session, presumably as its position.
            for (int i = 0; i < sessionsModel.SessionModels.Count; i++)
            {
                AddWholeSessionModelToGraphVideoMap(sessionsModel.SessionModels[i], i);
            }

            graphService.ApplyChannelSelectionFromSettings();
            await InvokeOnUiThreadAsync(graphService.UpdateGraphChannelSelectionState);

            await mapService.RefreshMapAsync();
        }
        else
        {
            // Each session is regenerated from its full parsed data file, located by the session's
            // key, using the new gates.
            foreach (ISessionModel item in sessionsModel.SessionModels)
            {
                MelmevoDataFile.ParsedData wholeDataFile = dataService.Get(
                    item.Key, out IFailureMessage failureMessage);
                await sessionService.RegenerateSessionModels(
                    item, wholeDataFile, newStartFinish, newFinish);
            }
            await sessionService.SessionGenerationFollowOnTasks(splitPoints);
            await InvokeOnUiThreadAsync(graphService.UpdateGraphChannelSelectionState);
            // When the gates produced no laps at all, the mode is set to All and whole sessions
            // are shown. This is the same treatment as when no gate is defined.
            if (!sessionsViewModel.SessionViewModels.SelectMany(x => x.LapViewModels).Any())
            {
                generalSettingsModel.SessionMode = SessionMode.All;
                for (int i = 0; i < sessionsModel.SessionModels.Count; i++)
                {
                    AddWholeSessionModelToGraphVideoMap(sessionsModel.SessionModels[i], i);
                }

                graphService.ApplyChannelSelectionFromSettings();
                await mapService.RefreshMapAsync();
            }
        }
    }

    #endregion Methods
}
