/*
 * Rebuilds the map's lap, track and sector drawing data, then moves every lap's interpolated
 * position marker to follow either the graph cursor or a video playback time. RefreshMapAsync
 * holds back until the map is loaded. It refreshes the lap collection on the UI thread, rebuilds
 * paths and sectors, places the markers and finally redraws. UpdateCursorPositionsAsync first
 * places one reference lap, then places each other lap relative to it by time, distance or
 * alignment position, depending on session and graph mode. The mapLoaded and refreshMapOnLoaded
 * flags carry a refresh requested before load over to the next call.
 */
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Utilities;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class MapService : ServiceBase, IMapService, IInitializeService, IRecipient<SyncTokenMessage>, IRecipient<SplitEditCommandMessage>, IRecipient<g7Ndwbegonsuu>, IRecipient<g7Ndwbegonsvi>, IRecipient<BareSignalMessage>, IRecipient<g7Ndwbegonsvw>, IRecipient<g7Ndwbegonsxb>
    {
        private async Task RefreshMapAsync()
        {
            // Before the map is loaded, a refresh is only recorded, so the next call that finds
            // mapLoaded true does the full rebuild.
            if (mapLoaded == false)
            {
                refreshMapOnLoaded = true;
                return;
            }

            // Worked out before the flag is cleared, so a deferred refresh, or an empty lap list,
            // makes the redraw use overlap exactly once.
            bool useOverlap = refreshMapOnLoaded || _mapDataService.LapData.Count == 0;
            refreshMapOnLoaded = false;

            // Invoke blocks until the collection is rebuilt on the UI thread, so the path and
            // sector updates below read the refreshed laps.
            Application.Current.Dispatcher.Invoke(() =>
            {
                RefreshLapDataCollection();
            });

            UpdateLapPaths();
            UpdateTrackPath();
            UpdateSectors();
            UpdateSectorMarkers();

            // Passing null makes the markers follow the graph cursor rather than video playback,
            // and they are placed before the redraw so it shows current positions.
            await UpdateCursorPositionsAsync(null);

            await RedrawMapAsync(useOverlap);
        }

        private async Task UpdateCursorPositionsAsync(double? elapsedTimeInSeconds = null, bool centreOnVehicle = false)
        {
            try
            {
                // Snapshots of both collections keep the loops below unaffected if the services
                // replace their contents meanwhile.
                var mapDataViewModels = _mapDataService.LapData.ToList();
                var lapModels = _graphDataService.LapModels.ToList();

                // Reference lap fallback order: this service's own choice, then the graph
                // service's reference lap, then the lap whose summed data point times are smallest
                // (times 0,1,2 sum to 3 and win over 0,1,2,3 summing to 6).
                var referenceLapViewModel = GetReferenceMapDataViewModel(false, false);
                if (referenceLapViewModel == null)
                {
                    var referenceLapModelAndViewModels = _graphService.GetReferenceLapModelAndViewModel();
                    if (referenceLapModelAndViewModels.Item2 != null)
                    {
                        referenceLapViewModel = GetMapDataViewModel(referenceLapModelAndViewModels.Item1, referenceLapModelAndViewModels.Item2);
                    }
                    else
                    {
                        referenceLapViewModel = mapDataViewModels.OrderBy(lapViewModel => lapViewModel.DataPoints.Sum(dataPoint => dataPoint.ElapsedTime)).FirstOrDefault();
                    }
                }

                // View models and lap models are paired only by LapNumber.
                var referenceLapModel = referenceLapViewModel == null ? null : lapModels.FirstOrDefault(lapModel => lapModel.LapNumber == referenceLapViewModel.LapNumber);

                // With a NaN cursor, no laps, or no matching reference model, no marker is moved.
                if (!double.IsNaN(_graphDataService.CursorValue) && mapDataViewModels.Count != 0 && lapModels.Count != 0 && referenceLapViewModel != null && referenceLapModel != null)
                {
                    // In this session mode every lap is placed at the same elapsed time, with no
                    // reference alignment.
                    if (_sessionService.SessionMode == Enums.SessionMode.All)
                    {
                        var elapsedTime = elapsedTimeInSeconds ?? _graphDataService.CursorValue;

                        foreach (var mapDataViewModel in mapDataViewModels)
                        {
                            var position = mapDataViewModel.FindPositionAtTime(elapsedTime);
                            mapDataViewModel.SetInterpolatedPosition(position);
                        }
                    }
                    else
                    {
                        var cursorValue = _graphDataService.CursorValue;
                        // The cursor value is in graph units (time or distance), so it is
                        // converted to elapsed time within the reference lap.
                        var cursorElapsedTime = _graphDataService.CursorValueToElapsedTime(referenceLapModel, cursorValue);

                        double referenceLapPosition;
                        // During playback the reference lap starts from where the synced cursor
                        // put it and moves on by the time since then: sync point at 30 s and
                        // playback at 32.5 s gives FindPositionAfterTime(position at 30 s, 2.5).
                        if (elapsedTimeInSeconds != null && VideoPlaybackSyncedCursorValue != null)
                        {
                            var vedeoPlaybackElapsedTime = _graphDataService.CursorValueToElapsedTime(referenceLapModel, VideoPlaybackSyncedCursorValue.Value);
                            var vedeoPlaybackPosition = referenceLapViewModel.FindPositionAtTime(vedeoPlaybackElapsedTime);
                            var elapsedTimeSinceVeideoPlaybackCursorPosition = elapsedTimeInSeconds.Value - vedeoPlaybackElapsedTime;
                            referenceLapPosition = referenceLapViewModel.FindPositionAfterTime(vedeoPlaybackPosition, elapsedTimeSinceVeideoPlaybackCursorPosition);
                        }
                        else
                        {
                            referenceLapPosition = referenceLapViewModel.FindPositionAtTime(cursorElapsedTime);
                        }
                        referenceLapViewModel.SetInterpolatedPosition(referenceLapPosition);

                        // The reference lap is skipped by reference equality because it has
                        // already been placed.
                        foreach (var lap in mapDataViewModels.Where(mapDataViewModel => mapDataViewModel != referenceLapViewModel))
                        {
                            var lapModel = lapModels.FirstOrDefault(lapModel => lapModel.LapNumber == lap.LapNumber);
                            if (lapModel == null)
                            {
                                // This should not happen, and will never work anyway if it does.
                                continue;
                            }

                            double alignedLapPosition;
                            if (elapsedTimeInSeconds != null && VideoPlaybackSyncedCursorValue != null)
                            {
                                if (_graphDataService.GraphMode == Enums.GraphMode.Time)
                                {
                                    // Set aligned position based upon timeline
                                    alignedLapPosition = lap.FindPositionAtTime(elapsedTimeInSeconds.Value);
                                }
                                else if (_graphDataService.GraphMode == Enums.GraphMode.Distance)
                                {
                                    // Distance mode starts this lap at the synced cursor distance,
                                    // then moves it by the same time offset as the reference lap,
                                    // so each lap runs at its own pace from a common point.
                                    var vedeoPlaybackElapsedTime = _graphDataService.CursorValueToElapsedTime(referenceLapModel, VideoPlaybackSyncedCursorValue.Value);
                                    var vedeoPlaybackValue = VideoPlaybackSyncedCursorValue.Value;
                                    var vedeoPlaybackPosition = lapModel.FindPositionAtDistance(vedeoPlaybackValue);
                                    var elapsedTimeSinceVeideoPlaybackCursorPosition = elapsedTimeInSeconds.Value - vedeoPlaybackElapsedTime;
                                    alignedLapPosition = lap.FindPositionAfterTime(vedeoPlaybackPosition, elapsedTimeSinceVeideoPlaybackCursorPosition);
                                }
                                else
                                {
                                    // The remaining mode maps the reference lap's position at the
                                    // sync point onto this lap with GetAlignmentPosition, then
                                    // moves on by the playback offset.
                                    var vedeoPlaybackElapsedTime = _graphDataService.CursorValueToElapsedTime(referenceLapModel, VideoPlaybackSyncedCursorValue.Value);
                                    var referenceLapViewModelVedeoPlaybackPosition = referenceLapViewModel.FindPositionAtTime(vedeoPlaybackElapsedTime);
                                    var sectorAlignedLapViewModelVedeoPlaybackPosition = lapModel.GetAlignmentPosition(referenceLapViewModelVedeoPlaybackPosition);
                                    var elapsedTimeSinceVeideoPlaybackCursorPosition = elapsedTimeInSeconds.Value - vedeoPlaybackElapsedTime;
                                    alignedLapPosition = lap.FindPositionAfterTime(sectorAlignedLapViewModelVedeoPlaybackPosition, elapsedTimeSinceVeideoPlaybackCursorPosition);
                                }
                            }
                            else
                            {
                                // Both end times come from each lap's last data point, so both
                                // laps must have at least one point.
                                var referenceLapTotalTime = referenceLapViewModel.DataPoints.Last().ElapsedTime;
                                var referenceLapTotalTimeElapsedTime = lap.DataPoints.Last().ElapsedTime;
                                // Taken when the cursor is at or past the end of the reference lap
                                // while this lap is still running, because a reference position
                                // can no longer be aligned onto it.
                                if (cursorElapsedTime >= referenceLapTotalTime && referenceLapTotalTimeElapsedTime > referenceLapTotalTime)
                                {
                                    if (_graphDataService.GraphMode == Enums.GraphMode.Time)
                                    {
                                        // Set aligned position based upon timeline
                                        alignedLapPosition = lap.FindPositionAtTime(cursorElapsedTime);
                                    }
                                    else if (_graphDataService.GraphMode == Enums.GraphMode.Distance)
                                    {
                                        alignedLapPosition = lapModel.FindPositionAtDistance(cursorValue);
                                    }
                                    else
                                    {
                                        // The reference lap's last index (499 for 500 points) is
                                        // aligned onto this lap, which then moves on by the time
                                        // past the reference finish: total 90 s and cursor 92 s
                                        // moves 2 s beyond the aligned end.
                                        var referenceLapEndPosition = referenceLapViewModel.DataPoints.Count - 1;
                                        var referenceLapViewModelAlignmentPosition = lapModel.GetAlignmentPosition(referenceLapEndPosition);
                                        var elapsedTimeSinceReferenceLapFinished = cursorElapsedTime - referenceLapTotalTime;
                                        alignedLapPosition = lap.FindPositionAfterTime(referenceLapViewModelAlignmentPosition, elapsedTimeSinceReferenceLapFinished);
                                    }
                                }
                                else
                                {
                                    if (_graphDataService.GraphMode == Enums.GraphMode.Time)
                                    {
                                        // Set aligned position based upon timeline
                                        alignedLapPosition = lap.FindPositionAtTime(cursorElapsedTime);
                                    }
                                    else if (_graphDataService.GraphMode == Enums.GraphMode.Distance)
                                    {
                                        alignedLapPosition = lapModel.FindPositionAtDistance(cursorValue);
                                    }
                                    else
                                    {
                                        // While the reference lap is still running, its position
                                        // is mapped straight onto this lap.
                                        alignedLapPosition = lapModel.GetAlignmentPosition(referenceLapPosition);
                                    }
                                }
                            }

                            lap.SetInterpolatedPosition(alignedLapPosition);
                        }
                    }

                    await Task.Run(() =>
                    {
                        Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                        });
                    });
                }
                else
                {
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed, so some markers may keep their earlier
                // positions.
                RLLogger.GetLogger().LogException(e);
            }
        }
    }
}
