/*
 * Routes in-app messenger notifications to the graph, map, session, selection, player, sector and
 * export services, so that one user action (removing a session, choosing a sector, moving a
 * pointer, changing a setting or starting an export) updates every view in a fixed order.
 * Initialize registers the instance for the message types it lists, and the messenger then calls
 * the matching Receive overload. Most handlers change state held by those services (reference lap,
 * split points, current sector bar item, active measure tool) and then trigger refreshes, so the
 * order of changes and refreshes inside each handler matters. Handlers are async void and wrap
 * their work in try/catch, so exceptions are logged instead of reaching the messenger. Several
 * handlers send further messages through the same messenger, so one handler can run nested inside
 * another.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ActiproSoftware.Windows.Extensions;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Resources.Strings;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource.Components;
using Melmevo.DataTypes;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

public partial class MessageService : ServiceBase, IMessageService, IInitializeService, IRecipient<RemoveSessionMessage>,
    IRecipient<SelectedLapsChanged>,
    IRecipient<ModesChangedMessage>,
    IRecipient<ResetReferenceLapMessage>,
    IRecipient<SetReferenceLapFromIdealLap>, 
    IRecipient<MapPointerPositionChangedMessage>,
    IRecipient<PlotTypeChangedMessage>,
    IRecipient<ExportMenuStateMessage>,
    IRecipient<UnitsChangedMessage>,
    IRecipient<UnselectedSessionLapsRemoved>,
    IRecipient<ShowHideItemMessage>,
    IRecipient<ExportGraphMessage>,
    IRecipient<ExportVideoWithGraphMessage>,
    IRecipient<ExportVideoWithFullGraphMessage>,
    IRecipient<ExportVideoWithFullGraphAndMapMessage>,
    IRecipient<MouseOverSectorEvent>,
    IRecipient<ExportMapMessage>,
    IRecipient<ExportSessionMapMessage>,
    IRecipient<ExportVideoWithMapMessage>,
    IRecipient<ExportVideoWithGraphAndMapMessage>,
    IRecipient<DeleteSplitSectorMessage>,
    IRecipient<EditSplitSectorMessage>,
    IRecipient<DeleteUserDefinedSectorMessage>,
    IRecipient<ExportMenuIsOpenMessage>,
    IRecipient<ExportSplitSectorPointsMessage>,
    IRecipient<ResetSectorMessage>,
    IRecipient<ResetSplitSectorMessage>,
    IRecipient<ResetLapMessage>,
    IRecipient<ResetSessionMessage>,
    IRecipient<Settings_OnChartTypeChangedMessage>,
    IRecipient<ChangeChartSegmentCountMessage>,
    IRecipient<ToggleMinorGridlinesMessage>,
    IRecipient<SectorModeChangedMessage>,
    IRecipient<SectorSelectionChangedMessage>,
    IRecipient<Settings_OnLegendPositionChangedMessage>,
    IRecipient<Settings_OnCompactModeChanged>,
    IRecipient<LapOpacityChanged>,
    IRecipient<OverlayLapChanged>,
    IRecipient<Settings_OnLapColourChangeMessage>,
    IRecipient<Settings_OnReferenceLapChangedMessage>,
    IRecipient<MapTileSetChanged>,
    IRecipient<DeleteSectorMessage>,
    IRecipient<Settings_OnSectorLineSizeChanged>,
    IRecipient<Settings_OnSpotLensSizeChanged>,
    IRecipient<Settings_OnSpotLensModeChanged>,
    IRecipient<Settings_OnMapHideLapModeChanged>,
    IRecipient<Settings_OnSectorBarColourChangedMessage>,
    IRecipient<Settings_OnSectorChartColourChangedMessage>,
    IRecipient<Settings_OnSectorWidthChangedMessage>,
    IRecipient<Settings_OnCircuitSelectionChangedMessage>,
    IRecipient<Settings_OnAlgorithmChangedMessage>,
    IRecipient<MeasurementToolChangedMessage>,
    IRecipient<MeasurementToolCursorValueChangedMessage>,
    IRecipient<MeasurementToolModeChangedMessage>,
    IRecipient<MeasurementToolWidthChanged>,
    IRecipient<MeasurementToolEnabledChanged>,
    IRecipient<MeasurementToolVisibilityChanged>,
    IRecipient<MeasurementToolColourChanged>,
    IRecipient<ChartPointerPositionChangedMessage>,
    IRecipient<XAxisModeUpdatedMessage>,
    IRecipient<XAxisUnitsChangedMessage>,
    IRecipient<XAxisEditedMessage>,
    IRecipient<MapSizeChangedMessage>
{
    #region Fields

    #endregion

    /// <inheritdoc />
    public async void Receive(RemoveSessionMessage message)
    {
        // Removes one session from every service and view. It then either returns the workspace to
        // its empty state, when no session is left, or rebuilds channels, reference lap, alignment
        // and sectors for the sessions that remain.
        try
        {
            // message.Value is the session view model, and its Key identifies the session in the
            // player, graph and map collections and in _sessionKeyMap.
            var sessionToRemove = message.Value;

            // if the session to be removed contains the current fastest lap then set ReferenceLapAlwaysFastest.
            if (sessionToRemove.LapViewModels.Any(x => x.LapModel.IsCurrentFastest) || SessionViewModelService.SessionViewModels.Count == 1)
            {
                // The flag is set when the removed session holds the lap marked as current
                // fastest, or when it is the only session. SetReferenceLap further down then works
                // with this flag.
                SessionViewModelService.ReferenceLapAlwaysFastest = true;
            }
            // Paired with RestorePreservedCursorAcrossReferenceChange at the end of the try block
            // and again in finally, so the saved cursor is put back even when a later step throws
            // and the exception is only logged.
            GraphService.BeginPreserveCursorAcrossReferenceChange();


            // Set player state to paused.
            await PlayerService.HandleChangePlayerState(new ChangePlayerStateMessage(PlayerState.Paused)).ConfigureAwait(true);

            // remove the session model.
            PlayerService.RemoveSession(sessionToRemove.Key);
            // Playback is paused, and the pause is awaited, before the player, graph and selection
            // services drop the session, so removal never starts while the player state change is
            // still pending.
            GraphService.RemoveSession(sessionToRemove.Key);
            // The selection service receives the whole view model, not just its key.
            SelectionService.RemoveSessionModel(sessionToRemove);

            // Once fewer than two sessions remain, a selected ideal lap is switched off. Its
            // IsSelected flag is cleared first, and then it is passed to MapTreeDoubleClick, which
            // is awaited before the map data is removed.
            if (SessionViewModelService.SessionViewModels.Count < 2 && SessionViewModelService.IdealLapViewModel is { IsSelected: true })
            {
                SessionViewModelService.IdealLapViewModel.IsSelected = false;
                await MapTreeDoubleClick(SessionViewModelService.IdealLapViewModel).ConfigureAwait(true);
            }

            // The lap keys are copied into a list before the loop because LapModels is filtered in
            // place with RemoveAll below. Each lap is removed from the map by its lap key, while
            // the bulk removal matches on the owning session's key.
            var keys = MapViewModel.LapModels.Where(x => x.LapViewModel.SessionViewModel.Key == sessionToRemove.Key).Select(x => x.LapModel.Key).ToList();

            // remove the lap model.
            foreach (var key in keys)
            {
                MapService.RemoveLapFromMap(key);
            }
            // Remove the lap data.
            MapViewModel.LapModels.RemoveAll(x => x.LapViewModel.SessionViewModel.Key == message.Value.Key);

            MapViewModel.LapData.RemoveAll(x => x.LapId == message.Value.Key);

            // The session's entry in _sessionKeyMap is removed together with its map data, so
            // later lookups by this key find nothing.
            _sessionKeyMap.Remove(sessionToRemove.Key);

            // Split selection is reset before each remaining session has its fastest lap selected
            // again. Selection is therefore rebuilt only from the sessions still loaded.
            SelectionService.ResetSplits();

            foreach (var sessionViewModel in SessionViewModelService.SessionViewModels)
            {
                SelectionService.SelectFastestLap(sessionViewModel);
            }

            // With no sessions left, the workspace returns to its empty state. Graph channels are
            // cleared, sector editing stops, and start/finish, finish, split and circuit data are
            // wiped, so the next loaded file starts from nothing.
            if (SessionService.SessionModels.Count == 0)
            {
                FileDropActions();

                // Other listeners are told that session mode is off before the graph and map are
                // cleared.
                IServiceHelper.Send(new SessionModeChanged(false));

                SessionViewModelService.ReferenceLapAlwaysFastest = true;

                GraphService.ClearChannelsAndGraph();

                MapViewModel.UpdateMapVisibility();

                MapViewModel.IsEditingSectors = false;
                MapViewModel.EditedSectorSplits = [];
                SessionService.StartFinish = null;
                SessionService.Finish = null;
                SessionService.Splits.Clear();
                SessionService.CircuitModels.Clear();
                SessionService.CircuitName = string.Empty;
            }
            else
            {
                // With sessions remaining, channels are recomputed from the data that is left,
                // graph channels without a source are removed and selection states are updated.
                // Only then is the series redrawn, so the redraw runs against the recomputed
                // channel list.
                GraphService.SetAvailableChannels();

                GraphService.RemoveOrphanedGraphChannels();

                GraphService.UpdateGraphChannelSelectionState();

                GraphService.RefreshDataSeries();

                FileDropActions(false);
            }

            // The reference lap is chosen after the reset or rebuild above, so it follows
            // ReferenceLapAlwaysFastest, set at the top, and the fastest laps just reselected.
            SelectionService.SetReferenceLap();

            // refresh the data.
            if (SessionService.SessionModels.Count > 0)
            {
                // Laps are aligned to the new reference before the series is refreshed. With no
                // sessions there is nothing to align, and this step is skipped.
                await SelectionService.AlignLaps().ConfigureAwait(true);

                GraphService.RefreshDataSeries();
            }

            // Sectors are regenerated for all remaining sessions, and lap deltas are updated from
            // them. The map is redrawn last so it shows both.
            IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();
            SelectionService.UpdateLapDeltasForSessionView();
            await MapService.RedrawMapAsync(false).ConfigureAwait(true);
            // The cursor is restored before EnsureXAxisValueDisplayed runs, so the axis check uses
            // the restored position.
            GraphService.RestorePreservedCursorAcrossReferenceChange();
            GraphService.EnsureXAxisValueDisplayed();
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
        finally
        {
            GraphService.RestorePreservedCursorAcrossReferenceChange();
        }
    }

    /// <inheritdoc />
    public async void Receive(UnselectedSessionLapsRemoved message)
    {
        // Reapplies the circuit carried by the message once unselected laps are gone. The circuit
        // name is always cleared, and the circuit's start/finish and finish points become the
        // active split points only when a session remains.
        try
        {
            SessionService.CircuitName = string.Empty;

            var hasLoadedLap = SessionService.SessionModels.Count > 0;
            if (hasLoadedLap)
            {
                // message.Value is a circuit model. FirstOrDefault leaves startFinish or finish
                // null when the circuit has no point of that type, and both are passed on as they
                // are.
                var startFinish = message.Value.OriginalSplits.FirstOrDefault(x => x.SectorType == EnumGenerated.SectorTypeEnum.StartFinish);
                var finish = message.Value.OriginalSplits.FirstOrDefault(x => x.SectorType == EnumGenerated.SectorTypeEnum.Finish);
                // Only the UserDefined generation mode is changed, to MaxSpeed. Any other mode
                // stays as it was while the points are rebuilt.
                if (AppSettings.SectorGenerationMode == SectorGenerationMode.UserDefined)
                {
                    AppSettings.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
                }

                foreach (var circuitModel in SessionService.CircuitModels)
                {
                    // Circuits whose Name equals the message's name, compared ordinally and
                    // case-sensitively, are marked selected, and every other circuit is
                    // deselected.
                    circuitModel.IsSelected = string.Equals(circuitModel.Name, message.Value.Name);
                }

                await SetStartFinishAndSplitSectorPoints(startFinish, finish).ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ModesChangedMessage message)
    {
        // The meaning of message.Value depends on the session mode. It is a sector bar Index in
        // Session mode, a LapIndex in All mode, and a map sector number in the remaining modes.
        try
        {
            // A Session-mode message whose source is the chart fails this test. It also fails the
            // All test, so it falls to the final else branch, which drives map sector selection
            // instead.
            if (AppSettings.SessionMode == SessionMode.Session &&
                message.Source != ModesChangedMessage.ModeChangeSource.Chart)
            {
                // Bars are matched by Index. When no bar has that index, this branch does nothing.
                var sectorBarItem = ChartWindowService.SectorBarItems.FirstOrDefault(x => x.Index == message.Value);
                if (sectorBarItem != null)
                {
                    await GraphService.GenerateRegionItem(sectorBarItem).ConfigureAwait(true);
                    // When a measure tool is active, its cursors are reset to the start and end of
                    // the selected sector region. If GenerateRegionItem leaves no selected region,
                    // the tool's current cursor values are resent unchanged.
                    if (ChartWindowService.MeasureTool != null)
                    {
                        var startCursorValue = ChartWindowService.MeasureTool.StartCursorValue;
                        var endCursorValue = ChartWindowService.MeasureTool.EndCursorValue;
                        var sectorBarRegion = GraphService.GetSelectedSectorBarRegion();
                        if (sectorBarRegion != null)
                        {
                            startCursorValue = sectorBarRegion.StartValue;
                            endCursorValue = sectorBarRegion.EndValue;
                        }
                        // The Reset state makes the cursor-value handler below copy both values
                        // into the tool, update its information and regions, and move the chart
                        // cursor to the start value.
                        Messenger.Send(new MeasurementToolCursorValueChangedMessage(
                            MeasurementToolCursorValueChangedMessage.UpdateState.Reset, startCursorValue, endCursorValue));
                    }
                }
            }
            else if (AppSettings.SessionMode == SessionMode.All)
            {
                // All mode matches bars by LapIndex. A value with no matching bar sets the current
                // item to SectorBarItem.Empty rather than keeping the previous one.
                var sectorBarItem = ChartWindowService.SectorBarItems.FirstOrDefault(x => x.LapIndex == message.Value);
                if (sectorBarItem == null)
                {
                    ChartWindowService.CurrentSectorBarItem = SectorBarItem.Empty;
                }
                else
                {
                    await GraphService.GenerateRegionItem(sectorBarItem).ConfigureAwait(true);
                }
            }
            else
            {
                // A positive value selects that sector unless it equals the current bar's Index
                // plus one, in which case the selection is cleared. Example: with the current bar
                // at Index 2, a value of 3 gives null, 4 selects sector 4, and 0 always gives
                // null.
                MapViewModel.SelectedSector = message.Value > 0 && message.Value != ChartWindowService.CurrentSectorBarItem.Index + 1 ? message.Value : null;
                SelectionService.AssignColoursToSectors(MapViewModel.SelectedSector);
                // The chart cursor jumps to the first entry of the sector's index pair, but only
                // when SectorIndexes holds an entry for the chosen sector.
                if (MapViewModel.SelectedSector is not null && MapViewModel.SectorIndexes.TryGetValue((int)MapViewModel.SelectedSector, out var indexes))
                {
                    ChartWindowService.CursorValue = indexes.Item1;
                }

                // The axis range is captured only when no sector is selected. The live X axis
                // range is preferred, and CurrentChartRange is used when that axis is null.
                Range<double>? currentRange = MapViewModel.SelectedSector is not null ? null : ChartWindowService.XAxis?.ActualRange ?? ChartWindowService.CurrentChartRange;

                var sectorBarItem = ChartWindowService.SectorBarItems.FirstOrDefault(x => x.Index == message.Value);

                if (sectorBarItem != null)
                {
                    // When a sector has just been selected, the current bar item is emptied before
                    // GenerateRegionItem runs, so region generation starts from an empty
                    // selection.
                    if (!ChartWindowService.CurrentSectorBarItem.IsEmpty() &&
                        MapViewModel.SelectedSector is not null)
                    {
                        ChartWindowService.CurrentSectorBarItem = SectorBarItem.Empty;
                    }

                    await GraphService.GenerateRegionItem(sectorBarItem).ConfigureAwait(true);
                    if (currentRange is not null && MapViewModel.SelectedSector is not null)
                    {
                        ChartWindowService.CurrentChartRange = (Range<double>)currentRange;
                        Messenger.Send(new XAxisModeUpdatedMessage());
                    }
                }

                // The map highlights the sector only when one is selected, but the redraw runs
                // either way, so a deselection is drawn too.
                if (MapViewModel.SelectedSector is not null)
                {
                    MapService.SelectSector(message.Value);
                }
                await MapService.RedrawMapAsync(false).ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ResetReferenceLapMessage message)
    {
        try
        {
            // message.AlignLaps is passed to SetReferenceLap, so the sender decides whether laps
            // are aligned after the reference changes.
            await SetReferenceLap(message.AlignLaps).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(SetReferenceLapFromIdealLap message)
    {
        try
        {
            // Nothing happens when no ideal lap view model exists.
            if (SessionViewModelService.IdealLapViewModel is not null)
            {
                await SetReferenceLapFromIdealLapViewModel(SessionViewModelService.IdealLapViewModel).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(MapPointerPositionChangedMessage message)
    {
        try
        {
            // The pointer is synced only when the sync setting is on, the value is a number and
            // the mode is Session. The double is truncated to an int index (41.9 becomes 41), and
            // the same index drives the map tooltip, the graph cursor and the immediate pointer
            // pair update.
            if (AppSettings.MapPointerPositionSync && !double.IsNaN(message.Value) && AppSettings.SessionMode == SessionMode.Session)
            {
                MapService.ToolTipIndex = (int)message.Value;
                GraphService.CursorPosition = (int)message.Value;
                GraphService.RequestPointerPairUpdate((int)message.Value, "MapPointerPositionChangedMessage");
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(PlotTypeChangedMessage message)
    {
        try
        {
            await GraphService.RefreshGraphAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(ExportMenuStateMessage message)
    {
        try
        {
            // Each export option maps to one VisualExportService call, and every video option goes
            // through ExportToVideo with the option itself. A value not listed leaves the switch
            // without doing anything.
            switch (message.Value)
            {
                case ExportMenuOptions.Graph:
                    ExportToImage();
                    break;
                case ExportMenuOptions.Video:
                    StartCircuitToolsWithSettingsAndSave(ExportMenuOptions.Video);
                    break;
                case ExportMenuOptions.GraphVideo:
                    StartCircuitToolsWithSettingsAndSave(ExportMenuOptions.GraphVideo);
                    break;
                case ExportMenuOptions.FullGraphVideo:
                    StartCircuitToolsWithSettingsAndSave(ExportMenuOptions.FullGraphVideo);
                    break;
                case ExportMenuOptions.FullGraphMapVideo:
                    StartCircuitToolsWithSettingsAndSave(ExportMenuOptions.FullGraphMapVideo);
                    break;
                case ExportMenuOptions.Map:
                    ExportMapToImage();
                    break;
                case ExportMenuOptions.SessionMap:
                    ExportSessionMapToImage();
                    break;
                case ExportMenuOptions.MapVideo:
                    StartCircuitToolsWithSettingsAndSave(ExportMenuOptions.MapVideo);
                    break;
                case ExportMenuOptions.GraphMapVideo:
                    StartCircuitToolsWithSettingsAndSave(ExportMenuOptions.GraphMapVideo);
                    break;
            }

            void ExportToImage()
            {
                VisualExportService.Export();
            }

            void ExportMapToImage()
            {
                VisualExportService.ExportMap();
            }

            void ExportSessionMapToImage()
            {
                VisualExportService.ExportSessionMap();
            }

            void StartCircuitToolsWithSettingsAndSave(ExportMenuOptions mediaType)
            {
                VisualExportService.ExportToVideo(mediaType);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(UnitsChangedMessage message)
    {
        try
        {
            // The series is refreshed for the new units first. The map redraw is started without
            // being awaited, so this handler returns before the redraw completes.
            GraphService.RefreshDataSeries();
            MapService.RedrawMapAsync(false).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(SelectedLapsChanged message)
    {
        try
        {
            FileDropActions();
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ShowHideItemMessage message)
    {
        try
        {
            // The graph is refreshed without clearing it and then all map lines are refreshed, so
            // a shown or hidden item changes in both views.
            await GraphService.RefreshGraphWithoutClearAsync().ConfigureAwait(true);
            MapService.RefreshAllLines();
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportGraphMessage message)
    {
        try
        {
            // Only Session and CustomSession modes open the graph export window, so in All mode
            // the message has no effect.
            if (AppSettings.SessionMode is SessionMode.Session or SessionMode.CustomSession)
            {
                IViewService.Show<ExportGraphWindow>(viewModel: IServiceHelper.GetService<IExportGraphWindowViewModel>());
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportVideoWithGraphMessage message)
    {
        try
        {
            // The export service is initialised before any window is shown. The flags are (false,
            // false) here, (true, false) for the full-graph message and (true, true) for the
            // full-graph-and-map message.
            IServiceHelper.GetService<IGraphVideoExportService>().Initialise(false, false);
            if (AppSettings.SessionMode is SessionMode.All)
            {
                // All mode uses the all-laps window with the ideal-lap view model, and Session or
                // CustomSession use the standard video window. Any other mode initialises the
                // service but opens nothing.
                IViewService.Show<AllLapsExportVideoWindow>(viewModel: IServiceHelper.GetService<IIdealExportVideoWindowViewModel>());
            }
            else if (AppSettings.SessionMode is SessionMode.Session or SessionMode.CustomSession)
            {
                IViewService.Show<ExportVideoWindow>(viewModel: IServiceHelper.GetService<IExportVideoWindowViewModel>());
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportVideoWithFullGraphMessage message)
    {
        try
        {
            IServiceHelper.GetService<IGraphVideoExportService>().Initialise(true, false);
            if (AppSettings.SessionMode is SessionMode.All)
            {
                IViewService.Show<AllLapsExportVideoWindow>(viewModel: IServiceHelper.GetService<IIdealExportVideoWindowViewModel>());
            }
            else if (AppSettings.SessionMode is SessionMode.Session or SessionMode.CustomSession)
            {
                IViewService.Show<ExportVideoWindow>(viewModel: IServiceHelper.GetService<IExportVideoWindowViewModel>());
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportVideoWithFullGraphAndMapMessage message)
    {
        try
        {
            IServiceHelper.GetService<IGraphVideoExportService>().Initialise(true, true);
            if (AppSettings.SessionMode is SessionMode.All)
            {
                IViewService.Show<AllLapsExportVideoWindow>(viewModel: IServiceHelper.GetService<IIdealExportVideoWindowViewModel>());
            }
            else if (AppSettings.SessionMode is SessionMode.Session or SessionMode.CustomSession)
            {
                IViewService.Show<ExportVideoWindow>(viewModel: IServiceHelper.GetService<IExportVideoWindowViewModel>());
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(MouseOverSectorEvent message)
    {
        try
        {
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportMapMessage message)
    {
        try
        {
            // The video window type hosts the map export view model here, and the session map
            // handler below uses the same window with its own view model.
            IViewService.Show<ExportVideoWindow>(viewModel: IServiceHelper.GetService<IExportMapWindowViewModel>());
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportSessionMapMessage message)
    {
        try
        {
            IViewService.Show<ExportVideoWindow>(viewModel: IServiceHelper.GetService<ISessionMapWindowViewModel>());
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportVideoWithMapMessage message)
    {
        try
        {
            // The map export service gets (false, false) here and (false, true) for the
            // graph-and-map message. Only the second flag differs between the two.
            IServiceHelper.GetService<IMapVideoExportService>().Initialise(false, false);
            if (AppSettings.SessionMode is SessionMode.All)
            {
                IViewService.Show<AllLapsExportVideoWindow>(viewModel: IServiceHelper.GetService<IIdealMapVideoWindowViewModel>());
            }
            else if (AppSettings.SessionMode is SessionMode.Session or SessionMode.CustomSession)
            {
                IViewService.Show<ExportVideoWindow>(viewModel: IServiceHelper.GetService<IMapVideoWindowViewModel>());
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ExportVideoWithGraphAndMapMessage message)
    {
        try
        {
            IServiceHelper.GetService<IMapVideoExportService>().Initialise(false, true);
            if (AppSettings.SessionMode is SessionMode.All)
            {
                IViewService.Show<AllLapsExportVideoWindow>(viewModel: IServiceHelper.GetService<IIdealMapVideoWindowViewModel>());
            }
            else if (AppSettings.SessionMode is SessionMode.Session or SessionMode.CustomSession)
            {
                IViewService.Show<ExportVideoWindow>(viewModel: IServiceHelper.GetService<IMapVideoWindowViewModel>());
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(DeleteSplitSectorMessage message)
    {
        try
        {
            // The click is ignored unless a start/finish point exists and edit mode is on.
            if (SessionService.StartFinish is null)
            {
                return;
            }

            if (!AppSettings.EditMode)
            {
                return;
            }

            var mapLat = message.Value.Lat;
            var mapLong = message.Value.Long;
            var splitPoints = SessionService.Splits;
            // Candidates are finish, start/finish and user-defined splits whose DistanceFromLap
            // lies strictly between 0 and the RadiusOfEarth constant, so a point at distance 0 is
            // never a candidate. The split closest to the clicked latitude and longitude comes
            // from the second element of GetClosestPoint's result.
            var (_, missingProperty) = splitPoints.Where(x => x.SectorType is EnumGenerated.SectorTypeEnum.Finish or EnumGenerated.SectorTypeEnum.StartFinish or EnumGenerated.SectorTypeEnum.UserDefined && x.DistanceFromLap is > 0 and < Resources.RadiusOfEarth).GetClosestPoint(mapLat, mapLong);
            var (closestSplit, _) = missingProperty;
            if (closestSplit is not null)
            {
                // Split points up to the highest index among non-user-defined points count as
                // split sectors, and anything beyond counts as user-defined. Example: start/finish
                // at index 0 and finish at 800 give maxIndex 800, so a point at 500 gets the
                // split-sector prompt and a point at 900 the user-defined one.
                var (maxIndex, _) = splitPoints.Where(x => x.SectorType is not EnumGenerated.SectorTypeEnum.UserDefined).MaxType(x => x.Index);
                if (closestSplit.Index <= maxIndex)
                {
                    Messenger.Send(new ShowMessageBox(MessageBoxWindowType.YesNo, Resources.Delete_Split_Sector_Title, Resources.Delete_Split_Sector_Message));
                }
                else
                {
                    Messenger.Send(new ShowMessageBox(MessageBoxWindowType.YesNo, Resources.Delete_UDS_Sector_Title, Resources.Delete_UDS_Sector_Message));
                }
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(EditSplitSectorMessage message)
    {
        try
        {
            // A click near an existing point edits that point. A click away from all points may
            // begin drawing a new user-defined line.
            if (SessionService.StartFinish is null)
            {
                return;
            }

            if (!AppSettings.EditMode)
            {
                return;
            }

            var mapLat = message.Value.Lat;
            var mapLong = message.Value.Long;
            var splitPoints = SessionService.Splits;
            var (_, missingProperty) = splitPoints.Where(x => x.SectorType is EnumGenerated.SectorTypeEnum.Finish or EnumGenerated.SectorTypeEnum.StartFinish or EnumGenerated.SectorTypeEnum.UserDefined && x.DistanceFromLap is > 0 and < Resources.RadiusOfEarth).GetClosestPoint(mapLat, mapLong);
            var (closestSplit, _) = missingProperty;
            if (closestSplit is not null)
            {
                // This uses the same classification as the delete handler: an index at or below
                // the highest non-user-defined index is a split sector.
                var (maxIndex, _) = splitPoints.Where(x => x.SectorType is not EnumGenerated.SectorTypeEnum.UserDefined).MaxType(x => x.Index);
                if (closestSplit.Index <= maxIndex)
                {
                    // Edit state is entered only when MapService accepts the point. Editing is
                    // flagged, the status text shows the instruction for this kind of sector, and
                    // cursor control is turned off.
                    if (MapService.EditSplitSector(closestSplit))
                    {
                        MapService.IsEditingSectors = true;
                        MapService.SplitSectorsModeStatus = Resources.UDS_Click_Instuction;
                        MapService.AreCursorsControllable = false;
                    }
                }
                else
                {
                    if (MapService.EditUserDefinedSplitSector(closestSplit))
                    {
                        MapService.IsEditingSectors = true;
                        MapService.SplitSectorsModeStatus = Resources.UDS_Instuction;
                        MapService.AreCursorsControllable = false;
                    }
                }
            }
            else if (SessionService.Splits.Count(x => x.SectorType is EnumGenerated.SectorTypeEnum.StartFinish or EnumGenerated.SectorTypeEnum.UserDefined) < MapService.MaximumNumberOfPoints && SessionService.Splits.All(x => x.SectorType != EnumGenerated.SectorTypeEnum.Finish))
            {
                // This branch runs when no point was close enough. A new point is allowed only
                // while start/finish and user-defined points number fewer than
                // MaximumNumberOfPoints and no Finish point exists. While a line is already being
                // drawn, the current point comes from the start/finish point instead of the click.
                var splitPoint = MapService.DrawingLine ? SessionService.StartFinish : new Coordinate { Latitude = mapLat, Longitude = mapLong };
                if (MapService.EditUserDefinedSplitSector(new SplitPoint())) // Display the edit message again.
                {
                    // IsEditingSectors and DrawingLine are both set to true in one chained
                    // assignment.
                    MapService.IsEditingSectors = MapService.DrawingLine = true;
                    if (splitPoint is not null)
                    {
                        MapService.CurrentPoint = new MapDataPoint(splitPoint.Latitude, splitPoint.Longitude, DataContext.PointColour);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(DeleteUserDefinedSectorMessage message)
    {
        try
        {
            // Split sectors are hidden before the confirmation box appears. They stay hidden
            // whatever the answer.
            MapService.DisplaySplitSectors = false;
            // The send awaits the box's answer. Anything other than the exact string yes returns
            // without touching the sectors.
            var result = await IServiceHelper.Send<ShowMessageBox>(new ShowMessageBox(MessageBoxWindowType.YesNo, IUserSettingsViewModel.Resources.Delete_Sectors_Title,
                IUserSettingsViewModel.Resources.Delete_Sectors)).ConfigureAwait(true);
            if (result != "yes")
            {
                return;
            }

            SessionService.CircuitName = string.Empty;

            // The value at position message.Value.Tag is used as a cutoff position, and every
            // user-defined sector before that position is dropped. Example: with six entries and
            // the value 2 at position Tag, the first two entries go and four remain.
            var closestToStart = SessionService.UserDefinedSectors[message.Value.Tag];

            SessionService.UserDefinedSectors =
                SessionService.UserDefinedSectors.Where((x, i) => i >= closestToStart).ToList();

            // Split points are rebuilt from the current start/finish and finish points, and sector
            // editing is then switched back on.
            await SetStartFinishAndSplitSectorPoints(SessionService.StartFinish, SessionService.Finish).ConfigureAwait(true);
            MapService.IsEditingSectors = true;
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(ExportMenuIsOpenMessage message)
    {
        // Split sectors are shown while the export menu is open and hidden when it closes,
        // following message.Value.
        MapService.DisplaySplitSectors = message.Value;
    }

    /// <inheritdoc />
    public async void Receive(ExportSplitSectorPointsMessage message)
    {
        try
        {
            // Writes one CSV row per split point, holding its distance, index, sector type and the
            // channel values at that index. Without a start/finish point nothing is exported.
            if (SessionService.StartFinish == null)
            {
                return;
            }
            // These running offsets are added to every exported distance and index. They grow by
            // the distance and index of each Finish split met in the denomination passes below.
            var summedDistance = 0d;
            var summedIndex = 0d;
            // Prepend puts each item in front, so the columns read Distance, Index, SectorType,
            // followed by the friendly names of every channel whose mode does not start with
            // Delta. Rows use the same order and the same Delta filter.
            var headers = _channelExportModels.Where(x => !x.ChannelMode.StartsWith("Delta")).Select(x => x.FriendlyName).Prepend(nameof(SplitPoint.SectorType)).Prepend(nameof(SplitPoint.Index)).Prepend(nameof(SplitPoint.Distance)).ToList();

            List<string> rows = [];
            // The previous token source is cancelled and replaced before the export starts.
            source.Cancel();
            source = new CancellationTokenSource();
            for (var i = 0; i < SessionService.Splits.Count; i++)
            {
                var point = new SplitPoint();
                var split = SessionService.Splits[i];
                point.Latitude = split.Latitude;
                point.Longitude = split.Longitude;
                point.SectorType = split.SectorType;
                // Distance and index are shifted by the running offsets. The latitude and
                // longitude copied above are then replaced by the path's coordinate for the
                // shifted distance. Example: a split at distance 1200 with summedDistance 3500 is
                // exported at 4700.
                point.Distance = split.Distance + summedDistance;
                point.Index = split.Index + summedIndex;
                var (lat, lon) = IServiceHelper.GetService<ILatLonPath>().GetCoordinate(point.Distance);
                point.Latitude = lat;
                point.Longitude = lon;
                // Values at the shifted index are looked up by friendly name, and only channels
                // whose key is present in the dictionary produce a value.
                var dict = await SessionService.GetValuesAtAsync(point.Index);
                var strings = _channelExportModels.Where(x =>
                        dict.ContainsKey(x.FriendlyName) && (!x.ChannelMode.StartsWith("Delta")))
                    .Select(x => dict[x.FriendlyName]).ToList();
                // Numbers are formatted with the invariant culture, so the decimal separator is
                // always a dot whatever the user's locale.
                var stringValues = strings.Prepend(point.SectorType.ToString()).Prepend(point.Index.ToString(CultureInfo.InvariantCulture)).Prepend(point.Distance.ToString(CultureInfo.InvariantCulture)).ToList();
                rows.Add(string.Join(Settings.Default.CSVReadSeparator, stringValues));
                // A Finish split starts a pass over the splits after it for each denomination from
                // index 1 upward.
                if (split.SectorType is EnumGenerated.SectorTypeEnum.Finish)
                {
                    int j;
                    for (j = 1; j < UnitsViewModel.Denominations.Count; j++)
                    {
                        // The offsets are copied for each denomination, so every split in one pass
                        // is shifted by the same amount even though the outer offsets grow when a
                        // Finish is met.
                        var summedDistanceLocal = summedDistance;
                        var summedIndexLocal = summedIndex;

                        // Break here and start again unit by unit
                        if (split.Index > SessionService.Ranges[j].Range.Max)
                        {
                            // Example: a split at index 1500, with Ranges[j].Range.Max at 1200,
                            // skips denomination j.
                            continue;
                        }
                        for (var k = i + 1; k < SessionService.Splits.Count; k++)
                        {
                            point = new SplitPoint();
                            var newSplit = SessionService.Splits[k];
                            point.Latitude = newSplit.Latitude;
                            point.Longitude = newSplit.Longitude;
                            point.SectorType = newSplit.SectorType;
                            point.Distance = newSplit.Distance + summedDistanceLocal;
                            point.Index = newSplit.Index + summedIndexLocal;
                            (lat, lon) = IServiceHelper.GetService<ILatLonPath>().GetCoordinate(point.Distance);
                            point.Latitude = lat;
                            point.Longitude = lon;
                            dict = await SessionService.GetValuesAtAsync(point.Index);
                            // In these passes, values are looked up under a composite key of lap
                            // id, friendly name, IUnitExtensions.StartExport and the denomination,
                            // so each denomination reads its own set of values.
                            strings = _channelExportModels.Where(x =>
                                    dict.ContainsKey(x.LapId.ToString() + x.FriendlyName +
                                                     IUnitExtensions.StartExport +
                                                     UnitsViewModel.Denominations[j]) &&
                                    (!x.ChannelMode.StartsWith("Delta")))
                                .Select(x => dict[x.LapId.ToString() + x.FriendlyName + IUnitExtensions.StartExport + UnitsViewModel.Denominations[j]]).ToList();
                            stringValues = strings.Prepend(point.SectorType.ToString()).Prepend(point.Index.ToString(CultureInfo.InvariantCulture)).Prepend(point.Distance.ToString(CultureInfo.InvariantCulture)).ToList();
                            // A row identical to the previous one is not added again. rows always
                            // has an entry here, because the outer row was added before any pass
                            // starts.
                            if (rows[^1] != string.Join(Settings.Default.CSVReadSeparator, stringValues))
                            {
                                rows.Add(string.Join(Settings.Default.CSVReadSeparator, stringValues));
                            }
                            if (newSplit.SectorType is EnumGenerated.SectorTypeEnum.Finish)
                            {
                                // Each Finish met in a pass adds its distance and index to the
                                // outer offsets, which later outer rows and later passes then use.
                                summedDistance += newSplit.Distance;
                                summedIndex += newSplit.Index;
                            }
                            // Each short delay is awaited on the captured context, which lets the
                            // UI process other work between rows of a long export.
                            await Task.Delay(1).ConfigureAwait(true);
                        }
                    }
                }
                await Task.Delay(1).ConfigureAwait(true);
            }
            // The header line is written first, followed by the rows in the order they were
            // collected.
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(Settings.Default.CSVReadSeparator, headers));
            foreach (var item in rows)
            {
                sb.AppendLine(item);
            }

            SaveDialog saveDialog = new(ApplicationData.SplitSectorPointsPath)
            {
                Filter = "CSV Files *.csv|*.csv",
                Title = "Save CSV"
            };
            // Cancelling the save dialog ends the export with nothing written, and
            // ExportSplitSectorPointsState is left unchanged.
            if (saveDialog.ShowDialog() != true)
            {
                return;
            }
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            await File.WriteAllTextAsync(saveDialog.FileName, sb.ToString(), new UTF8Encoding(true)).ConfigureAwait(true);
            Messenger.Send(new ShowMessageBox(MessageBoxWindowType.OK, IUserSettingsViewModel.Resources.CSV_Split_Sector_Title, IUserSettingsViewModel.Resources.CSV_Split_Sector));
            // The state flag is cleared only after the file is written and the confirmation box is
            // sent.
            SessionService.ExportSplitSectorPointsState = false;
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ResetSectorMessage message)
    {
        try
        {
            // A sector reset only triggers a full graph refresh.
            await GraphService.RefreshGraphAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ResetSplitSectorMessage message)
    {
        try
        {
            // The map leaves split-sector mode first. The graph is then reset, its bar chart
            // cleared, channels recomputed, saved state restored, graph and channels rebuilt, and
            // all channels and line markers enabled. Only after that does RefreshGraphMap redraw
            // both views.
            MapService.ResetSplitSectorMode();
            GraphService.ResetGraph();
            GraphService.ResetBarChart();
            GraphService.SetAvailableChannels();
            GraphService.RestoreState();
            GraphService.SetGraphAndChannels();
            GraphService.EnableAllGraphChannels(true);
            GraphService.EnableAllLineMarkers(true);
            await RefreshGraphMap().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ResetLapMessage message)
    {
        try
        {
            // Lap resets and reference-lap setting changes both call SetReferenceLap with its
            // default argument.
            await SetReferenceLap().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ResetSessionMessage message)
    {
        try
        {
            if (SessionService.SessionModels.Count > 0)
            {
                // Laps are aligned and the series refreshed only while sessions are loaded.
                await SelectionService.AlignLaps().ConfigureAwait(true);
                GraphService.RefreshDataSeries();
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(Settings_OnChartTypeChangedMessage message)
    {
        try
        {
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(ChangeChartSegmentCountMessage message)
    {
        try
        {
            // Segment count, legend position and compact mode changes all refresh the graph
            // without clearing it first.
            await GraphService.RefreshGraphWithoutClearAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(ToggleMinorGridlinesMessage message)
    {
        try
        {
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(SectorModeChangedMessage message)
    {
        try
        {
            await GraphService.GenerateSectorBarItems().ConfigureAwait(true);
            // Bar items are generated, the collection is cleared, and the items are generated
            // again, so the final set is built from an empty collection. Sector info is then
            // refreshed from that set.
            SectorService.SectorBarItems.Clear();
            await GraphService.GenerateSectorBarItems().ConfigureAwait(true);
            GraphService.RefreshSectorInfo();
            // The map is redrawn only when sessions exist. A measure tool, if one is active, is
            // then reset to its own cursor values.
            if (SessionService.SessionModels.Count > 0)
            {
                await MapService.RedrawMapAsync(false).ConfigureAwait(true);
            }
            if (ChartWindowService.MeasureTool != null)
            {
                Messenger.Send(new MeasurementToolCursorValueChangedMessage(MeasurementToolCursorValueChangedMessage.UpdateState.Reset));
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }
    public async void Receive(SectorSelectionChangedMessage message)
    {
        try
        {
            // message.Value carries both the chart's bar item and the map's sector number. Each
            // side is updated only when its value is present, and the map also needs a loaded
            // session.
            var sectorBarItem = message.Value.CurrentSectorBarItem;
            if (sectorBarItem != null)
            {
                await GraphService.GenerateRegionItem(sectorBarItem).ConfigureAwait(true);
            }

            if (SessionService.SessionModels.Count > 0 && message.Value.MapSelectedSector is not null)
            {
                MapService.SelectSector((int)message.Value.MapSelectedSector);
                await MapService.RedrawMapAsync(false).ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnLegendPositionChangedMessage message)
    {
        try
        {
            await GraphService.RefreshGraphWithoutClearAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnCompactModeChanged message)
    {
        try
        {
            await GraphService.RefreshGraphWithoutClearAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(LapOpacityChanged message)
    {
        try
        {
            switch (message.Value.LapType)
            {
                case LapType.Reference: // reference lap
                    // Opacity is scaled by 2.55 to a byte alpha, with the cast truncating.
                    // Example: an opacity of 50 gives 127.5, stored as 127.
                    GraphService.UpdateReferenceLineColour(AppSettings.ReferenceLapColour.WithAlpha((byte)(AppSettings.ReferenceLapOpacity * 2.55)));
                    if (SessionService.ReferenceLap is not null)
                    {
                        await SessionService.ReferenceLap.UpdateLapColour(AppSettings.ReferenceLapColour.WithAlpha((byte)(AppSettings.ReferenceLapOpacity * 2.55))).ConfigureAwait(true);
                    }
                    break;
                case LapType.Session: // target lap
                    if (SessionService.TargetLap is not null)
                    {
                        await SessionService.TargetLap.UpdateLapColour(AppSettings.ReferenceLapColour.WithAlpha((byte)(AppSettings.ReferenceLapOpacity * 2.55))).ConfigureAwait(true);
                    }
                    break;
                case LapType.Overlay:
                    if (SessionService.OverlayLap is not null)
                    {
                        // The overlay lap uses its own colour and opacity settings, scaled the
                        // same way.
                        await SessionService.OverlayLap.UpdateLapColour(AppSettings.OverlayLapColour.WithAlpha((byte)(AppSettings.OverlayLapOpacity * 2.55))).ConfigureAwait(true);
                    }
                    break;
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(OverlayLapChanged message)
    {
        try
        {
            await SessionService.OverlayLap.UpdateOverlayLap().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnLapColourChangeMessage message)
    {
        try
        {
            // Cached lap colours are cleared and the new settings are saved before the series and
            // map are redrawn, so the redraw uses the changed colours.
            SessionService.SetLapColours.Clear();
            IUserSettingsViewModel.Default.Save();
            GraphService.RefreshDataSeries();
            await MapService.RedrawMapAsync(false).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnReferenceLapChangedMessage message)
    {
        try
        {
            await SetReferenceLap().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(MapTileSetChanged message)
    {
        try
        {
            await MapService.RedrawMapAsync(false).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(DeleteSectorMessage message)
    {
        try
        {
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(Settings_OnSectorLineSizeChanged message)
    {

    }

    /// <inheritdoc />
    public void Receive(Settings_OnSpotLensSizeChanged message)
    {

    }

    /// <inheritdoc />
    public void Receive(Settings_OnSpotLensModeChanged message)
    {

    }

    /// <inheritdoc />
    public void Receive(Settings_OnMapHideLapModeChanged message)
    {

    }

    /// <inheritdoc />
    public async void Receive(Settings_OnSectorBarColourChangedMessage message)
    {
        try
        {
            // The reference lap and every key in TargetLaps recolour their sector bars before the
            // graph is refreshed.
            SessionService.ReferenceLap.ColourSectorBars();
            foreach (var (key, _) in SelectionService.TargetLaps)
            {
                key.ColourSectorBars();
            }
            await GraphService.RefreshGraphAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnSectorChartColourChangedMessage message)
    {
        try
        {
            SessionService.ReferenceLap.ColourSectorBars();
            foreach (var (key, _) in SelectionService.TargetLaps)
            {
                key.ColourSectorBars();
            }
            await GraphService.RefreshGraphAsync().ConfigureAwait(true);
            // Unlike the bar colour handler, this one also rebuilds the sector bar items from an
            // empty collection after the refresh.
            SectorService.SectorBarItems.Clear();
            await GraphService.GenerateSectorBarItems().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnSectorWidthChangedMessage message)
    {
        try
        {
            await GraphService.RefreshGraphAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnCircuitSelectionChangedMessage message)
    {
        try
        {
            // With no sessions loaded, the circuit choice is not applied.
            if (SessionService.SessionModels.Count == 0)
            {
                return;
            }

            var startFinish = message.Value.OriginalSplits.FirstOrDefault(x => x.SectorType == EnumGenerated.SectorTypeEnum.StartFinish);
            var finish = message.Value.OriginalSplits.FirstOrDefault(x => x.SectorType == EnumGenerated.SectorTypeEnum.Finish);
            // Choosing a circuit switches generation to SectorFiles before the circuit's
            // start/finish and finish points are applied. FirstOrDefault leaves either point null
            // when the circuit lacks that type.
            AppSettings.SectorGenerationMode = SectorGenerationMode.SectorFiles;
            await SetStartFinishAndSplitSectorPoints(startFinish, finish).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(Settings_OnAlgorithmChangedMessage message)
    {
        try
        {
            // The circuit name is cleared in every case. With sessions loaded, sectors are
            // regenerated with the new algorithm, the circuit splits are written to file and the
            // map is redrawn.
            SessionService.CircuitName = string.Empty;
            if (SessionService.SessionModels.Count > 0)
            {
                IServiceHelper.GetService<ISectorGenerator>().ForAllSessions();
                SessionService.GetCircuitSplitsAndWriteToFile();
                await MapService.RedrawMapAsync(false).ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(MeasurementToolChangedMessage message)
    {
        try
        {
            // FormatType selects the concrete tool: Cursor gives MeasurementToolDisplacement, and
            // any other type gives MeasurementToolDistance. A cast that fails throws, and the
            // exception is logged.
            MeasurementTool? newMeasureTool = message.Value.FormatType == MeasurementToolType.Cursor ? (MeasurementToolDisplacement)message.Value : (MeasurementToolDistance)message.Value;
            var snapGraphCursors = AppSettings.SnapGraphCursors; //true => (1)
            var modifiersDown = KeyboardModifierType.AnyShiftDown || KeyboardModifierType.AnyControlDown; // false => (2)
            // Nearest-point snapping is switched on for the new tool only when snapping is enabled
            // and Shift is held without Control.
            if (newMeasureTool != null && snapGraphCursors && KeyboardModifierType.AnyShiftDown && !KeyboardModifierType.AnyControlDown)
            {
                newMeasureTool.UseNearestPoint = true;
            }
            if (ChartWindowService.MeasureTool is MeasurementToolDisplacement currentTool && newMeasureTool is MeasurementToolDisplacement message1)
            {
                // This is true when the current tool's UseNearestPoint differs from the
                // SnapGraphCursors setting. The tool window is then replaced instead of the
                // cursors being snapped.
                var recreateWithSnapState = ChartWindowService.MeasureTool?.UseNearestPoint != snapGraphCursors;
                if (!recreateWithSnapState && snapGraphCursors && modifiersDown)
                {
                    // Both cursors are snapped only when both channel modes have an axis.
                    // Trace.Assert reports a missing axis, and the l && r check then skips
                    // snapping.
                    var l = GraphService.Axes.TryGetValue(currentTool.LeftChannel.ChannelMode, out var leftAxisId);
                    Trace.Assert(l);
                    var r = GraphService.Axes.TryGetValue(currentTool.RightChannel.ChannelMode, out var rightAxisId);
                    Trace.Assert(r);
                    if (l && r)
                    {
                        var channelTuple = (leftAxisId, rightAxisId);

                        // Pointer information at each cursor value gives the actual data point.
                        // When both points exist, the new tool's cursors move to their indices.
                        var leftPoint = GraphService.GetPointerInformation(channelTuple, currentTool.StartCursorValue, out var actualLeft);
                        var rightPoint = GraphService.GetPointerInformation(channelTuple, currentTool.EndCursorValue, out var actualRight);
                        if (leftPoint is not null && rightPoint is not null)
                        {
                            message1.StartCursorValue = actualLeft.Index;
                            message1.EndCursorValue = actualRight.Index;
                        }
                    }
                }
                else
                {
                    if (recreateWithSnapState)
                    {
                        if (ChartWindowService.MeasureTool is not null)
                        {
                            // Setting the visibility to collapsed results in it getting overriden when the refreshed is called, so has to be set in the messageservice.
                            ChartWindowService.MeasureTool.DisplayToolWindow = false;
                            // The old tool window is hidden and removed before the new tool is
                            // added with its window shown.
                            MeasurementWindowService.Remove(ChartWindowService.MeasureTool);
                        }

                        message1.DisplayToolWindow = true;
                        MeasurementWindowService.Add(newMeasureTool);
                    }


                }
                // Summarise is set when the start cursor lies beyond the end cursor. Example:
                // start 500 and end 200 give true, while start 200 and end 500 give false.
                var measureToolStart = ChartWindowService.MeasureTool is null ? MeasurementToolConstants.DefaultLeftCursorIndex : ChartWindowService.MeasureTool.StartCursorValue;
                var measureToolEnd = ChartWindowService.MeasureTool is null ? SessionService.ReferenceLap.Max : ChartWindowService.MeasureTool.EndCursorValue;
                message1.Summarise = measureToolStart > measureToolEnd;
            }


            // The new tool replaces the current one in every case, including when the displacement
            // branch above was skipped.
            ChartWindowService.MeasureTool = newMeasureTool;
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(MeasurementToolCursorValueChangedMessage message)
    {
        try
        {
            // Every update is ignored while no measure tool exists.
            if (ChartWindowService.MeasureTool is null)
            {
                return;
            }

            // Cursor values are copied only when both are present and the update is not a
            // visibility change. A Reset or All message sent without values keeps the tool's own
            // cursors.
            if (message.Value.MeasurementInformationUpdateState != MeasurementToolCursorValueChangedMessage.UpdateState.Visibility && message.Value is { StartCursorValue: not null, EndCursorValue: not null })
            {
                ChartWindowService.MeasureTool.StartCursorValue = (double)message.Value.StartCursorValue;
                ChartWindowService.MeasureTool.EndCursorValue = (double)message.Value.EndCursorValue;
            }

            switch (message.Value.MeasurementInformationUpdateState)
            {
                case MeasurementToolCursorValueChangedMessage.UpdateState.Range:
                    GraphService.UpdateRegions(ChartWindowService.MeasureTool);
                    break;
                case MeasurementToolCursorValueChangedMessage.UpdateState.Visibility:
                    // A visibility update only mirrors the end cursor's visibility into the
                    // measurement information display.
                    ChartWindowService.MeasureTool.MeasurementInformationVisible = ChartWindowService.MeasureTool.EndCursorVisible;
                    break;
                case MeasurementToolCursorValueChangedMessage.UpdateState.Value:
                    GraphService.UpdateCursorValueInformation(ChartWindowService.MeasureTool);
                    break;
                case MeasurementToolCursorValueChangedMessage.UpdateState.All:
                    if (ChartWindowService.MeasureTool != null)
                    {
                        ChartWindowService.CursorValue = ChartWindowService.MeasureTool.StartCursorValue; // Ensure the measure tool is shown on the grid so the message box is the right size
                    }
                    GraphService.UpdateCursorValueInformation(ChartWindowService.MeasureTool);
                    GraphService.UpdateRegions(ChartWindowService.MeasureTool);
                    break;
                case MeasurementToolCursorValueChangedMessage.UpdateState.Reset:
                    ChartWindowService.CursorValue = ChartWindowService.MeasureTool.StartCursorValue; // Ensure the measure tool is shown on the grid so the message box is the right size
                    GraphService.UpdateCursorValueInformation(ChartWindowService.MeasureTool);
                    GraphService.UpdateRegions(ChartWindowService.MeasureTool);
                    if (ChartWindowService.CurrentSectorBarItem.IsEmpty())
                    {
                        // When no sector bar item is selected, a reset also returns the chart
                        // range to the resettable axis range and asks for the chart split-sector
                        // view to collapse. The current range is kept when that axis is null.
                        ChartWindowService.CurrentChartRange = ChartWindowService.ResettableXAxis?.ActualRange ?? ChartWindowService.CurrentChartRange;
                        Messenger.Send(new TriggerCollapseChartSplitSectorMessage());
                    }
                    break;
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public async void Receive(MeasurementToolModeChangedMessage message)
    {
        try
        {
            // After a mode change, the graph state is restored and the series refreshed before all
            // cursor information and regions are recomputed.
            GraphService.RestoreState();
            GraphService.RefreshDataSeries();
            Messenger.Send(new MeasurementToolCursorValueChangedMessage(MeasurementToolCursorValueChangedMessage.UpdateState.All));
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(MeasurementToolWidthChanged message)
    {
        try
        {
            // The current tool is dropped before the series is refreshed with the new width. The
            // following Reset only has an effect if a tool has been set again by the time it
            // arrives, because its handler returns on a null tool.
            ChartWindowService.MeasureTool = null;
            GraphService.RefreshDataSeries(toolWidth: message.Value.ToolWidth);
            Messenger.Send(new MeasurementToolCursorValueChangedMessage(MeasurementToolCursorValueChangedMessage.UpdateState.Reset));
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(MeasurementToolEnabledChanged message)
    {
        try
        {
            // Enabling a tool adds the region definition and disabling it removes that definition.
            // The series is refreshed either way, and the visibility handler below follows the
            // same pattern.
            if (message.Value.IsEnabled)
            {
                GraphService.AddRegionDefintion();
            }
            else
            {
                GraphService.RemoveRegionDefintion();
            }
            GraphService.RefreshDataSeries();
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(MeasurementToolVisibilityChanged message)
    {
        try
        {
            if (message.Value.IsVisible)
            {
                GraphService.AddRegionDefintion();
            }
            else
            {
                GraphService.RemoveRegionDefintion();
            }
            GraphService.RefreshDataSeries();
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(MeasurementToolColourChanged message)
    {
        try
        {
            GraphService.RefreshDataSeries();
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(ChartPointerPositionChangedMessage message)
    {
        try
        {
            // Chart pointer sync needs the sync setting, at least one session, a numeric value and
            // Session mode.
            if (double.IsNaN(message.Value) && AppSettings.PointerMode == PointerMode.PointOnLapPopup)
            {
                MapService.ShowPopup(false);
            }
            if (AppSettings.MapPointerPositionSync && SessionService.SessionModels.Count > 0 && !double.IsNaN(message.Value) && AppSettings.SessionMode == SessionMode.Session)
            {
                // Popup information is cleared before the new pointer position is drawn.
                MapService.PopupPoints.PopupPointInformation = [];

                // The chart value is floored to a lap index, so 123.7 gives 123.
                var lapIndex = (int)Math.Floor(message.Value);
                if (SessionService.OverlayLap is null)
                {
                    // Without an overlay lap, the map point is drawn from a frame. The reference
                    // lap's frame is used when time correlation is on, otherwise the first visible
                    // non-reference lap's frame, falling back to the reference lap when no such
                    // lap exists.
                    var frame = AppSettings.TimeCorrelation ? SessionService.ReferenceLap.Frame[lapIndex] : SessionService.LapModels.FirstOrDefault(x => x.IsVisible && !x.IsReference)?.Frame[lapIndex] ?? SessionService.ReferenceLap.Frame[lapIndex];
                    MapService.DrawReferencePoint(lapIndex, frame);
                }
                GraphService.CursorPosition = lapIndex;

                if (double.IsNaN(message.Value))
                {
                    if (AppSettings.PointerMode == PointerMode.PointOnLapPopup)
                    {
                        MapService.ShowPopup(false);
                    }
                }
                // Unlike the map pointer handler, this one defers the pointer pair update.
                GraphService.RequestPointerPairUpdateDeferred((int)message.Value, "ChartPointerMessage");
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    public void Receive(XAxisModeUpdatedMessage message)
    {
        try
        {
            GraphService.UpdateAxesMarker();
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(XAxisUnitsChangedMessage message)
    {
        try
        {
            GraphService.RefreshDataSeries();
            MapService.RedrawMapAsync(false).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(XAxisEditedMessage message)
    {
        try
        {
            if (ChartWindowService.CursorValue == null)
            {
                // After an axis edit with no cursor, the cursor is placed at the start of the
                // resettable axis range. It stays null when that axis is null.
                ChartWindowService.CursorValue = ChartWindowService.ResettableXAxis?.ActualRange.Min;
            }
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    /// <inheritdoc />
    public void Receive(MapSizeChangedMessage message)
    {
        try
        {
            // Drawing collections are rebuilt from the points already held, and a redraw is then
            // started without being awaited.
            MapService.RedrawDataCollectionsFromExistingPoints();
            MapService.RedrawMapAsync(false).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    private async void ApplyMapSettings()
    {
        try
        {
            // The settings view model is loaded and user settings are saved before the map applies
            // its settings. Bar item generation is started without being awaited, while the map
            // refresh is awaited.
            SettingsService.GetSettingsViewModel();
            UserSettingsService.SaveSettings();
            _ = GraphService.GenerateSectorBarItems();
            MapService.ApplySettings();
            await MapService.RefreshMapAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            RLLogger.GetLogger().LogException(exception);
        }
    }

    #region Implementations Of IInitializeService

    /// <inheritdoc />
    public void Initialize()
    {
        // Every message type is unregistered before it is registered, so calling Initialize again
        // does not trip the messenger's error for registering the same recipient twice for one
        // message type.
        Messenger.Unregister<RemoveSessionMessage>(this);
        Messenger.Unregister<SelectedLapsChanged>(this);
        Messenger.Unregister<ModesChangedMessage>(this);
        Messenger.Unregister<ResetReferenceLapMessage>(this);
        Messenger.Unregister<SetReferenceLapFromIdealLap>(this);
        Messenger.Unregister<MapPointerPositionChangedMessage>(this);
        Messenger.Unregister<PlotTypeChangedMessage>(this);
        Messenger.Unregister<ExportMenuStateMessage>(this);
        Messenger.Unregister<UnitsChangedMessage>(this);
        Messenger.Unregister<UnselectedSessionLapsRemoved>(this);
        Messenger.Unregister<ShowHideItemMessage>(this);
        Messenger.Unregister<ExportGraphMessage>(this);
        Messenger.Unregister<ExportVideoWithGraphMessage>(this);
        Messenger.Unregister<ExportVideoWithFullGraphMessage>(this);
        Messenger.Unregister<ExportVideoWithFullGraphAndMapMessage>(this);
        Messenger.Unregister<MouseOverSectorEvent>(this);
        Messenger.Unregister<ExportMapMessage>(this);
        Messenger.Unregister<ExportSessionMapMessage>(this);
        Messenger.Unregister<ExportVideoWithMapMessage>(this);
        Messenger.Unregister<ExportVideoWithGraphAndMapMessage>(this);
        Messenger.Unregister<DeleteSplitSectorMessage>(this);
        Messenger.Unregister<EditSplitSectorMessage>(this);
        Messenger.Unregister<DeleteUserDefinedSectorMessage>(this);
        Messenger.Unregister<ExportMenuIsOpenMessage>(this);
        Messenger.Unregister<ExportSplitSectorPointsMessage>(this);
        Messenger.Unregister<ResetSectorMessage>(this);
        Messenger.Unregister<ResetSplitSectorMessage>(this);
        Messenger.Unregister<ResetLapMessage>(this);
        Messenger.Unregister<ResetSessionMessage>(this);
        Messenger.Unregister<Settings_OnChartTypeChangedMessage>(this);
        Messenger.Unregister<ChangeChartSegmentCountMessage>(this);
        Messenger.Unregister<ToggleMinorGridlinesMessage>(this);
        Messenger.Unregister<SectorModeChangedMessage>(this);
        Messenger.Unregister<Settings_OnLegendPositionChangedMessage>(this);
        Messenger.Unregister<Settings_OnCompactModeChanged>(this);
        Messenger.Unregister<LapOpacityChanged>(this);
        Messenger.Unregister<OverlayLapChanged>(this);
        Messenger.Unregister<Settings_OnLapColourChangeMessage>(this);
        Messenger.Unregister<Settings_OnReferenceLapChangedMessage>(this);
        Messenger.Unregister<MapTileSetChanged>(this);
        Messenger.Unregister<DeleteSectorMessage>(this);
        Messenger.Unregister<Settings_OnSectorLineSizeChanged>(this);
        Messenger.Unregister<Settings_OnSpotLensSizeChanged>(this);
        Messenger.Unregister<Settings_OnSpotLensModeChanged>(this);
        Messenger.Unregister<Settings_OnMapHideLapModeChanged>(this);
        Messenger.Unregister<Settings_OnSectorBarColourChangedMessage>(this);
        Messenger.Unregister<Settings_OnSectorChartColourChangedMessage>(this);
        Messenger.Unregister<Settings_OnSectorWidthChangedMessage>(this);
        Messenger.Unregister<Settings_OnCircuitSelectionChangedMessage>(this);
        Messenger.Unregister<Settings_OnAlgorithmChangedMessage>(this);
        Messenger.Unregister<MeasurementToolChangedMessage>(this);
        Messenger.Unregister<MeasurementToolCursorValueChangedMessage>(this);
        Messenger.Unregister<MeasurementToolModeChangedMessage>(this);
        Messenger.Unregister<MeasurementToolWidthChanged>(this);
        Messenger.Unregister<MeasurementToolEnabledChanged>(this);
        Messenger.Unregister<MeasurementToolVisibilityChanged>(this);
        Messenger.Unregister<MeasurementToolColourChanged>(this);
        Messenger.Unregister<XAxisModeUpdatedMessage>(this);
        Messenger.Unregister<XAxisUnitsChangedMessage>(this);
        Messenger.Unregister<XAxisEditedMessage>(this);
        Messenger.Unregister<MapSizeChangedMessage>(this);
        Messenger.Unregister<ChartPointerPositionChangedMessage>(this);

        // Registering with only the recipient relies on IRecipient<T>, so each message of a listed
        // type is delivered to the matching Receive overload.
        Messenger.Register<RemoveSessionMessage>(this);
        Messenger.Register<SelectedLapsChanged>(this);
        Messenger.Register<ModesChangedMessage>(this);
        Messenger.Register<ResetReferenceLapMessage>(this);
        Messenger.Register<SetReferenceLapFromIdealLap>(this);
        Messenger.Register<MapPointerPositionChangedMessage>(this);
        Messenger.Register<PlotTypeChangedMessage>(this);
        Messenger.Register<ExportMenuStateMessage>(this);
        Messenger.Register<UnitsChangedMessage>(this);
        Messenger.Register<UnselectedSessionLapsRemoved>(this);
        Messenger.Register<ShowHideItemMessage>(this);
        Messenger.Register<ExportGraphMessage>(this);
        Messenger.Register<ExportVideoWithGraphMessage>(this);
        Messenger.Register<ExportVideoWithFullGraphMessage>(this);
        Messenger.Register<ExportVideoWithFullGraphAndMapMessage>(this);
        Messenger.Register<MouseOverSectorEvent>(this);
        Messenger.Register<ExportMapMessage>(this);
        Messenger.Register<ExportSessionMapMessage>(this);
        Messenger.Register<ExportVideoWithMapMessage>(this);
        Messenger.Register<ExportVideoWithGraphAndMapMessage>(this);
        Messenger.Register<DeleteSplitSectorMessage>(this);
        Messenger.Register<EditSplitSectorMessage>(this);
        Messenger.Register<DeleteUserDefinedSectorMessage>(this);
        Messenger.Register<ExportMenuIsOpenMessage>(this);
        Messenger.Register<ExportSplitSectorPointsMessage>(this);
        Messenger.Register<ResetSectorMessage>(this);
        Messenger.Register<ResetSplitSectorMessage>(this);
        Messenger.Register<ResetLapMessage>(this);
        Messenger.Register<ResetSessionMessage>(this);
        Messenger.Register<Settings_OnChartTypeChangedMessage>(this);
        Messenger.Register<ChangeChartSegmentCountMessage>(this);
        Messenger.Register<ToggleMinorGridlinesMessage>(this);
        Messenger.Register<SectorModeChangedMessage>(this);
        Messenger.Register<Settings_OnLegendPositionChangedMessage>(this);
        Messenger.Register<Settings_OnCompactModeChanged>(this);
        Messenger.Register<LapOpacityChanged>(this);
        Messenger.Register<OverlayLapChanged>(this);
        Messenger.Register<Settings_OnLapColourChangeMessage>(this);
        Messenger.Register<Settings_OnReferenceLapChangedMessage>(this);
        Messenger.Register<MapTileSetChanged>(this);
        Messenger.Register<DeleteSectorMessage>(this);
        Messenger.Register<Settings_OnSectorLineSizeChanged>(this);
        Messenger.Register<Settings_OnSpotLensSizeChanged>(this);
        Messenger.Register<Settings_OnSpotLensModeChanged>(this);
        Messenger.Register<Settings_OnMapHideLapModeChanged>(this);
        Messenger.Register<Settings_OnSectorBarColourChangedMessage>(this);
        Messenger.Register<Settings_OnSectorChartColourChangedMessage>(this);
        Messenger.Register<Settings_OnSectorWidthChangedMessage>(this);
        Messenger.Register<Settings_OnCircuitSelectionChangedMessage>(this);
        Messenger.Register<Settings_OnAlgorithmChangedMessage>(this);
        Messenger.Register<MeasurementToolChangedMessage>(this);
        Messenger.Register<MeasurementToolCursorValueChangedMessage>(this);
        Messenger.Register<MeasurementToolModeChangedMessage>(this);
        Messenger.Register<MeasurementToolWidthChanged>(this);
        Messenger.Register<MeasurementToolEnabledChanged>(this);
        Messenger.Register<MeasurementToolVisibilityChanged>(this);
        Messenger.Register<MeasurementToolColourChanged>(this);
        Messenger.Register<XAxisModeUpdatedMessage>(this);
        Messenger.Register<XAxisUnitsChangedMessage>(this);
        Messenger.Register<XAxisEditedMessage>(this);
        Messenger.Register<MapSizeChangedMessage>(this);
        Messenger.Register<ChartPointerPositionChangedMessage>(this);
    }
    #endregion

}
