/*
 * Keeps a lap-data chart in step with messages from the rest of the application. Each Receive
 * handler reacts to one message type, mostly by calling RefreshDataSeries, resetting or updating
 * the sector bar, or changing cursor and measure-tool state held on ob. Zoom changes are
 * coalesced: the first message of a burst schedules ProcessPendingZoomChange on the WPF dispatcher
 * at background priority, and later ones only replace the pending message. That callback re-zeros
 * the delta series through ReplaceDeltaChartZeroWithZoomedMinimum and then runs the message's
 * callback. Static helpers reassign graph indices and merge order, while private helpers rebuild
 * channel metadata, the placeholder series, sector regions and axes.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CircuitToolsV3.Implementations.Services
{
    /// <summary>
    /// Handles all graph-related operations
    /// </summary>
    public partial class GraphService : ServiceBase, IGraphService
    {
        #region Message Receivers

        public async void Receive(GraphDataUpdatedMessage message)
        {
            // Rebuilds every series whenever graph data is reported as updated; null is the same
            // argument used by all the whole-chart refreshes here.
            RefreshDataSeries(null);
        }

        public void Receive(UniversalSettingsChangedMessage message)
        {
            // Rebuilds every series after universal settings change.
            RefreshDataSeries(null);
        }

        public void Receive(GraphModeChangedMessage message)
        {
            // The sector bar is reset before the axis and data change and is updated only after
            // the series are rebuilt, so it is drawn against the new mode's data.
            ResetSectorBar();
            // Passing default for both range and displayRange returns the X axis to its full
            // extent, dropping any zoom left from the previous mode.
            ob.XAxis?.SetRanges(range: default, displayRange: default);  // Full size to view
            RefreshDataSeries(null);
            UpdateSectorBar();
        }

        public void Receive(SessionModeChangedMessage message)
        {
            // Only extend pre-data while in "All" mode.
            if (nz.SessionMode != SessionMode.All)
                return;

            // Only players whose key matches the "|All" token through EndsWithToken, ignoring
            // case, may change the pre-data duration.
            var videoViewModel = message.Value;

            // Determine which player this VM belongs to by its key suffix.
            if (!videoViewModel.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
                return;

            // A start time of zero or less leaves the pre-data duration unchanged.
            var preDataStartMs = videoViewModel.StartTimeMilliseconds;
            if (preDataStartMs <= 0)
                return;

            // Integer division truncates to whole seconds, so 12,345 ms gives 12 s. A value within
            // 0.001 of the current one returns early, so an unchanged duration does not trigger a
            // refresh.
            long newPreDataSec = preDataStartMs / 1000L;
            if (Math.Abs(ob.PreDataDurationSeconds - newPreDataSec) < 0.001)
                return;

            ob.PreDataDurationSeconds = newPreDataSec;
            RefreshDataSeries(null);
        }

        public void Receive(GraphLegendItemChangeMessage message)
        {
            ob.LegendItemDataSource = SetLegendDataSource(message.Value);
        }

        public void Receive(AdvanceCursorByFrameMessage message)
        {
            // The controlling player's key selects the session and lap; with no matching lap there
            // is nothing to step.
            IVideoViewModel videoViewModel = IServiceHelper.GetService<IVideoViewModel>();
            var (sessionModel, lapModel) = nx.GetSessionModelAndLapModelMatchingKey(videoViewModel.ControllingPlayer?.Key ?? string.Empty);
            if (lapModel == null)
                return;

            int index = lapModel.VideoFilenames.FindIndex(x => x == nz.SelectedVideoFiles[0]);

            // The frame rate comes from the session's video file info at the position of the first
            // selected video file within the lap's file list. A missing session model, a file not
            // in that list or a zero rate falls back to 30 fps; 25 fps would give a period of 0.04 s.
            double framesPerSecond = sessionModel != null && index >= 0
                ? sessionModel.VideoFileInfo[index].FramesPerSecond
                : 30.0;
            if (framesPerSecond == 0.0)
                framesPerSecond = 30.0;
            double framePeriodSeconds = 1.0 / framesPerSecond;

            // Distance mode: CursorValue is a distance, so step to the distance reached one frame later.
            // Time mode: CursorValue is elapsed time, so advance by one video frame period.
            double delta;
            if (ob.GraphMode == GraphMode.Distance)
                delta = lapModel.AdvanceDistanceCursorByFrame(ob.CursorValue, framePeriodSeconds) - ob.CursorValue;
            else
                delta = ob.ElapsedTimeToCursorValue(lapModel, framePeriodSeconds);

            // Rounding to three decimals, midpoint away from zero, turns a 30 fps time step of
            // 0.0333… into 0.033.
            delta = Math.Round(delta, 3, MidpointRounding.AwayFromZero);

            // Mark the cursor move as frame-stepping while it is applied.
            ob.IsFrameAdvancing = true;
            // IsFrameAdvancing is true only while CursorValue is being assigned, and the finally
            // block clears it even if the assignment throws.
            try
            {
                ob.CursorValue += delta;
            }
            finally
            {
                ob.IsFrameAdvancing = false;
            }
        }

        public void Receive(UpdateMeasureToolMessage message)
        {
            UpdateMeasureToolMessage.UpdateState updateState = message.Value;

            switch (updateState)
            {
                // Start creates a single measure tool, passing ob to its view model, and shows its
                // window. If the tool already exists, its window is brought to the front, and
                // nothing happens when no such window is open.
                case UpdateMeasureToolMessage.UpdateState.Start:
                    // Open a new view and view model if none exist
                    if (ob.MeasureTool == null)
                    {
                        ob.MeasureTool = new(ob);
                        MeasureToolView measureToolView = new(ob.MeasureTool);
                        measureToolView.Show();
                    }
                    else
                    {
                        if (MiscellaneousExtensions.FindWindow<MeasureToolView>() is not MeasureToolView measureToolView)
                            break;
                        measureToolView.BringToFront();
                    }
                    break;

                case UpdateMeasureToolMessage.UpdateState.Reset:
                    if (ob.MeasureTool == null)
                        break;

                    // By default the area is redrawn from the tool's own start and end values.
                    var startCursorValue = ob.MeasureTool.StartCursorValue;
                    var endCursorValue = ob.MeasureTool.EndCursorValue;

                    // The message overrides those values only when it carries both a start and an
                    // end.
                    if (message != null)
                        if (message.StartCursorValue != null && message.EndCursorValue != null)
                        {
                            startCursorValue = (double)message.StartCursorValue;
                            endCursorValue = (double)message.EndCursorValue;
                        }

                    ob.MeasureTool.UpdateArea(startCursorValue, endCursorValue);
                    break;

                // End asks an existing tool to close and is ignored when there is none.
                case UpdateMeasureToolMessage.UpdateState.End:
                    ob.MeasureTool?.OnClose();
                    break;
            }
        }

        public void Receive(ZoomLevelChangedMessage message)
        {
            // Messages arriving while ProcessPendingZoomChange is re-zeroing are not queued; their
            // callback runs at once, so the re-zero does not schedule itself again.
            if (handlingZoomReZero)
            {
                message.CallBack.Invoke();
                return;
            }

            // Coalesce: a zoom burst overwrites the pending message so only the final
            // state is re-zeroed.
            bool isFirstInBurst = pendingZoomMessage == null;
            pendingZoomMessage = message;

            // Only the first message of a burst schedules the dispatcher callback; later ones just
            // replace the pending message.
            if (!isFirstInBurst)
                return;

            // Background priority places the callback below input and render work already queued
            // on the dispatcher.
            Application.Current?.Dispatcher.BeginInvoke(new Action(ProcessPendingZoomChange), System.Windows.Threading.DispatcherPriority.Background);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Dispatcher callback that runs once per burst of zoom/range changes.
        /// It picks up whatever the latest message is (or nothing, if the state
        /// has already been resolved), re-zeros the delta chart and then invokes
        /// the message's callback.
        /// </summary>
        private void ProcessPendingZoomChange()
        {
            // The pending message is cleared before the work starts, so any zoom message arriving
            // afterwards begins a new burst and schedules another callback.
            var message = pendingZoomMessage;
            pendingZoomMessage = null;

            if (message == null)
                return;

            handlingZoomReZero = true;
            try
            {
                // If the localized delta channel name is null, the return still passes through
                // finally, so the flag is cleared and the callback still runs.
                var deltaChannel = LocalizationService.Instance["ChannelName_Delta"];
                if (deltaChannel == null)
                    return;

                // The minimum of the displayed range is the X value at which comparison deltas are
                // re-zeroed. Legend values at the cursor are refreshed only if some series
                // changed.
                if (ReplaceDeltaChartZeroWithZoomedMinimum(ob.GraphData, deltaChannel, ob.ReferenceLapKey, message.DisplayedRange.Min))
                    SetGraphLegendForGraphCursorValue();
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, so the finally block still clears
                // the flag and invokes the callback.
                RLLogger.GetLogger().LogException(ex, false);
            }
            finally
            {
                handlingZoomReZero = false;

                message.CallBack.Invoke();
            }
        }

        /// <summary>
        /// Re-zeros each comparison lap's series of the <c>Delta</c> channel at the first point
        /// at or beyond <paramref name="displayedRangeMin"/>, so the delta chart reads 0 at the
        /// start of the displayed range. The reference lap's own series is left unchanged.
        /// </summary>
        /// <returns>True if any series was re-zeroed and the legend values need refreshing.</returns>
        internal static bool ReplaceDeltaChartZeroWithZoomedMinimum(
            System.Collections.Generic.IList<IDataSeries> graphData,
            string deltaChannel,
            string referenceLapKey,
            double displayedRangeMin)
        {
            // Worked example: points (0,0), (10,0.25) and (20,0.4) with displayedRangeMin 5 give a
            // zero point of 0.25. They become (0,-0.25), (10,0) and (20,0.15).
            var hasAdjusted = false;
            for (int i = graphData.Count - 1; i >= 0; i--)
            {
                IDataSeries dataSeries = graphData[i];
                // Only series named exactly as the delta channel are touched, and any series whose
                // key contains the reference lap key as a substring is skipped.
                if (!dataSeries.SeriesName.Equals(deltaChannel)
                    || dataSeries.SeriesKey.Contains(referenceLapKey))
                    continue;

                // The points are copied first because Data is cleared below and then refilled from
                // this copy.
                var points = dataSeries.Data.Cast<IDataPoint>().ToList();
                var zeroPoint = 0.0;
                // Points are scanned in stored order, and the first one whose X is at or beyond
                // displayedRangeMin supplies the offset.
                foreach (var point in points)
                {
                    if (point.X < displayedRangeMin)
                        continue;
                    zeroPoint = point.Y;
                    break;
                }
                // If no such point exists, or its Y is already zero, the series is left untouched
                // and does not count as adjusted.
                if (zeroPoint == 0)
                    continue;

                // The clear and refill happen under the series' write lock, so readers holding the
                // lock never see a half-rebuilt series.
                dataSeries.DataLock.EnterWriteLock();
                try
                {
                    dataSeries.Data.Clear();
                    foreach (var point in points)
                        dataSeries.Data.Add(new DataPoint(point.X, point.Y - zeroPoint));
                }
                finally
                {
                    dataSeries.DataLock.ExitWriteLock();
                }
                hasAdjusted = true;
            }
            return hasAdjusted;
        }

        private void InitializeModels()
        {
            // The flat collection is first filled with the available channels and then turned into
            // the sectioned list stored as ob.ChannelListRoot.
            System.Collections.ObjectModel.ObservableCollection<ChannelWrapper> channelItems = new();

            channelItems.SetAvailableChannels();

            ob.ChannelListRoot = channelItems.SetSectionedChannelList();
        }

        /// <summary>
        /// Removes channel metadata for channels that are no longer available, re-indexes the rest
        /// and ticks the menu entries of the remaining channels.
        /// </summary>
        private void RemoveObsoleteChannelMetadata()
        {
            // Availability is judged by ContainsInstance: a metadata key is obsolete when no
            // channel in the current list contains its channel.
            ObservableCollection<LibraryChannelModel> availableChannels = ob.ChannelListRoot.GetChannels();

            // Channels that are no longer available
            List<(MelmevoChannel Channel, ChannelTypes Type)> obsoleteChannelKeys;
            // Channels remaining in the metadata
            List<(MelmevoChannel Channel, ChannelTypes Type)> channelKeys;

            // ChannelMetadata is shared between threads, so read and modify it under the lock.
            int totalChannelsBeforeRemoval;
            lock (channelMetadataLock)
            {
                obsoleteChannelKeys = ob.ChannelMetadata.Keys.Where(channelKey => !availableChannels.Any(item => item.Channel.ContainsInstance(channelKey.Channel))).ToList();

                foreach (var obsoleteKey in obsoleteChannelKeys)
                {
                    ob.ChannelMetadata.Remove(obsoleteKey);
                }

                // Reindex after removal to keep indices sequential
                var reIndexCounter = 0;
                // The remaining entries are renumbered from zero in key enumeration order; with
                // three entries left, they get 0, 1 and 2.
                foreach (var oldKey in ob.ChannelMetadata.Keys)
                {
                    ob.ChannelMetadata[oldKey].GraphIndex = reIndexCounter++;
                }

                totalChannelsBeforeRemoval = obsoleteChannelKeys.Count;
                // The keys are snapshotted under the lock, so the menu ticking below runs without
                // holding it.
                channelKeys = ob.ChannelMetadata.Keys.ToList();
            }

            // The graph data list is initialized again only when something was removed and no
            // metadata remains.
            if (channelKeys.Count == 0 && totalChannelsBeforeRemoval > 0)
                InitializeGraphDataList();

            // Tick every remaining channel
            foreach (var key in channelKeys)
            {
                // Get the available channel matching the active channel
                LibraryChannelModel? availableChannel = availableChannels.FirstOrDefault(x => x.Channel.ContainsInstance(key.Channel));
                if (availableChannel != null)
                {
                    // Update Graph Menu
                    availableChannel.IsChecked = true;
                    // Both the list item and the channel it wraps are marked checked.
                    availableChannel.Channel.IsChecked = true;
                }
            }
        }

        private void ClearGraphData()
        {
            ob.GraphData.Clear();
        }

        private void UpdateCursorValueToDisplay()
        {
            // Update to user display units
            if (ob.XAxis != null && !double.IsNaN(ob.CursorValue))
            {
                // A NaN cursor value is not copied, leaving the axis's displayed cursor as it was.
                ob.XAxis.CursorValueToDisplay = ob.CursorValue;
            }
        }

        private void InitializeGraphDisplay()
        {
            // As per implementation spec, everytime we clear all data series, make sure to add a placeholder
            ob.GraphData.Clear();
            // Units and the sector bar are reset together with the data, and IsEmpty marks the
            // chart as having no channel content.
            ob.ChannelUnits.Clear();
            ResetSectorBar();
            ob.IsEmpty = true;

            // The placeholder has two identical points at the origin, a fully transparent colour,
            // a fixed range of -1 to 1 and the name "---". It is hidden from the legend below.
            var placeholderDataSeries = PopulateDataSeries(
                dataPoints: new List<DataPoint> { new(0, 0), new(0, 0) },
                channelName: "---",
                africanName: string.Empty,
                unit: string.Empty,
                index: 0,
                mediaColor: System.Windows.Media.Color.FromArgb(0, 0, 0, 0),
                key: "PlaceholderDataSeries",
                axisMode: AxisMode.Linear,
                range: new Range<double>(-1, 1));

            placeholderDataSeries.IsHiddenFromLegend = true;

            ob.GraphData.Add(placeholderDataSeries);
        }

        /// <summary>
        /// Regenerates the graph index based on the current position of channels within the graph data list.
        /// </summary>
        /// <param name="newInfo">new index information by channel key</param>
        /// <param name="oldInfo">old index information by channel key</param>
        internal static Dictionary<string, (int newIndex, bool isMergedWithOtherIndex)> AssignNewIndicesByKeyOrder(Dictionary<string, (int oldIndex, bool isMergedWithOtherIndex)> newInfo, Dictionary<string, (int oldIndex, bool isMergedWithOtherIndex)> oldInfo)
        {
            // With no previous indices there is nothing to carry over, so a new empty dictionary
            // is returned.
            if (oldInfo.Count == 0)
                return new Dictionary<string, (int oldIndex, bool isMergedWithOtherIndex)>();

            List<string> oldChannelKeyOrder = oldInfo.Keys.OrderBy(x => x).ToList();
            List<string> newChannelKeyOrder = newInfo.Keys.OrderBy(x => x).ToList();

            // The key sets are compared after sorting, so the same keys in any order count as
            // unchanged, and the oldInfo instance itself is returned.
            bool isChannelOrderUnchanged = oldChannelKeyOrder.SequenceEqual(newChannelKeyOrder);

            if (isChannelOrderUnchanged)
                return oldInfo;

            // countDelta is only the sign of the size change (-1, 0 or +1), so each carried-over
            // index moves by at most one. With old keys a:0 and b:1 and one key added, a becomes 1
            // and b becomes 2.
            var countDelta = Math.Sign(newInfo.Count - oldInfo.Count);

            var orderedNewInfo = newInfo.OrderBy(keyValuePair => keyValuePair.Value.oldIndex).ToDictionary();

            foreach (var keyValuePair in orderedNewInfo)
            {
                var (key, (oldIndex, _)) = keyValuePair;
                // Keys missing from oldInfo get (0, false) in orderedNewInfo. Keys present in
                // oldInfo keep their old merge flag, and the shifted index is written into
                // newInfo.
                if (!oldInfo.TryGetValue(key, out var info))
                {
                    orderedNewInfo[key] = (newIndex: 0, isMergedWithOtherIndex: false);
                    continue;
                }
                var shiftedIndex = info.oldIndex + countDelta;
                (_, var oldIsMergedWithOtherIndex) = info;
                newInfo[key] = (shiftedIndex, oldIsMergedWithOtherIndex);
            }

            // The result is built by inserting newInfo's entries in ascending index order.
            var newOrderedNewInfo = newInfo.OrderBy(keyValuePair => keyValuePair.Value.oldIndex).ToDictionary();

            return newOrderedNewInfo;
        }

        /// <summary>
        /// Applies each assignment's graph index and merge flag to every series whose key matches
        /// it, ignoring case, then places series whose names were never assigned in front. Worked
        /// example: lapA and lapB both assigned (0, merged) get merge orders 0 and 1 on index 0. If
        /// two other names are unassigned, the assigned series move to index 2 and the others take
        /// 0 and 1.
        /// </summary>
        internal static List<IDataSeries> AssignMergedGraphIndices(List<IDataSeries> channels, Dictionary<string, (int GraphIndex, bool IsMergedWithOtherIndex)> assignments)
        {
            // 1) Apply per-lap assignments exactly as they come in.
            var nextMergeOrderByIndex = assignments
                       .Select(keyValuePair => keyValuePair.Value.GraphIndex)
                       .Distinct()
                       .Select(index => (index, order: 0))
                       .ToDictionary();

            // Each distinct assigned index starts its own merge-order counter at 0. Processing
            // assignments in ascending index order fixes the order in which stacked series are
            // numbered.
            var orderedAssignments = assignments
                      .OrderBy(keyValuePair => keyValuePair.Value.GraphIndex)
                      .ToList();

            // Names are recorded from the series matched by key, but the later steps decide what
            // is unresolved by series name, not by key.
            var assignedSeriesNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var keyValuePair in orderedAssignments)
            {
                (var key, (var _graphIndex, var _isMergedWithOtherIndex)) = keyValuePair;
                foreach (var dataSeries in channels.Where(channel => channel.SeriesKey.Equals(key, System.StringComparison.InvariantCultureIgnoreCase)).ToList())
                {
                    dataSeries.GraphIndex = _graphIndex;
                    dataSeries.IsMergedWithOtherIndex = _isMergedWithOtherIndex;
                    assignedSeriesNames.Add(dataSeries.SeriesName);

                    // Assign merge order if stacked
                    if (_isMergedWithOtherIndex)
                    {
                        var currentOrder = nextMergeOrderByIndex[_graphIndex];
                        dataSeries.MergeOrder = currentOrder++;
                        nextMergeOrderByIndex[_graphIndex] = currentOrder;
                    }
                    else
                    {
                        // Clear merge order for series that are not part of a merged group
                        dataSeries.MergeOrder = null;
                    }
                }
            }

            // 2) Find distinct channel names that weren’t explicitly assigned above.
            var unresolvedChannelNames = channels.Where(item => !assignedSeriesNames.Contains(item.SeriesName))
                                        .Select(item => item.SeriesName)
                                        .Distinct(StringComparer.InvariantCultureIgnoreCase)
                                        .ToList();

            // If there are series to assign, offset the graph index 
            if (unresolvedChannelNames.Count > 0)
            {
                var countOfUnresolvedChannelNames = unresolvedChannelNames.Count;

                // Give every currently assigned group a higher index
                foreach (var dataSeries in channels.Where(item => assignedSeriesNames.Contains(item.SeriesName)))
                {
                    // Every series that shares a name with an assigned series is shifted up by the
                    // number of unresolved names, which frees indices 0 to N-1 for them.
                    dataSeries.GraphIndex += countOfUnresolvedChannelNames;
                }

                // Then put each unassigned one at index 0..N-1 (in insertion order)
                var newIndex = 0;
                var assignedNewIndices = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var key in unresolvedChannelNames)
                {
                    assignedNewIndices[key] = newIndex++;
                }

                // Assign new indices to channels that were not in the assignments dictionary
                foreach (var dataSeries in channels.Where(item => !assignedSeriesNames.Contains(item.SeriesName)))
                {
                    // Unresolved series take their index in order of first appearance and lose any
                    // merge state. The final sort is by GraphIndex and then MergeOrder, where null
                    // orders sort first.
                    dataSeries.GraphIndex = assignedNewIndices[dataSeries.SeriesName];
                    dataSeries.IsMergedWithOtherIndex = false;
                    dataSeries.MergeOrder = null;
                }
            }

            // Final sort by GraphIndex for display
            return channels.OrderBy(item => item.GraphIndex).ThenBy(item => item.MergeOrder).ToList();
        }

        private void ClearSectorBar()
        {
            ob.SectorBarItems.Clear();
            ob.CurrentSectorBarItem = SectorBarItem.Empty;

            // Regions for which IsPreservedNonSectorRegion holds are copied out first. The
            // collection is then cleared and refilled with only those regions, which drops the
            // sector regions.
            var preservedRegions = ob.GraphRegions.Where(IsPreservedNonSectorRegion).ToList();

            ob.GraphRegions.Clear();

            foreach (var region in preservedRegions)
            {
                ob.GraphRegions.Add(region);
            }

            // Emptying the source lap key, together with the emptied items, makes the next
            // GetGraphAxesRanges call generate the sector bar items again.
            ob.SectorBarSourceLapKey = string.Empty;
        }

        /// <summary>
        /// Requests the graph axes, stores them in the view model and regenerates or updates the sector bar
        /// </summary>
        private void GetGraphAxesRanges()
        {
            // The axes arrive through a request-response message; if no recipient answered, the
            // axes and sector bar are left as they were.
            var request = GetGraphAxisRangesMessage.GenerateMessage();
            Messenger.Send(request);
            if (!request.HasReceivedResponse)
                return;

            (ob.XAxis, ob.YAxis) = request.Response;

            // The regeneration flag is cleared before the reset message is sent, so each request
            // is acted on once.
            if (ob.RegenerateSectorBarItems)
            {
                ob.RegenerateSectorBarItems = false;
                Messenger.Send(ResetSectorChartMessage.GenerateMessage(nz.SectorGenerationMode));
            }
            else if (!ob.SectorBarItems.Any() || !string.Equals(ob.SectorBarSourceLapKey, ob.ReferenceLapKey) || ob.SectorBarItems.Count != ob.SectorColours.Count)
            {
                // Otherwise the items are rebuilt locally when there are none, when they were
                // built for a lap other than the reference lap, or when their count no longer
                // matches the sector colours.
                GenerateSectorBarItems();
            }

            // After either path the items are updated, with the newly stored axes already in
            // place.
            UpdateSectorBarItems();
        }

        #endregion Private Methods

        private sealed partial record LapRefreshContext(ILapModel ReferenceLapModel, ISessionModel SessionModel, bool IsSessionModeAll);
    }
}
