/*
 * Rebuilds the graph's series for the chosen laps and channels, then puts back the view state that
 * rebuilding would lose. UpdateGraphAsync first captures the existing series assignments, the
 * session-mode flag, the pre-data duration, the measure area and the cursor. It then does all
 * collection edits in one awaited UI-thread callback: it sorts the current series into removed and
 * remaining, builds one series per channel per selected lap, merges positions, redraws the
 * pre-data region, and restores the measure area and cursor. CentreXAxisOnCursorAsync only shifts
 * the displayed X range and reads the cursor value that the update may have set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CircuitToolsV3.Interfaces;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using Microsoft.Extensions.Logging;
using Melmevo.Charts;
using Melmevo.Core;
using Melmevo.DataSource;
using static System.Diagnostics.Debug;
using Melmevo.DataTypes;
using Melmevo.Geodetics;
using Melmevo.Maths;
using System.Runtime;
using CommunityToolkit.Mvvm.Messaging;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.LaunchMode;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class GraphService
    {
        /// <summary>
        /// Updates the main graph based on the currently selected laps and channels, managing visual measurement tools and cursor state.
        /// </summary>
        public async Task UpdateGraphAsync()
        {
            // Stays null when the graph has no series; otherwise the saved assignments go to
            // AssignSeriesPositions so that existing axis placements carry over into the rebuilt
            // series.
            List<DataSeriesProperties> existingAssignments = null;

            if (_graphViewModel?.GraphData.Count > 0)
            {
                existingAssignments = _graphViewModel.SaveSeriesAssignments();
            }
            // We use the async wrapper to ensure UI work happens on UI thread but the method itself is awaitable for sequencing

            // Capture mode here before any await points or state changes
            bool isSessionModeAll = _graphViewModel.GraphMode == GraphMode.Session
                && _graphViewModel.SelectedSeriesOptions.Any(x => x.IsSelected);

            // In session mode with any series option selected, every lap of every session is
            // plotted; otherwise only the selected laps are plotted.
            var selectedLapViewModels = isSessionModeAll
                ? _graphViewModel.SessionViewModels.SelectMany(s => s.LapViewModels).ToList()
                : _graphViewModel.SelectedLaps.ToList();

            // Any settings mode other than Time aligns by distance, so Session aligns the data by
            // distance.
            var alignmentGraphMode = (_graphSettings.GraphMode == GraphMode.Time) ? GraphMode.Time : GraphMode.Distance;
            var decimalPlaces = CalculateDecimalPlaces();

            // Session-all mode gets a duration of 0, so no pre-data region is added further down.
            double preDataDuration = isSessionModeAll
                ? 0
                : GetPreDataDuration();

            // Capture measure area state
            double? measureToolStart = null, measureToolEnd = null;
            // The measure values are read now because GraphData is replaced later, and they are
            // reapplied after that replacement.
            if (_graphViewModel.MeasureTool != null)
            {
                measureToolStart = _graphViewModel.MeasureTool.GraphMeasureToolsViewModel.StartValue;
                measureToolEnd = _graphViewModel.MeasureTool.GraphMeasureToolsViewModel.EndValue;
            }

            // Capture cursor snap state BEFORE UpdateGraph so we can restore it after
            bool referenceChangedWithLiveCursor = _graphViewModel.Settings.IsRefLapLiveCursorEnabled
                && AppLaunchMode.AppLaunchCircuitTools == LaunchMode;
            ILapViewModel referenceLap = null;
            string previousReferenceLapKey = null;
            double capturedCursorValue = 0;
            if (referenceChangedWithLiveCursor)
            {
                referenceLap = _graphViewModel.SelectedLaps.FirstOrDefault(x => x.IsReferenceLap);
                // If the stored key differs from the current reference key, the stored one is the
                // old reference: stored "A" with current "B" gives "A"; stored "B" with current
                // "B" gives "B".
                previousReferenceLapKey = !string.Equals(referenceLap?.Key, _previousReferenceLapKey)
                    ? _previousReferenceLapKey
                    : referenceLap?.Key;
                // The cursor is read before the rebuild so the new value can be derived from the
                // position the user was looking at.
                capturedCursorValue = _graphViewModel.CursorValue;
            }

            await InvokeOnUiThreadAsync(() =>
            {
                // Identify data series that should persist (placeholders from other graph modes)
                // We must preserve series with a different GraphMode, or placeholder series regardless of mode.
                List<IDataSeries> dataSeriesToKeep;
                // Session mode picks series by their Placeholder graph mode; the other modes match
                // the exact placeholder key instead.
                if (isSessionModeAll)
                {
                    // In Session mode, keep Placeholder series (which don't specifically belong to a selected lap)
                    dataSeriesToKeep = _graphViewModel.GraphData.Where(s => s.GraphMode == GraphMode.Placeholder).ToList();
                }
                else
                {
                    // In Distance/Time mode, keep Placeholder series (which don't specifically belong to a selected lap)
                    dataSeriesToKeep = _graphViewModel.GraphData.Where(s => s.SeriesKey.Equals("PlaceholderDataSeries", StringComparison.Ordinal)).ToList();
                }

                // Collect current available channels (lock the dictionary to prevent concurrent modification
                // from OnDataBaseReloaded/ReloadLibraryAsync)
                HashSet<string> availableChannels;
                bool hasMathsChannels;
                int maxGraphIndex;
                List<KeyValuePair<(MelmevoChannel channel, ChannelTypes ChannelType), ChannelMetadata>> orderedMetadata;
                // The metadata is copied under the lock so the loops below work on snapshots
                // rather than on the shared dictionary.
                lock (channelMetadataLock)
                {
                    availableChannels = new HashSet<string>(_graphViewModel.ChannelMetadata.Keys.Select(x => x.channel.Name));
                    hasMathsChannels = _graphViewModel.ChannelMetadata.Keys.Any(k => k.ChannelType == ChannelTypes.VBoxMathsChannel);
                    // This is floored at 0 so an empty dictionary does not give -1; it is used at
                    // 155 to invert GraphIndex.
                    maxGraphIndex = Math.Max(_graphViewModel.ChannelMetadata.Count - 1, 0);
                    orderedMetadata = _graphViewModel.ChannelMetadata
                        .OrderByDescending(_ => _.Value.GraphIndex)
                        .ToList();
                }

                foreach (var series in _graphViewModel.GraphData)
                {
                    // The placeholder key is skipped here because the branch above already decided
                    // about it.
                    if (string.Equals(series.SeriesKey, "PlaceholderDataSeries"))
                        continue;

                    // Keys have the form "lapKey|channel", as built at 178. A series whose channel
                    // still exists stays in GraphData, and one with no separator or a vanished
                    // channel joins the removal list.
                    int separatorIndex = series.SeriesKey.LastIndexOf('|');
                    if (separatorIndex > -1)
                    {
                        string channelName = series.SeriesKey[(separatorIndex + 1)..];
                        if (availableChannels.Contains(channelName))
                            continue;
                    }
                    dataSeriesToKeep.Add(series);
                }

                // Remove only the series that will be rebuilt
                foreach (var series in dataSeriesToKeep)
                {
                    _graphViewModel.GraphData.Remove(series);
                }

                // These are the series left after removal, those whose channel is still available;
                // they are handed to AssignSeriesPositions alongside the new ones.
                var placeholderSeries = _graphViewModel.GraphData.ToList();

                var newSeriesList = new List<IDataSeries>();

                if (hasMathsChannels)
                {
                    // The graph menu's maths entries are only refreshed when at least one maths
                    // channel is present.
                    CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<IMathsChannelService>().UpdateMathsChannelsOnGraphMenu(_graphViewModel.ChannelListRoot, true);
                }

                foreach (var ((channel, channelType), metadata) in orderedMetadata)
                {
                    // Metadata is ordered by descending GraphIndex and then inverted: with three
                    // channels (max 2), GraphIndex 2 maps to 0 and GraphIndex 0 maps to 2.
                    int graphIndex = maxGraphIndex - metadata.GraphIndex;

                    // Walking LapModels rather than the selection keeps each channel's series in
                    // lap-model order; laps that are not selected are skipped.
                    foreach (var iLapModel in _graphViewModel.LapModels)
                    {
                        var axisChannel = _graphViewModel.GetAxisData(iLapModel);

                        var lapViewModel = selectedLapViewModels.FirstOrDefault(l => string.Equals(l.Key, iLapModel.Key));

                        if (lapViewModel is null)
                            continue;

                        var isReferenceLap = lapViewModel.IsReferenceLap;
                        var (melmevoChannel, data) = GenerateAlignmentDataPoints(
                            iLapModel,
                            channel,
                            axisChannel,
                            alignmentGraphMode,
                            isReferenceLap,
                            channelType);

                        if (melmevoChannel == null || data == null)
                            continue;

                        // The key is also used by ChannelUnits and is parsed at 128 on the next
                        // update, so "L3|Speed" resolves back to channel "Speed".
                        string alignmentKey = $"{iLapModel.Key}|{melmevoChannel.Name}";
                        // Satellite counts are shown as whole numbers without units; every other
                        // channel uses the computed decimal places followed by its units.
                        var unitsFormat = melmevoChannel.StandardChannel == VBoxChannel.SatellitesUsed || melmevoChannel.StandardChannel == VBoxChannel.ActualSatellitesUsed
                            ? "{0:0}"
                            : "{0:" + decimalPlaces + "} " + melmevoChannel.Units;
                        _graphViewModel.ChannelUnits[alignmentKey] = unitsFormat;

                        // Session-all mode always uses a time axis and the Time label, whatever
                        // the graph mode is.
                        var pos = isSessionModeAll || _graphViewModel.GraphMode == GraphMode.Time
                            ? AxisMode.Time
                            : AxisMode.Distance;
                        var mode = isSessionModeAll
                            ? GraphMode.Time.LocalisedString()
                            : _graphViewModel.GraphMode.LocalisedString();

                        // Only shift-light status gets a fixed range from 0 to its largest value;
                        // the Count check stops Max from throwing on empty data.
                        var yAxisRange = melmevoChannel.StandardChannel == VBoxChannel.ShiftLightStatus && data.Count > 0
                            ? new Range<double>(0, data.Max(d => d.Value))
                            : new Range<double>();

                        var series = CreateDataSeries(
                            data,
                            melmevoChannel.Units,
                            metadata.DisplayName,
                            mode,
                            graphIndex,
                            lapViewModel.DisplayColour,
                            alignmentKey,
                            pos,
                            yAxisRange,
                            _graphSettings.GraphLineStyle == GraphLineStyle.Sharp
                        );

                        newSeriesList.Add(series);
                    }
                }

                // Merge preserved series (placeholders) into existing assignments
                var finalAssignments = AssignSeriesPositions(newSeriesList.ToList(), placeholderSeries, existingAssignments);

                // When the view model reports that it is empty, the current GraphData is used
                // instead of the merged assignments.
                if (_graphViewModel.IsEmpty)
                {
                    finalAssignments = _graphViewModel.GraphData.ToList();
                }

                // Remove old pre-data region and add new one (always at index 0 so it renders behind data)
                var oldPreDataRegion = _graphViewModel.GraphRegions.FirstOrDefault(r => string.Equals(r.Name, "PreData", StringComparison.Ordinal));
                // The old region is removed before a new one is added, so at most one PreData
                // region exists.
                if (oldPreDataRegion is not null)
                    _graphViewModel.GraphRegions.Remove(oldPreDataRegion);

                if (preDataDuration > 0)
                {
                    // The region spans the x values from minus the duration to 0: a duration of
                    // 2.5 shades -2.5 to 0 in gray at 0.15 opacity.
                    var preDataRegion = new Region(
                        "PreData",
                        PreDataRegionKey,
                        -preDataDuration,
                        0,
                        Colors.Gray,
                        0.15);
                    _graphViewModel.GraphRegions.Insert(0, preDataRegion);
                }

                // Apply updated data and assignments
                _graphViewModel.GraphData = new ObservableCollection<IDataSeries>(finalAssignments);

                //Restore measure area after graph update
                if (_graphViewModel.MeasureTool != null && measureToolStart.HasValue && measureToolEnd.HasValue)
                {
                    // The area is restored with its tooltip suppressed, so the rebuild does not
                    // pop up the measurement tooltip.
                    _graphViewModel.MeasureTool.UpdateArea(measureToolStart.Value, measureToolEnd.Value, suppressToolTipVisibility: true);
                }

                // If the reference lap changed, recompute cursor from the new reference lap's time at the same position
                if (referenceChangedWithLiveCursor && referenceLap is not null)
                {
                    // The cursor is only recomputed when the new reference lap has a model;
                    // otherwise the cursor keeps its value.
                    var refLapModel = _lapService.GetLapModel(referenceLap.Key);
                    if (refLapModel is not null)
                    {
                        var prevRefModel = _lapService.GetLapModel(previousReferenceLapKey);
                        // A missing localized name falls back to an empty string, so the compute
                        // call always receives a non-null name.
                        string elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
                        // The previous and new reference models and the captured cursor go to
                        // ComputeRefChangeCursorValue, which returns the cursor position for the
                        // new reference lap.
                        _graphViewModel.CursorValue = ComputeRefChangeCursorValue(
                            _graphViewModel.GraphMode, prevRefModel, refLapModel, capturedCursorValue, elapsedTimeChannelName);
                    }
                }

                // The legend is refreshed last so it reflects the final series and cursor value.
                SetGraphLegendForGraphCursorValue();
            });
        }

        /// <summary>
        /// Scrolls the X axis so that the cursor is centred when it lies outside the displayed range.
        /// </summary>
        public async Task CentreXAxisOnCursorAsync()
        {
            // Without an X axis there is no range to scroll.
            if (_graphViewModel.XAxis is null)
                return;

            var displayedRange = _graphViewModel.XAxis.DisplayedRange;
            double cursorValue = _graphViewModel.CursorValue;
            // A cursor inside the displayed range, including exactly on an edge, leaves the view
            // unchanged.
            if (cursorValue < displayedRange.Min || cursorValue > displayedRange.Max)
            {
                // The width is kept and only the centre moves: a range of 100 to 300 with the
                // cursor at 450 becomes 350 to 550.
                double halfWidth = displayedRange.Width / 2;
                double newMin = cursorValue - halfWidth;
                double newMax = cursorValue + halfWidth;
                // The new bounds are computed off the UI thread, and only the assignment to the
                // axis runs on it.
                await InvokeOnUiThreadAsync(() =>
                {
                    _graphViewModel.XAxis.DisplayedRange = new Range<double>(newMin, newMax);
                });
            }
        }
    }
}
