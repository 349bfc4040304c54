/*
 * Keeps the graph view model in step with the channels and laps the user picks. Channel metadata
 * is added, renamed, removed and renumbered under one lock, and laps and their plotted series are
 * added or disposed by key. RefreshDataSeries rebuilds every series for the chosen laps around a
 * reference lap. When the reference lap changes outside whole-session mode, the cursor is moved so
 * it stays on the same GPS spot. Either RefreshDataSeries does this itself, or
 * BeginPreserveCursorAcrossReferenceChange records the spot before the change and
 * RestorePreservedCursorAcrossReferenceChange places the cursor after the refresh. View-model
 * updates that must happen on the UI thread are sent there.
 */
using CircuitToolsV3.Implementations.Async;
using CircuitToolsV3.Implementations.Balloons;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Dao;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.EventArgs;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Helpers;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Models.Closeable;
using CircuitToolsV3.Implementations.Models.GraphModelling;
using CircuitToolsV3.Implementations.Models.ImportExport;
using CircuitToolsV3.Implementations.ViewModels.Circuit;
using CircuitToolsV3.Implementations.ViewModels.Graph;
using CircuitToolsV3.Implementations.ViewModels.ImportExport;
using CircuitToolsV3.Implementations.ViewModels.Map;
using CircuitToolsV3.Implementations.ViewModels.Settings;
using CircuitToolsV3.Implementations.ViewModels.Tools;
using CircuitToolsV3.Implementations.ViewModels.Video;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Messages;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Models.Images;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Charts;
using Melmevo.Core;
using Melmevo.DataSource;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CircuitToolsV3.Implementations.Services;

public partial class GraphService : ServiceBase, IGraphService, IInitializeService, IRecipient<ZoomLevelChangedMessage>
{

    private readonly ISessionService iSessionService;
    private readonly ISessionsModel iSessionsModel;
    private readonly IGeneralSettingsModel iGeneralSettingsModel;
    private readonly IChannelSettingsModel iChannelSettingsModel;
    private readonly IGraphViewModel iGraphViewModel;
    private readonly ISessionsViewModel iSessionsViewModel;

    public const string PreDataRegionKey = "PreDataSection";

    public const string CornerRegionKeyPrefix = "Corner_";

    /// <summary>
    /// True for the pre-data region and for regions keyed with <see cref="CornerRegionKeyPrefix"/>.
    /// </summary>
    public static bool IsPreservedNonSectorRegion(Region region) =>
        region.RegionKey == PreDataRegionKey
        || region.RegionKey?.StartsWith(CornerRegionKeyPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// refreshLockObject serialises RefreshDataSeries across threads. channelMetadataLock guards
    /// every read and write of ChannelMetadata, which is used both on the UI thread and by callers
    /// on other threads.
    /// </summary>
    private readonly object refreshLockObject = new();
    private readonly object channelMetadataLock = new();
    /// <summary>
    /// Set while a refresh runs. Monitor locks are re-entrant, so this flag is what stops a refresh
    /// started on the same thread from inside a running one.
    /// </summary>
    private bool refreshIsBusy;

    // Cursor preservation across a reference-lap change.
    // Non-null between BeginPreserveCursorAcrossReferenceChange and RestorePreservedCursorAcrossReferenceChange.
    private (double CursorValue, GraphMode GraphMode, (double Lat, double Lon)? Gps)? cursorAnchorAcrossReferenceChange;

    private const string SpeedSeriesKeySuffix = "|Speed";

    private ZoomLevelChangedMessage? pendingZoomMessage;

    private bool handlingZoomReZero;

    public GraphService(ISessionService iSessionService, ISessionsModel iSessionsModel, IGeneralSettingsModel iGeneralSettingsModel
        , IChannelSettingsModel iChannelSettingsModel, IGraphViewModel iGraphViewModel, ISessionsViewModel iSessionsViewModel)
    {
        this.iSessionService = iSessionService;
        this.iSessionsModel = iSessionsModel;
        this.iGeneralSettingsModel = iGeneralSettingsModel;
        this.iChannelSettingsModel = iChannelSettingsModel;
        this.iGraphViewModel = iGraphViewModel;
        this.iSessionsViewModel = iSessionsViewModel;
    }

    /// <summary>
    /// Registers every IRecipient interface this class implements, here ZoomLevelChangedMessage.
    /// </summary>
    public void Initialize() => Messenger.RegisterAll(this);

    /// <inheritdoc />
    public void ClearChannelsAndGraph()
    {
        lock (this.channelMetadataLock)
            this.iGraphViewModel.ChannelMetadata.Clear();
        this.iGraphViewModel.ChannelUnits.Clear();
        this.iGraphViewModel.GraphData.Clear();

        this.iGraphViewModel.LapModels.Clear();
        this.iGraphViewModel.CursorValue = 0;
        this.iGraphViewModel.SectorBarItems.Clear();
        this.iGraphViewModel.CurrentSectorBarItem = SectorBarItem.Empty;
        this.iGraphViewModel.GraphRegions.Clear();
        this.iGraphViewModel.SectorBarSourceLapKey = string.Empty;

        // The channel tree is kept while any session is loaded, so it is only emptied once the
        // last session is gone.
        if (this.iSessionsModel.SessionModels.Count == 0)
            this.iGraphViewModel.ChannelListRoot.Children.Clear();
    }

    public void SetAvailableChannels()
    {
        // Runs synchronously on the UI thread and takes the lock there, so HasGraphData matches
        // the metadata at that moment.
        Application.Current.Dispatcher.Invoke(() =>
        {
            lock (this.channelMetadataLock)
                this.iGraphViewModel.HasGraphData = this.iGraphViewModel.ChannelMetadata.Any();
        });
    }

    public void RemoveOrphanedGraphChannels()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            lock (this.channelMetadataLock)
            {
                // Keys are copied with ToList because entries are removed inside the loop. A
                // channel stays only if Traverse over ChannelUnits still finds its channel and
                // type.
                foreach (var channel in this.iGraphViewModel.ChannelMetadata.Keys.ToList())
                {
                    if (!this.iGraphViewModel.ChannelUnits.Traverse(new { channel.melmevoChannel, channel.channelType }).Any())
                        this.iGraphViewModel.ChannelMetadata.Remove(channel);
                }

                // Renumbers the remaining channels from zero in key order, so GraphIndex has no
                // gaps; for example, indices 0, 2 and 5 become 0, 1 and 2.
                var index = 0;
                foreach (var channel in this.iGraphViewModel.ChannelMetadata.Keys)
                    this.iGraphViewModel.ChannelMetadata[channel].GraphIndex = index++;
            }
        });
    }

    public void AddOrRemoveGraphChannel(IChannelWrapper channelWrapper)
    {
        // Checking a maths channel is ignored while maths generation is suppressed. Unchecking
        // still goes through, so such a channel can still be removed.
        if (channelWrapper.ChannelType == ChannelTypes.Maths && channelWrapper.IsChecked
            && this.iGeneralSettingsModel.SuppressMathsChannelGeneration)
            return;
        // Metadata changes first, then the whole series set is rebuilt so the graph shows the new
        // channel list.
        this.AddRemoveChannel(channelWrapper);
        this.RefreshDataSeries();
    }

    public void AddRemoveChannel(IChannelWrapper channelWrapper)
    {
        if (channelWrapper.IsChecked)
        {
            // GraphIndex is copied back to the wrapper from the stored metadata. It is -1 when no
            // metadata sits under this exact channel-and-type key.
            this.AddChannelToGraph(channelWrapper.Channel, channelWrapper.ChannelType);
            bool found;
            ChannelMetadata metadata;
            lock (this.channelMetadataLock)
                found = this.iGraphViewModel.ChannelMetadata.TryGetValue((channelWrapper.Channel, channelWrapper.ChannelType), out metadata);
            channelWrapper.GraphIndex = found && metadata != null ? metadata.GraphIndex : -1;
        }
        else
        {
            // Removes by name and type first, which also renumbers and may mark the graph empty.
            // It then removes the exact key and resets the wrapper to -1.
            this.RemoveChannelFromGraph(channelWrapper.Channel, channelWrapper.ChannelType);
            this.RemoveMetaData(channelWrapper);
        }
    }

    public void AddChannelToGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType)
    {
        bool wasEmpty;
        bool graphNowEmpty;
        lock (this.channelMetadataLock)
        {
            // A channel already graphed under the same name and type is not added twice, even when
            // it is a different channel object.
            if (this.iGraphViewModel.ChannelMetadata.Keys.Any(update => string.Equals(update.melmevoChannel.Name, melmevoChannel.Name) && update.channelType == channelType))
                return;

            wasEmpty = this.iGraphViewModel.IsEmpty;
            // The new index is one above the highest in use, not the count, so it cannot collide
            // with an index left over from removals; for example, existing indices 0, 1 and 4 give
            // 5.
            var graphIndex = this.iGraphViewModel.ChannelMetadata.Count > 0 ? this.iGraphViewModel.ChannelMetadata.Values.Max(update => update.GraphIndex) + 1 : 0;

            // The type abbreviation comes from the invariant-culture resources. When that lookup
            // yields nothing, the type's own localised string is used.
            var localizedChannelType = Resources.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.InvariantCulture, true, true)?.GetString($"ChannelTypes_{channelType}_Abbr") ?? channelType.LocalisedString(false);
            var defaultName = ChannelNameHelper.GetDefaultName(melmevoChannel.Name);
            // When the helper returns a maths channel's raw name unchanged, a resource string
            // keyed by that name is tried instead.
            if (channelType == ChannelTypes.Maths && string.Equals(defaultName, melmevoChannel.Name))
                defaultName = Resources.ResourceManager.GetString(melmevoChannel.Name) ?? defaultName;
            var metadata = ChannelMetadata.Create(melmevoChannel.Name, localizedChannelType, defaultName, graphIndex);
            this.iGraphViewModel.ChannelMetadata.TryAdd((melmevoChannel, channelType), metadata);

            graphNowEmpty = this.iGraphViewModel.ChannelMetadata.Count == 0;
        }
        // This runs after the lock is released, so the blocking Dispatcher.Invoke never waits on
        // the UI thread while holding a lock the UI thread takes in SetAvailableChannels and
        // RemoveOrphanedGraphChannels. Only the first channel added to an empty graph shows the
        // origin balloon, placed at the graph offset on the X axis.
        if (wasEmpty)
        {
            Application.Current.Dispatcher.Invoke(() => this.iGraphViewModel.WidthHeightChangedBalloon = new WidthHeightChangedBalloon(
                new Point(RemoteSettingsDao.Instance.GraphOffset, 0d), LocalizationService.Instance["CommonStrings_Origin"], false, 0.5d, true, true));
            this.iGraphViewModel.IsEmpty = false;
        }
        if (graphNowEmpty)
            this.SetGraphEmpty();
    }
    public void RemoveChannelFromGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType)
    {
        bool graphNowEmpty;
        lock (this.channelMetadataLock)
        {
            // Matches by name and type, like the duplicate check in AddChannelToGraph, and removes
            // every match. The ToList snapshot allows removal while iterating.
            foreach (var channelMetaData in this.iGraphViewModel.ChannelMetadata.Keys.Where(update => string.Equals(update.melmevoChannel.Name, melmevoChannel.Name) && update.channelType == channelType).ToList())
                this.iGraphViewModel.ChannelMetadata.Remove(channelMetaData);

            // The remaining channels are renumbered from zero so graph indices stay contiguous.
            var index = 0;
            foreach (var channelMetaData in this.iGraphViewModel.ChannelMetadata.Keys)
                this.iGraphViewModel.ChannelMetadata[channelMetaData].GraphIndex = index++;

            graphNowEmpty = !this.iGraphViewModel.ChannelMetadata.Any();
        }

        if (graphNowEmpty)
            this.SetGraphEmpty();
    }

    public void UpdateChannelMetadataName(MelmevoChannel melmevoChannel, ChannelTypes channelType, string newName)
    {
        lock (this.channelMetadataLock)
        {
            // Keys are value tuples, so FirstOrDefault yields a tuple with a null channel and the
            // default type when nothing matches. That case returns with no change.
            var key = this.iGraphViewModel.ChannelMetadata.Keys.FirstOrDefault(update => string.Equals(update.melmevoChannel.Name, melmevoChannel.Name) && update.channelType == channelType);
            if (key.melmevoChannel is null && key.channelType == default)
                return;
            if (!this.iGraphViewModel.ChannelMetadata.TryGetValue(key, out var metadata))
                return;
            // Both names are overwritten, so a display name set earlier is replaced as well.
            metadata.DefaultName = newName;
            metadata.DisplayName = newName;
        }
    }

    private void RemoveMetaData(IChannelWrapper iChannelWrapper)
    {
        // Unlike RemoveChannelFromGraph, this removes only the exact channel-and-type key.
        lock (this.channelMetadataLock)
            this.iGraphViewModel.ChannelMetadata.Remove((iChannelWrapper.Channel, iChannelWrapper.ChannelType));
        iChannelWrapper.GraphIndex = -1;
    }

    public void AddLapToGraph(ILapModel iLapModel)
    {
        // At most six laps are graphed. Once six are present, the call does nothing, whatever the
        // key.
        if (this.iGraphViewModel.LapModels.Count == 6)
            return;

        // Any lap with the same key is dropped first, so adding a lap again moves it to the end
        // instead of duplicating it.
        this.iGraphViewModel.LapModels.RemoveAll(t => t.Key == iLapModel.Key);
        this.iGraphViewModel.LapModels.Add(iLapModel);
    }

    public void RemoveLapFromGraph(string key)
    {
        // Series are matched by Tag prefix, so passing a session key removes the series of every
        // lap in that session. Each removed series is disposed after it leaves the collection.
        foreach (var dataSerie in this.iGraphViewModel.GraphData.Where(update => update.Tag is string tag && tag.StartsWith(key)).ToList())
        {
            this.iGraphViewModel.GraphData.Remove(dataSerie);
            ((IDisposable)dataSerie).Dispose();
        }

        this.iGraphViewModel.LapModels.RemoveAll(t => t.Key == key || t.Key?.StartsWith(key + "|", StringComparison.Ordinal) == true);
    }

    public void RemoveAllLapsFromGraph()
    {
        // The ToList snapshot is needed because the collection changes inside the loop. Every
        // series is disposed.
        foreach (var dataSerie in this.iGraphViewModel.GraphData.ToList())
        {
            this.iGraphViewModel.GraphData.Remove(dataSerie);
            ((IDisposable)dataSerie).Dispose();
        }

        this.iGraphViewModel.LapModels.Clear();
    }

    public void RemoveSession(string sessionKey)
    {
        this.RemoveLapFromGraph(sessionKey);
        // Reference lap keys begin with their session key and a bar. Only a reference lap from
        // this session is cleared, together with its sector list.
        if (!this.iGraphViewModel.ReferenceLapKey.StartsWith(sessionKey + "|"))
            return;
        this.iGraphViewModel.ReferenceLapKey = string.Empty;
        this.iGraphViewModel.ReferenceLapSectors = new List<int>();
    }

    public void RefreshDataSeries(List<DataSeriesProperties> existingAssignments = null)
    {
        // Exits at once while a refresh runs, then waits up to 100 ms for the lock. A call that
        // cannot get the lock in time is dropped, not queued.
        if (this.refreshIsBusy)
            return;

        if (!Monitor.TryEnter(this.refreshLockObject, 100))
            return;

        this.refreshIsBusy = true;

        try
        {
            UIThreadInvoke(() => this.iGraphViewModel.ChannelUnits.Clear());
            var decimalPlaces = $"F{IServiceHelper.GetService<IGeneralSettingsModel>().DecimalPlaces}";
            this.UpdateXAxisUnits();
            List<ILapViewModel> selectedLapViewModels = [];
            var isSessionModeAll = this.iGeneralSettingsModel.SessionMode == SessionMode.All;

            // In whole-session mode, the pre-data span comes from the controlling video player's
            // start offset; for example, 2500 ms gives 2.5 s. With no player or a zero offset, the
            // stored value is kept. In lap mode it is always zero.
            var preDataDuration = this.iGraphViewModel.PreDataDurationSeconds;
            if (isSessionModeAll)
            {
                var videoViewM = IServiceHelper.GetService<IVideoViewModel>();
                var sessionPlayer = videoViewM.ControllingPlayer;
                if (sessionPlayer != null && sessionPlayer.StartTimeMilliseconds > 0)
                    preDataDuration = sessionPlayer.StartTimeMilliseconds / 1000.0;
            }
            else
            {
                preDataDuration = 0;
            }
            this.iGraphViewModel.PreDataDurationSeconds = preDataDuration;

            ILapViewModel referenceLap;
            if (isSessionModeAll)
            {
                // In whole-session mode every session is graphed. The first one becomes the
                // reference when the session service returns none.
                selectedLapViewModels = this.iSessionsViewModel.SessionViewModels
                    .Select(t => t as ILapViewModel)
                    .Cast<ILapViewModel>()
                    .ToList();
                referenceLap = this.iSessionService.GetReferenceLapModelAndViewModel().Item2;
                if (referenceLap == null)
                    referenceLap = selectedLapViewModels.FirstOrDefault();
            }
            else
            {
                // Selected laps are requested by message. If no response arrives, the list stays
                // empty.
                var selectedLapViewModelsMessage = LapViewModelsRequestMessage.Create();
                Messenger.Send(selectedLapViewModelsMessage);
                if (selectedLapViewModelsMessage.HasReceivedResponse)
                    selectedLapViewModels = selectedLapViewModelsMessage.Response;

                (ILapModel? loadedLapModel, ILapViewModel loadedLapViewModel) = this.iSessionService.GetReferenceLapModelAndViewModel();
                referenceLap = loadedLapViewModel;

                // Only laps not already graphed are fetched and added, compared by ordinal key.
                // Laps the session service cannot find are skipped.
                var existingKeys = this.iGraphViewModel.LapModels.Select(t => t.Key).ToHashSet(StringComparer.Ordinal);
                foreach (var selectedLapViewModel in selectedLapViewModels)
                {
                    if (existingKeys.Contains(selectedLapViewModel.Key))
                        continue;

                    var lapModel = this.iSessionService.GetLapModel(selectedLapViewModel.Key);
                    if (lapModel != null)
                        this.iGraphViewModel.LapModels.Add(lapModel);
                }
            }

            // An empty key means there is no reference lap. The tuple assignment below also sets
            // ReferenceLapSectors to one index per sector time of the reference; for example,
            // three sector times give 0, 1 and 2.
            var referenceLapKey = referenceLap?.Key ?? string.Empty;
            var previousReferenceLapKey = this.iGraphViewModel.ReferenceLapKey;

            // The cursor is captured before the reference key is overwritten. This restore applies
            // only in lap mode when no Begin/Restore anchor is pending, a previous reference
            // existed and differs from the new one, and the cursor is above zero.
            var capturedCursorValue = this.iGraphViewModel.CursorValue;
            var referenceChangedWithLiveCursor = !isSessionModeAll
                && this.cursorAnchorAcrossReferenceChange == null
                && !string.IsNullOrEmpty(previousReferenceLapKey)
                && !string.Equals(previousReferenceLapKey, referenceLapKey, StringComparison.Ordinal)
                && capturedCursorValue > 0;

            (this.iGraphViewModel.ReferenceLapKey, this.iGraphViewModel.ReferenceLapSectors) =
                (referenceLapKey, (referenceLap?.SectorTimes.Select((sectorTime, index) => (sectorTime, index)).Select(t => t.index) ?? Array.Empty<int>()).ToList());

            // Whole-session mode always aligns by time. The measure tool ends are read now, before
            // the rebuild, so they can be mapped again afterwards.
            var alignmentGraphMode = isSessionModeAll ? GraphMode.Time : this.iGraphViewModel.GraphMode;
            var measureToolStart = this.iGraphViewModel.MeasureTool?.StartCursorValue;
            var measureToolEnd = this.iGraphViewModel.MeasureTool?.EndCursorValue;

            UIThreadInvoke(() =>
            {
                // The visible range and the cursor restore run only when Sync reports success and
                // returns metadata.
                if (this.Sync(BuildRecurringLapDataSeries, existingAssignments is null, out GraphMetadata? result))
                {
                    this.iGraphViewModel.VisibleXAxisRange = (result.XAxisMinimum, result.XAxisMaximum);

                    if (referenceChangedWithLiveCursor && !this.iGraphViewModel.IsSyncing)
                    {
                        // If the new reference lap cannot be loaded, the lambda returns. The new
                        // axis range stays, and the cursor is unchanged.
                        var newReferenceLap = this.iSessionService.GetLapModel(referenceLapKey);
                        if (newReferenceLap == null)
                            return;

                        // Maps the old cursor to the same GPS spot on the new reference. In time
                        // mode the value comes back unchanged.
                        var restoredCursor = RestoreCursorAcrossReferenceChange(
                            alignmentGraphMode,
                            this.iSessionService.GetLapModel(previousReferenceLapKey),
                            newReferenceLap,
                            capturedCursorValue,
                            LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty);

                        // Converts an absolute graph value into the view model's internal cursor
                        // value. In time mode, the first point's X value across all series is
                        // passed as the offset.
                        double MeasureCursor(double absoluteValue)
                        {
                            var timeOffset = alignmentGraphMode == GraphMode.Time
                                ? this.iGraphViewModel.GraphData.GraphPointsAllSeriesOrDefault()[0].XValue : 0;
                            return MeasureToolConversion.ConvertAbsoluteGraphValueToInternalGraphValue(
                                this.iGraphViewModel, absoluteValue, timeOffset);
                        }

                        // The cursor is written only when the result differs from the current
                        // value, and then through the same conversion as the measure tool ends.
                        if (restoredCursor != this.iGraphViewModel.CursorValue)
                            this.iGraphViewModel.CursorValue = MeasureCursor(restoredCursor);

                        // Measure tool ends captured before the rebuild are converted again so
                        // they keep their positions.
                        if (measureToolStart is double startAbsolute)
                            this.iGraphViewModel.MeasureTool!.StartCursorValue = MeasureCursor(startAbsolute);
                        if (measureToolEnd is double endAbsolute)
                            this.iGraphViewModel.MeasureTool!.EndCursorValue = MeasureCursor(endAbsolute);
                    }
                }
            });
        }
        finally
        {
            // These run in finally, so an exception during the rebuild never leaves later
            // refreshes blocked.
            this.refreshIsBusy = false;
            Monitor.Exit(this.refreshLockObject);
        }
    }

    public void BeginPreserveCursorAcrossReferenceChange()
    {
        // Nothing is anchored in whole-session mode, without a reference lap, or with the cursor
        // at or below zero. Clearing the field lets RefreshDataSeries restore the cursor itself.
        if (this.iGeneralSettingsModel.SessionMode == SessionMode.All
            || string.IsNullOrEmpty(this.iGraphViewModel.ReferenceLapKey)
            || this.iGraphViewModel.CursorValue <= 0)
        {
            this.cursorAnchorAcrossReferenceChange = null;
            return;
        }

        // Must be called while ReferenceLapKey still names the old lap, because the GPS spot is
        // read from that lap.
        var graphMode = this.iGraphViewModel.GraphMode;
        var cursorValue = this.iGraphViewModel.CursorValue;
        (double Lat, double Lon)? gps = null;
        // In time mode the raw cursor value is kept and restored unchanged, so no GPS position is
        // captured.
        if (graphMode != GraphMode.Time)
        {
            var oldReference = this.iSessionService.GetLapModel(this.iGraphViewModel.ReferenceLapKey);
            if (oldReference?.SampleModels is { Count: > 0 })
                gps = CaptureGpsPosition(oldReference, graphMode, cursorValue);
        }

        // While this anchor is set, RefreshDataSeries skips its own restore.
        // RestorePreservedCursorAcrossReferenceChange must follow to apply and clear it.
        this.cursorAnchorAcrossReferenceChange = (cursorValue, graphMode, gps);
    }

    /// <summary>Computes where the cursor should sit for the new reference lap.</summary>
    internal static double RestoreCursorAcrossReferenceChange(GraphMode graphMode, ILapModel? previousReferenceLap,
        ILapModel newReferenceLap, double cursorValue, string elapsedTimeChannel)
    {
        // Time cursors carry over as they are. If either lap has no samples, the old value is kept
        // too.
        if (graphMode == GraphMode.Time)
            return cursorValue;
        if (previousReferenceLap == null || previousReferenceLap.SampleModels.Count == 0 || newReferenceLap.SampleModels.Count == 0)
            return cursorValue;

        var gps = CaptureGpsPosition(previousReferenceLap, graphMode, cursorValue);
        return RestoreCursorToGpsPosition(graphMode, gps, newReferenceLap, cursorValue, elapsedTimeChannel);
    }

    internal static double RestoreCursorToGpsPosition(GraphMode graphMode, (double Lat, double Lon)? gps,
        ILapModel newReferenceLap, double cursorValue, string elapsedTimeChannel)
    {
        if (graphMode == GraphMode.Time)
            return cursorValue;
        if (gps == null || newReferenceLap.SampleModels.Count == 0)
            return cursorValue;

        // The new cursor is the graph value of the new lap's sample nearest the captured spot,
        // read by GetGraphValueAtIndex with the elapsed-time channel name.
        var index = ClosestSampleIndex(newReferenceLap, gps.Value.Lat, gps.Value.Lon);
        return GetGraphValueAtIndex(newReferenceLap, graphMode, index, elapsedTimeChannel);
    }

    /// <summary>GPS lat/lon (decimal minutes) at the cursor position under <paramref name="graphMode"/>.</summary>
    private static (double Lat, double Lon)? CaptureGpsPosition(ILapModel iLapModel, GraphMode graphMode, double cursorValue)
    {
        if (iLapModel.SampleModels.Count == 0)
            return null;
        // In time mode the lap finds the fractional sample position for that time; otherwise the
        // cursor value is taken as the sample position itself. Either result is rounded and
        // clamped; for example, 123.6 on a 100-sample lap becomes 99.
        var index = graphMode == GraphMode.Time
            ? (int)Math.Round(iLapModel.FindPositionAtTime(cursorValue))
            : (int)Math.Round(cursorValue);
        index = Math.Clamp(index, 0, iLapModel.SampleModels.Count - 1);
        var sample = iLapModel.SampleModels[index];
        return (sample.GetChannelValue(VBoxChannel.Latitude), sample.GetChannelValue(VBoxChannel.Longitude));
    }

    /// <summary>
    /// Nearest sample by GPS position (lat/lon decimal minutes). Longitude is scaled by cos(lat) so a
    /// degree of longitude ≈ a degree of latitude in distance.
    /// </summary>
    private static int ClosestSampleIndex(ILapModel iLapModel, double latMinutes, double lonMinutes)
    {
        // minutes → degrees → radians
        var lonScale = Math.Cos(latMinutes * Math.PI / (180.0 * 60.0));
        // Scans every sample and compares squared distances, so no square root is needed. For
        // example, at 3120 minutes (52 degrees) the scale is about 0.616, so one minute of
        // longitude counts as 0.616 minutes of latitude.
        var bestIndex = 0;
        var bestDistanceSquared = double.MaxValue;
        for (var index = 0; index < iLapModel.SampleModels.Count; index++)
        {
            var sample = iLapModel.SampleModels[index];
            var deltaLat = sample.GetChannelValue(VBoxChannel.Latitude) - latMinutes;
            var deltaLon = (sample.GetChannelValue(VBoxChannel.Longitude) - lonMinutes) * lonScale;
            var distanceSquared = (deltaLat * deltaLat) + (deltaLon * deltaLon);
            // The strict comparison keeps the first of equally near samples. An empty lap returns
            // 0, so callers check the sample count first.
            if (distanceSquared >= bestDistanceSquared)
                continue;
            bestDistanceSquared = distanceSquared;
            bestIndex = index;
        }
        return bestIndex;
    }

    public void RestorePreservedCursorAcrossReferenceChange()
    {
        // The anchor is read and cleared before any check. A second call does nothing, and a
        // failed restore never leaves refreshes skipping their own restore.
        var pending = this.cursorAnchorAcrossReferenceChange;
        this.cursorAnchorAcrossReferenceChange = null;
        if (pending == null)
            return;

        // Uses the current reference key, so call this after the refresh has stored the new
        // reference.
        var newReference = this.iSessionService.GetLapModel(this.iGraphViewModel.ReferenceLapKey);
        if (newReference == null)
            return;

        var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        var restored = RestoreCursorToGpsPosition(pending.Value.GraphMode, pending.Value.Gps, newReference, pending.Value.CursorValue, elapsedTimeChannel);

        // The restored value is assigned on the UI thread.
        UIThreadInvoke(() => this.iGraphViewModel.CursorValue = restored);
    }

    /// <summary>
    /// Queues the X axis unit update at ContextIdle, after pending layout and input work. It
    /// returns without waiting and does nothing when there is no Application.
    /// </summary>
    public void EnsureXAxisValueDisplayed()
        => Application.Current?.Dispatcher.InvokeAsync(this.UpdateXAxisUnits, DispatcherPriority.ContextIdle);
}
