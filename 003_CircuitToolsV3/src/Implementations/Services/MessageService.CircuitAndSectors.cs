/*
 * Three message handlers react to a settings refresh, a circuit change and a sector selection by
 * driving the settings, file, graph, map and session services in a fixed order. Each handler is
 * async void, so it logs the exceptions caught inside its try block instead of passing them to the
 * sender. Sector numbers in messages are 1-based, while sector bar items are matched by a 0-based
 * Index. The handlers share state through the sessions, general settings, graph and map view
 * models.
 */
using System;
using System.Linq;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataTypes;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services;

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
    IRecipient<ResetReferenceLapMessage>,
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
    #region Actions/Handlers
    // The steps run in order: settings are read and saved, sector bars are rebuilt, settings are
    // applied to the map, and the map refresh is awaited last so it draws the rebuilt sectors.
    public async void Receive(RefreshSignalMessage message)
    {
        try
        {
            // Update Settings UI
            settingsService.GetSettingsViewModel();
            fileService.SaveSettings();

            // Generate New Circuit
            graphService.GenerateSectorBarItems();

            // Apply Settings
            mapService.ApplySettings();

            // Refresh Map
            await mapService.RefreshMapAsync();
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }

    public async void Receive(CircuitChangedMessage message)
    {
        try
        {
            // The circuit name is cleared before the session check, so it ends up empty even when
            // no sessions are loaded and nothing else runs.
            sessionsModel.CircuitName = string.Empty;
            if (sessionsModel.SessionModels.Count == 0) return;

            // Start and end are the original splits numbered 1 and 2; if either is absent,
            // FirstOrDefault passes null on to ApplySplitPointsAsync.
            var startPoint = message.Value.OriginalSplits.FirstOrDefault(x => x.PointNumber == 1);
            var endPoint = message.Value.OriginalSplits.FirstOrDefault(x => x.PointNumber == 2);
            // A UserDefined sector mode is swapped for MaxSpeed before the new circuit's split
            // points are applied; other modes are kept.
            if (generalSettingsModel.SectorGenerationMode == SectorGenerationMode.UserDefined)
            {
                generalSettingsModel.SectorGenerationMode = SectorGenerationMode.MaxSpeed;
            }

            foreach (var model in sessionsModel.CircuitModels)
            {
                // The static string.Equals is an ordinal, case-sensitive match, so only circuits
                // whose name matches exactly are flagged and all others are cleared.
                model.IsSelected = string.Equals(model.Name, message.Value.Name);
            }

            await ApplySplitPointsAsync(startPoint, endPoint, true);
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }
    public async void Receive(SectorClearMessage message)
    {
        // A chart-sourced clear works only on the graph: it rebuilds the region for the sector and
        // resets the measure cursors, then returns without touching the map.
        if (message.Source == SectorClearMessage.DisplaySource.Chart)
        {
            // The message value is 1-based, so a value of 3 finds the bar item with Index 2; with
            // no match nothing changes.
            var chartSectorBarItem = graphViewModel.SectorBarItems.FirstOrDefault(x => x.Index == message.Value - 1);
            if (chartSectorBarItem == null) return;

            await graphService.GenerateRegionItem(chartSectorBarItem);

            // The cursor bounds start from the measure tool's own cursors and are replaced by the
            // selected region's bounds when a region exists.
            if (graphViewModel.MeasureTool != null)
            {
                double startValue = graphViewModel.MeasureTool.StartCursorValue;
                double endValue = graphViewModel.MeasureTool.EndCursorValue;
                var region = graphService.GetSelectedSectorBarRegion();
                if (region != null)
                {
                    startValue = region.StartValue;
                    endValue = region.EndValue;
                }

                Messenger.Send(CursorUpdateMessage.Create(CursorUpdateMessage.UpdateState.Reset, startValue, endValue));
            }

            return;
        }

        try
        {
            // In All mode only the sector's region is rebuilt; an unknown sector number clears the
            // current sector bar to Empty.
            if (generalSettingsModel.SessionMode == SessionMode.All)
            {
                // Get Sector
                var sectorBarItem = graphViewModel.SectorBarItems.FirstOrDefault(x => x.Index == message.Value - 1);
                if (sectorBarItem != null)
                {
                    // Calculate Average Speeds
                    await graphService.GenerateRegionItem(sectorBarItem);
                }
                else
                {
                    graphViewModel.CurrentSectorBarItem = SectorBarItem.Empty;
                }
            }
            else
            {
                // Selected Sector
                mapViewModel.SelectedSector = message.Value <= 0 || message.Value == graphViewModel.CurrentSectorBarItem.Index + 1
                    ? null
                    : message.Value;

                // Update Map Colours
                sessionService.AssignColoursToSectors(mapViewModel.SelectedSector);

                if (mapViewModel.SelectedSector != null)
                {
                    // The key check keeps a sector number with no stored indexes from throwing;
                    // the cursor moves to the first tuple value stored for that sector.
                    if (mapViewModel.SectorIndexes.ContainsKey(mapViewModel.SelectedSector.Value))
                    {
                        graphViewModel.CursorValue = mapViewModel.SectorIndexes[mapViewModel.SelectedSector.Value].Item1;
                    }
                }

                // Reset Range
                Range<double>? range = mapViewModel.SelectedSector != null ? null : graphViewModel.XAxis?.ActualRange ?? graphViewModel.CurrentChartRange;

                // Nullable arithmetic makes the comparison false when no sector is selected, so no
                // segment is found; a selected sector 4 looks for Index 3.
                var newSelectedSegment = graphViewModel.SectorBarItems.FirstOrDefault(x => x.Index == mapViewModel.SelectedSector - 1);
                if (newSelectedSegment != null)
                {
                    // Reset Values
                    if (!graphViewModel.CurrentSectorBarItem.IsEmpty())
                    {
                        if (mapViewModel.SelectedSector != null)
                        {
                            graphViewModel.CurrentSectorBarItem = SectorBarItem.Empty;
                        }
                    }

                    // Calculate Average Speeds
                    await graphService.GenerateRegionItem(newSelectedSegment);

                    if (range != null)
                    {
                        if (mapViewModel.SelectedSector != null)
                        {
                            graphViewModel.CurrentChartRange = range.Value;
                            Messenger.Send(ToggleSignalMessage.Create());
                        }
                    }
                }

                // Only an actual selection is pushed to the map, using the raw message value; the
                // map is redrawn in either case.
                if (mapViewModel.SelectedSector != null)
                {
                    mapService.SelectSector(message.Value);
                }

                // Redraw Map
                await mapService.RedrawMapAsync(false);
            }
        }
        catch (Exception ex)
        {
            RLLogger.GetLogger().LogException(ex);
        }
    }

    #endregion
}
