/*
 * Receives app-wide messages from the CommunityToolkit messenger, with one Receive overload per
 * message type, and turns each into calls on the members it uses, such as aat, aah, aag and aai.
 * View toggles flip display flags. Import and export progress messages copy counts into aat's
 * progress fields. Request messages such as SessionsChangedMessage and GetSplitsMessage answer
 * through Reply. The heaviest path is video: a reload loads the lap into a player on the thread
 * pool, initialises lap data, then either seeks a matching player or rebuilds it, while a graph
 * cursor update turns the cursor into a combined video time and seeks the controlling player.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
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
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.MathsChannel;
using Melmevo.Utilities;
using Melmevo.WPF.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : ServiceBase, IMessageService, IInitializeService, IRecipient<SetViewMessage>, IRecipient<SectorSelectedMessage>,
    IRecipient<SessionsRenamedMessage>, IRecipient<ReloadSessionModelMessage>, IRecipient<ImportStatus>, IRecipient<RenameSessionModelMessage>,
    IRecipient<ExportPdfMessage>, IRecipient<ExportPdfProgressMessage>, IRecipient<SessionsChangedMessage>, IRecipient<ExportAviProgressMessage>,
    IRecipient<RedrawVideoMessage>, IRecipient<AviExportProgressMessage>, IRecipient<ReloadVideoPlayerMessage>, IRecipient<FastestLapModelMessage>,
    IRecipient<GraphCursorUpdate>, IRecipient<SaveFileMessage>, IRecipient<ChannelsChangedMessage>, IRecipient<GetSplitsMessage>
{
    /// <summary>
    /// Each named view toggles only its own flag. Reset, and any value not listed, turns all four
    /// views back on, records Reset as the last view and marks every view visible in
    /// PreFullScreenViewState.
    /// </summary>
    public void Receive(SetViewMessage message)
    {
        switch (message.Value.Item1)
        {
            case Enums.Views.Sessions:
                aat.DisplaySessionsView = !aat.DisplaySessionsView;
                break;
            case Enums.Views.Graph:
                aat.DisplayGraphView = !aat.DisplayGraphView;
                break;
            case Enums.Views.Video:
                aat.DisplayVideoView = !aat.DisplayVideoView;
                break;
            case Enums.Views.Map:
                aat.DisplayMapView = !aat.DisplayMapView;
                // UpdateMapVisibility is called only on the map toggle and on Reset, so the other
                // toggles leave map visibility as it was.
                aas.UpdateMapVisibility();
                break;
            case Enums.Views.Reset:
            default:
                aat.DisplayGraphView = true;
                aat.DisplayMapView = true;
                aat.DisplaySessionsView = true;
                aat.DisplayVideoView = true;
                aat.LastView = Enums.Views.Reset;
                aat.PreFullScreenViewState[Enums.Views.Sessions] = true;
                aat.PreFullScreenViewState[Enums.Views.Graph] = true;
                aat.PreFullScreenViewState[Enums.Views.Video] = true;
                aat.PreFullScreenViewState[Enums.Views.Map] = true;
                aas.UpdateMapVisibility();
                break;
        }
    }

    /// <summary>
    /// An explicit sector is highlighted in the sector bar, while Sector.None rebuilds the bar
    /// without one. The charts are redrawn afterwards in both cases.
    /// </summary>
    public async void Receive(SectorSelectedMessage message)
    {
        Sector sector = message.Value;
        if (sector == Sector.None)
            aah.UpdateSectorBar();
        else
            aah.UpdateSectorBar(sector);

        await aar.UpdateChartsAsync();
    }

    public void Receive(SessionsRenamedMessage message)
    {
        aah.UpdateSectorBar();
    }

    public void Receive(ReloadSessionModelMessage message)
    {
        // The sector bar is rebuilt first so that the selected region read on the next line
        // reflects the reloaded session.
        aah.UpdateSectorBar();
        Region selectedSectorRegion = aah.GetSelectedSectorBarRegion();
        if (selectedSectorRegion != null)
        {
            // The end value sent is one past the region's EndValue; for example, a region 120..180
            // is sent as 120..181. With no selected region, a plain Reset is sent.
            Messenger.Send(SelectedSectorChartMessage.Create(SelectedSectorChartMessage.UpdateState.Reset, selectedSectorRegion.StartValue, selectedSectorRegion.EndValue + 1));
        }
        else
        {
            Messenger.Send(SelectedSectorChartMessage.Create(SelectedSectorChartMessage.UpdateState.Reset));
        }
    }

    public void Receive(ImportStatus message)
    {
        // The tuple carries the text, the current value and the maximum, in that order.
        aat.ProgressText = message.Value.Item1;
        aat.ProgressCurrentValue = message.Value.Item2;
        aat.ProgressMaximumValue = message.Value.Item3;
    }

    public void Receive(RenameSessionModelMessage message)
    {
        ISessionModel sessionModel = message.Value;
        // With no session in the message, this falls back to the session model whose key matches
        // the first selected session view model. If nothing is selected or matched, nothing is
        // saved.
        if (sessionModel == null)
        {
            var activeSessionKey = aaq.SessionViewModels.FirstOrDefault(x => x.IsSelected)?.Key;
            ISessionModel resolved = aap.SessionModels.FirstOrDefault(x => x.Key == activeSessionKey);
            if (resolved != null)
                sessionModel = resolved;
            else
                return;
        }

        // Settings are copied from the session before SaveSettings so that the saved settings
        // include the rename.
        aak.SessionToSettings(sessionModel);
        aal.SaveSettings();
    }

    [STAThread]
    public void Receive(ExportPdfMessage message)
    {
        // With no session given, the export uses the session model matching the selected session
        // view model.
        ISessionModel sessionModel = message.Value;

        if (sessionModel == null)
        {
            sessionModel = aap.SessionModels.FirstOrDefault(x => x.Key == aaq.SessionViewModels.FirstOrDefault(x => x.IsSelected)?.Key);
        }
        if (sessionModel == null)
            return;
        // The progress message is created empty and filled in field by field; it is sent only once
        // ExportToPdf has returned.
        ExportPdfProgressMessage progress = ExportPdfProgressMessage.Create(null!);
        progress.Number = sessionModel.Number;
        progress.Complete = false;
        progress.OutputPath = string.Empty;
        progress.Progress = 0;

        // Top-level views are hidden through MakeTopLevelVisibleMessage before the export starts.
        MakeTopLevelVisibleMessage.Send(Messenger, MakeTopLevelVisibleMessage.Create(false, false));
        List<ISessionModel> directory = [sessionModel];
        var results = aal.ExportToPdf(directory, aan.OutputPdfFolder, aan.Theme);

        progress.Complete = true;
        progress.OutputPath = results.OutputPath;
        // On completion, Progress holds the session's lap count cast to int, and OutputPath holds
        // the path returned by the export.
        progress.Progress = (int)sessionModel.NumberOfLaps;
        _ = Messenger.Send(progress);
    }

    private Task HandleExportPdfMessage(ExportPdfMessage message)
    {
        return Task.Run(() => Receive(message));
    }

    public async void Receive(ExportPdfProgressMessage message)
    {
        // Completed messages are ignored here. Each in-progress message removes the exported lap
        // from the session's lap models and lap view models, so both lists shrink as the export
        // proceeds.
        if (message.Complete)
            return;

        ISessionViewModel sessionViewModel = aaq.SessionViewModels.FirstOrDefault(x => x.Number == message.Value.Number);
        if (sessionViewModel != null)
        {
            try
            {
                if (sessionViewModel.SessionModel.LapModels != null)
                {
                    // The removal runs on the dispatcher because LapModels is cast to an
                    // ObservableCollection. Remove returns false when no lap has that number,
                    // because FirstOrDefault gives null, and the handler then stops without
                    // touching view models or progress.
                    if (!(await ((DispatcherObject)Application.Current).Dispatcher.InvokeAsync(() => ((ObservableCollection<ILapModel>)sessionViewModel.SessionModel.LapModels).Remove(sessionViewModel.SessionModel.LapModels.FirstOrDefault(x => x.Number == message.Value.Lap)))))
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }

                ((DispatcherObject)Application.Current).Dispatcher.Invoke(delegate
                {
                    // The lap view model is disposed before it is removed from the list, both
                    // inside one dispatcher call.
                    sessionViewModel.LapViewModels.FirstOrDefault(x => x.Number == message.Value.Lap).Dispose();
                    sessionViewModel.LapViewModels.Remove(sessionViewModel.LapViewModels.FirstOrDefault(x => x.Number == message.Value.Lap));
                });
            }
            catch (Exception e)
            {
                _ = e;
            }
        }

        if (sessionViewModel == null)
            return;
        aat.ProgressText = $"Exporting PDF: Session {message.Value.Number} Lap {message.Value.Lap} of {sessionViewModel.LapViewModels.Count -1}";
        aat.ProgressCurrentValue = message.Value.Progress;
        // The maximum is the remaining lap view model count minus one; for example, 11 remaining
        // gives 10.
        aat.ProgressMaximumValue = sessionViewModel.LapViewModels.Count -1;
    }

    public void Receive(SessionsChangedMessage message)
    {
        // Builds the reply list of lap view models to display.
        List<ILapViewModel> lapViewModels = new List<ILapViewModel>();
        if (aan.SessionMode == SessionMode.All)
        {
            // In All mode, the reply holds one newly created view model per session's summarised
            // lap, and lap selection is ignored.
            lapViewModels.AddRange(aap.SessionModels.Select((x) => x.SummarisedLapModel.CreateViewModel()));
        }
        else
        {
            foreach (ISessionViewModel sessionViewModel in aaq.SessionViewModels)
            {
                // Otherwise the reply holds every selected lap, then each session's ideal lap if
                // it is selected, and finally the overall ideal lap if it is selected.
                lapViewModels.AddRange(sessionViewModel.LapViewModels.Where(x => x.IsSelected));
                if (sessionViewModel.IdealLapViewModel?.IsSelected ?? false)
                    lapViewModels.Add(sessionViewModel.IdealLapViewModel);
            }

            if (aaq.IdealLapViewModel != null && aaq.IdealLapViewModel.IsSelected)
                lapViewModels.Add(aaq.IdealLapViewModel);
        }

        message.Reply(lapViewModels);
    }

    public async void Receive(ExportAviProgressMessage message)
    {
        // Progress updates of zero are skipped, and the player is matched by name; with no match,
        // nothing is updated.
        if (message.Value.Progress == 0f)
            return;

        IVideoPlayerViewModel vm = aau.Players.FirstOrDefault(x => x.Name == message.Value.Name);
        if (vm == null)
            return;

        await ((DispatcherObject)Application.Current).Dispatcher.InvokeAsync(delegate
        {
            // Progress times 100 is truncated to int, divided by EndOfVideo and rounded to even.
            // For example, Progress 12.5 gives 1250; with EndOfVideo 500 that is 2.5, which rounds
            // to 2.
            int num = (int)Math.Round((int)(message.Value.Progress * 100f) / (double)vm.EndOfVideo);
            aat.ProgressText = $"Exporting aVBox File: Session {vm.Session.Number} Lap {vm.Lap.Number} Frame {num}";
            // The current value is that number taken as a percentage of the lap's frame count; for
            // example, 2 of 400 frames gives 8.
            aat.ProgressCurrentValue = vm.Lap.NumberOfFrames / 100f * num;
        });
    }

    [ExcludeFromCodeCoverage]
    public void Receive(RedrawVideoMessage message)
    {
        IVideoPlayerViewModel playerViewModel = message.Value;
        // The player's key goes through TrimFull before the lookup. A player with no matching lap
        // model is left without a media player.
        ILapModel lapModel = aag.GetLapModel(playerViewModel.Key.TrimFull());
        if (lapModel == null)
            return;

        aai.InstantiateMediaPlayer(playerViewModel, lapModel, message.Control);
    }

    [ExcludeFromCodeCoverage]
    public async void Receive(AviExportProgressMessage message)
    {
        // Progress updates of zero are skipped. For a matching session, the lap with the reported
        // number is removed and disposed on the dispatcher.
        if (message.Value.Progress == 0)
            return;
        ISessionViewModel sessionViewModel = aaq.SessionViewModels.FirstOrDefault(x => x.Number == message.Value.Session);
        if (sessionViewModel != null)
            await ((DispatcherObject)Application.Current).Dispatcher.InvokeAsync(delegate
            {
                sessionViewModel.LapViewModels.Remove(sessionViewModel.LapViewModels.FirstOrDefault(x => x.Number == message.Value.Lap))?.Dispose();
            });

        if (sessionViewModel == null)
            return;
        aat.ProgressText = $"Exporting PDF: Session {message.Value.Session} Lap {message.Value.Lap} of {sessionViewModel.LapViewModels.Count}";
        aat.ProgressCurrentValue = message.Value.Progress;
    }

    [ExcludeFromCodeCoverage]
    public void Receive(ReloadVideoPlayerMessage message)
    {
        // The lap model and lap view model are resolved first, and the handler aborts with a trace
        // entry if either is missing. The remaining work then runs on the thread pool without
        // being awaited, so the messenger call returns at once.
        PlaybackTrace.Log("MsgService.Reload", message.Value.Key,
            $"recv combinedTime={message.Value.CombinedCurrentTimeMilliseconds}ms playerCount={aau.Players.Count}");
        ILapModel lapModel = aag.GetLapModel(message.Value.Key);
        if (lapModel == null)
        {
            PlaybackTrace.Log("MsgService.Reload", message.Value.Key, "abort: no LapModel");
            return;
        }
        ILapViewModel lapViewModel = aag.GetLapViewModel(lapModel.Key);
        if (lapViewModel == null)
        {
            PlaybackTrace.Log("MsgService.Reload", message.Value.Key, "abort: no LapViewModel");
            return;
        }
        List<(DateTime AviTime, DateTime Time)> aviTimes = aag.GetAviTimesFromSessionContainingLap(lapViewModel.Key);
        // The combined time is copied into a local before the background task starts.
        long combinedTimeMilliseconds = message.Value.CombinedCurrentTimeMilliseconds;

        _ = Task.Run(async () =>
        {
        // Counts the leading AVI entries whose offset, AviTime minus Time, is below the target;
        // TakeWhile stops at the first that is not. Offsets of 0, 60000 and 120000 ms with a
        // target of 90000 give 2. The count is used only in the trace.
        var indexedCountForMs = aviTimes.TakeWhile(t => (t.AviTime - t.Time).GetTotalMilliseconds() < combinedTimeMilliseconds).Count();
        PlaybackTrace.Log("MsgService.Reload", message.Value.Key,
            $"{aviTimes.Count} avis in session, {indexedCountForMs} would cover combinedTime={combinedTimeMilliseconds}ms");
        try
        {
            // A negative combined time skips LoadLapModelIntoVideoModel and only logs an in-place
            // re-init.
            if (combinedTimeMilliseconds >= 0)
            {
                if (aai.LoadLapModelIntoVideoModel(lapModel, combinedTimeMilliseconds))
                    PlaybackTrace.Log("MsgService.Reload", message.Value.Key,
                        $">> new player p{message.Value.Key.partNumber}n{message.Value.Key.nodeNumber} loaded at combinedTime={combinedTimeMilliseconds}ms");
                else
                    PlaybackTrace.Log("MsgService.Reload", message.Value.Key,
                        $"LOAD FAILED p{message.Value.Key.partNumber}n{message.Value.Key.nodeNumber} (video model will fall back to a later time)");
            }
            else
            {
                PlaybackTrace.Log("MsgService.Reload", message.Value.Key, $"re-init p{message.Value.Key.partNumber}n{message.Value.Key.nodeNumber} in place");
            }
            // Lap data is initialised only when it is missing. A single lap needs samples. In
            // combined mode, the combined timing is built first if absent, and data is initialised
            // if there are no constituent laps or any of them lacks samples.
            if (!lapModel.CombinedLapMode)
            {
                if (lapModel.SampleModels == null || lapModel.SampleModels.Count == 0)
                    await aag.InitialiseLapData(lapModel);
            }
            else
            {
                if (lapModel.CombinedLapTimingResult == null)
                    aag.BuildCombinedLapModel(lapModel);
                var allLaps = lapModel.CombinedLapTimingResult?.AllLaps?.Where(l => l.LapModel != null)
                    .Select(l => l.LapModel).ToList();
                var needsInit = allLaps == null || allLaps.Count == 0
                    || allLaps.Any(l => l.SampleModels == null || l.SampleModels.Count == 0);
                if (needsInit) await aag.InitialiseLapData(lapModel);
            }

        }
        catch (Exception ex)
        {
            // Exceptions from loading or initialising are logged, and the player check below still
            // runs.
            PlaybackTrace.Log("MsgService.Reload", message.Value.Key, "EXCEPTION in LoadLapModelIntoVideoModel / InitialiseLapData", ex);
        }

        // The player is matched by part and node number only, so it picks up whichever player the
        // load produced or kept.
        var final = aau.Players.FirstOrDefault(p => p.Key.partNumber == message.Value.Key.partNumber && p.Key.nodeNumber == message.Value.Key.nodeNumber);
        PlaybackTrace.Log("MsgService.Reload", message.Value.Key,
            $"pass1 done. FreshPlayer found={final != null} playerState={final?.State} hasSamples={lapModel.SampleModels?.Count > 0} sampleCount={lapModel.SampleModels?.Count ?? 0}");

        if (final != null)
        {
            // A playing player is never seeked here. Under its LoadLock, it is resynced only if it
            // has no series providers or no display model.
            if (final.State == PlayerState.Playing)
            {
                lock (final.LoadLock)
                {
                    if (final.SeriesProviders == null || final.SeriesProviders.Length == 0
                        || final.Model?.DisplayModel == null)
                        ResyncPlayingPlayerFromModel(final, lapModel);
                }
                return;
            }
            var freshSamples = final.Model?.DisplayModel?.Samples;
            // The snapshot matches when providers exist, their count equals the fresh sample
            // count, and each provider's DataSeries equals the sample at the same position under
            // default equality.
            var snapshotMatchesModel = freshSamples != null
                && final.SeriesProviders is { Length: > 0 }
                && final.SeriesProviders.Length == freshSamples.Count
                && final.SeriesProviders.Select(p => p.DataSeries).SequenceEqual(freshSamples);
            if (snapshotMatchesModel)
            {
                // When the snapshot matches, the player only needs its time stored and a seek.
                final.CombinedCurrentTimeMilliseconds = combinedTimeMilliseconds;
                PlaybackTrace.Log("MsgService.Reload", message.Value.Key,
                    $"final state: snapshot matches model, seek to combinedTime={combinedTimeMilliseconds}ms p{message.Value.Key.partNumber}/n{message.Value.Key.nodeNumber}");
                aai.SeekPlayer(final, combinedTimeMilliseconds, 0, false);
            }
            else
            {
                PlaybackTrace.Log("MsgService.Reload", message.Value.Key,
                    $"RESYNC p{message.Value.Key.partNumber}/n{message.Value.Key.nodeNumber} from model (snapProv={final.SeriesProviders?.Length ?? 0} samples={(freshSamples == null ? "null" : freshSamples.Count.ToString())})");
                final.CombinedCurrentTimeMilliseconds = combinedTimeMilliseconds;
                // A display slot gets a new DisplayModel built from the fresh samples, waits for
                // the player to load without resuming on its own, and is then seeked. Other
                // players are passed to SetVideoModel instead.
                if (final.IsDisplaySlot)
                {
                    ((DisplayPlayerViewModel)final).DisplayModel = new DisplayModel(freshSamples!, lapModel);
                    final.State = PlayerState.WaitingPlayerLoaded;
                    final.ResumeImmediatelyOnLoaded = false;
                    aai.SeekPlayer(final, combinedTimeMilliseconds, 0, false);
                }
                else
                {
                    aai.SetVideoModel(final);
                }
            }
        }
        });
    }

    public void Receive(FastestLapModelMessage message)
    {
        // The session summary is updated before the map redraw, which is not awaited.
        aag.UpdateSessionsSummaryData(message.Value);
        aaj.RedrawMapAsync(false);
    }

    public void Receive(GraphCursorUpdate message)
    {
        IVideoPlayerViewModel controllingPlayer = aau.ControllingPlayer;
        // Skipped when there is no controlling player or it is playing, so cursor moves never seek
        // a running video.
        if (controllingPlayer == null || controllingPlayer.State == PlayerState.Playing)
        {
            return;
        }

        // True means the graph follows the video, so the video time is sent as the cursor and
        // nothing is seeked.
        bool matchGraphToVideo = message.Value;

        PlaybackTrace.Log("MsgService.Cursor", controllingPlayer.Key,
            $"cursor={aar.CursorValue:F3} mode={aar.GraphMode} sessionMode={aan.SessionMode} matchGraphToVideo={matchGraphToVideo} ctlState={controllingPlayer.State} otherPlayers={aau.Players.Count - 1}");

        double cursorValue = aar.CursorValue;
        // All session mode always treats the cursor as time, whatever the graph mode is.
        GraphMode graphMode = aan.SessionMode == SessionMode.All ? GraphMode.Time : aar.GraphMode;
        if (matchGraphToVideo)
        {
            if (controllingPlayer.MediaPlayer != null)
            {
                long num = controllingPlayer.MediaPlayer.Time;
                // Media time plus the current file's AVI start offset gives the combined time; for
                // example, 4000 ms into a file starting at 60000 ms sends 64000.
                num += Convert.ToInt64(controllingPlayer.AviStartTimesMilliseconds[controllingPlayer.CurrentFile]);
                Messenger.Send(VideoCursorUpdate.Create(num));
            }

            return;
        }
        // A NaN cursor leaves the player where it is.
        if (double.IsNaN(cursorValue))
        {
            return;
        }

        // aai may return another player that covers the cursor; otherwise the current controlling
        // player is kept.
        controllingPlayer = aai.EnsureControllingPlayerCoversCursor() ?? controllingPlayer;

        ILapModel lapModel = aag.GetSessionModelAndLapModelMatchingKey(controllingPlayer.Key).Item2;
        if (lapModel == null)
        {
            return;
        }

        string text = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        double num2;
        switch (graphMode)
        {
            case GraphMode.Distance:
                num2 = aar.DistanceCursorToVideoCursor();
                break;
            case GraphMode.Position:
                // The sample index from GetTimeFromDistance is clamped to the last sample, and the
                // first sample's elapsed time is subtracted so the value is relative to the lap
                // start.
                num2 = lapModel.SampleModels[Math.Min(GetTimeFromDistance(cursorValue, lapModel), lapModel.SampleModels.Count - 1)].GetChannelValue(text) - lapModel.SampleModels[0].GetChannelValue(text);
                break;
            default:
                num2 = cursorValue;
                break;
        }

        // The cursor is scaled by 1000 and offset by CombinedStartTimeMilliseconds; for example,
        // 12.5 with a combined start of 30000 gives 42500. In All mode, StartTimeMilliseconds is
        // added as well.
        double num3 = num2 * 1000.0 + controllingPlayer.CombinedStartTimeMilliseconds;
        if (aan.SessionMode == SessionMode.All)
        {
            num3 += controllingPlayer.StartTimeMilliseconds;
        }

        // The target time is stored even when the seek below is skipped.
        controllingPlayer.CombinedCurrentTimeMilliseconds = (long)num3;

        // No seek is made while frames are advancing; the trace records the skip.
        if (!aar.IsFrameAdvancing)
        {
            PlaybackTrace.Log("MsgService.Cursor", controllingPlayer.Key,
                $"-> SeekPlayer targetCombined={controllingPlayer.CombinedCurrentTimeMilliseconds}ms");
            aai.SeekPlayer(controllingPlayer, controllingPlayer.CombinedCurrentTimeMilliseconds, 0, false);
        }
        else
        {
            PlaybackTrace.Log("MsgService.Cursor", controllingPlayer.Key, "skip SeekPlayer (frame advancing)");
        }

        if (aas.SelectedSector.HasValue)
        {
            if (aas.SectorIndexes.TryGetValue(aas.SelectedSector.Value, out var value))
            {
                // Moving the cursor more than half a unit outside the selected sector's index
                // range sends a chart visibility toggle for that sector. A sector spanning
                // 100..200 toggles at 99.4 or 200.6, but not at 99.6.
                if (aar.CursorValue < value.Item1 - 0.5 || aar.CursorValue > value.Item2 + 0.5)
                    Messenger.Send(ToggleSectorVisibilityMessage.Create(aas.SelectedSector.Value, ToggleSectorVisibilityMessage.ToggleSectorType.Chart));
            }
        }

    }

    public void Receive(SaveFileMessage message)
    {
        // The channel is added to or removed from the graph first, so that the save reads the
        // updated selection.
        aah.AddOrRemoveGraphChannel(message.Value);
        SaveSelectedChannels();
    }

    public void Receive(ChannelsChangedMessage message)
    {
        // Each changed channel goes through AddRemoveChannel before the tree refresh on the
        // dispatcher, and the selection is saved last.
        message.Value.ForEach(aah.AddRemoveChannel);
        ((DispatcherObject)Application.Current).Dispatcher.Invoke(RefreshChannelTree);
        SaveSelectedChannels();
    }

    private void SaveSelectedChannels()
    {
        // Replaces the stored list completely with every selected channel under ChannelListRoot,
        // then writes the channel settings.
        aao.SelectedChannels = aar.ChannelListRoot.GetChannels()
            .Where(x => x.IsSelected)
            .Select(x => new ChannelSettingsChannelModel(x))
            .ToList();
        aal.SaveChannelSettings();
    }

    public void Receive(GetSplitsMessage message)
    {
        // Replies only when a session exists. That is the reference lap's session when a reference
        // lap is set, otherwise the selected session; with neither, there is no reply.
        if ((aaq.ReferenceLapViewModel != null ? aag.GetSessionModelAndLapModelMatchingKey(aaq.ReferenceLapViewModel.Key).Item1 : aag.GetSelectedSession()) == null)
        {
            return;
        }

        ICircuitModel circuitModel = aap.CurrentCircuit;
        List<SplitPoint> splits = aap.Splits;
        // The first non-empty source wins: the configured splits, then the non-null start/finish
        // and finish points, then the circuit's original splits, then the global splits.
        if (splits.Count == 0)
        {
            splits = new List<SplitPoint>([aap.StartFinish, aap.Finish]).Where(x => x != null).ToList();
        }
        if (splits.Count == 0 && circuitModel != null)
        {
            splits = circuitModel.OriginalSplits.Cast<SplitPoint>().ToList();
        }
        if (splits.Count == 0)
        {
            splits = Global.Instance.Splits.ToList();
        }
        // Sectors are always appended after whichever source won.
        splits.AddRange(aap.Sectors);

        List<SplitPoint> validSplits = new List<SplitPoint>();
        // Null entries are dropped, so the reply contains only real split points.
        foreach (SplitPoint split in splits)
        {
            if (split != null)
                validSplits.Add(split);
        }
        message.Reply(validSplits);
    }
}
