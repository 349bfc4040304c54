/*
 * Keeps the graph view model in step with the loaded sessions: which channels are plotted, which
 * laps are drawn, the data series built from them, the sector bar and its regions, the legend
 * values and the cursor. Channels live in ChannelMetadata, keyed by (channel, type) and holding a
 * GraphIndex, and laps live in LapModels. RefreshDataSeries crosses the two to rebuild GraphData,
 * keying each series 'lapKey|channelName', a form that the removal, colouring and legend code all
 * parse. GenerateAlignmentDataPoints and its helpers turn a lap's samples into X/Y points for the
 * active graph mode, lining comparison laps up against the reference lap through the lap's
 * alignment channel. When no channel is plotted, a hidden 'PlaceholderDataSeries' stands in and
 * IsEmpty is set. Initialize must run first so the Receive handlers get the messages that trigger
 * refreshes, legend and sector bar updates, and measure-tool changes.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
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
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Infralution.Localization.Wpf;
using Melmevo.Charts;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.Utilities;
using ValueIs = Melmevo.Core.ValueIs;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class GraphService
        : ServiceBase,
          IGraphService,
          IInitializeService,
          IRecipient<SyncTokenMessage>,
          IRecipient<SelectedIndexMessage>,
          IRecipient<ApplyChangesMessage>,
          IRecipient<CloseRequestMessage>,
          IRecipient<VideoPlayerChangedMessage>,
          IRecipient<BareSignalMessage>,
          IRecipient<CursorUpdateMessage>,
          IRecipient<ZoomLevelChangedMessage>
    {
        /// <summary>
        /// Collaborators supplied by the constructor. The graph view model is the shared state that
        /// almost every method here reads and writes, and the sessions view model supplies the
        /// selected and reference laps.
        /// </summary>
        private readonly ISessionService _iSessionService;
        private readonly ISessionsModel _iSessionsModel;
        private readonly IGeneralSettingsModel _iGeneralSettingsModel;
        private readonly IChannelSettingsModel _iChannelSettingsModel;
        private readonly IGraphViewModel _iGraphViewModel;
        private readonly ISessionsViewModel _iSessionsViewModel;

        /// <summary>
        /// Together these guard RefreshDataSeries against overlapping calls. The flag turns away a
        /// call that arrives while a refresh is running. The lock turns away a call that cannot
        /// enter within 100 ms. A call turned away either way is dropped, not repeated later.
        /// </summary>
        private readonly object refreshLockObject = new();
        private bool refreshIsBusy;
        #region Constructors

        public GraphService(
            ISessionService iSessionService,
            ISessionsModel iSessionsModel,
            IGeneralSettingsModel iGeneralSettingsModel,
            IChannelSettingsModel iChannelSettingsModel,
            IGraphViewModel iGraphViewModel,
            ISessionsViewModel iSessionsViewModel)
        {
            _iSessionService = iSessionService;
            _iSessionsModel = iSessionsModel;
            _iGeneralSettingsModel = iGeneralSettingsModel;
            _iChannelSettingsModel = iChannelSettingsModel;
            _iGraphViewModel = iGraphViewModel;
            _iSessionsViewModel = iSessionsViewModel;
        }
        #endregion

        /// <summary>
        /// RegisterAll subscribes this instance for every IRecipient&lt;T&gt; interface it
        /// implements. Until this runs, none of the Receive handlers below are called.
        /// </summary>
        public void Initialize()
        {
            Messenger.RegisterAll(this);
        }

        #region Chart Settings

        /// <summary>
        /// Empties every per-graph collection and resets the cursor, the current sector item and
        /// the sector bar source key. The channel list tree survives unless the session list is
        /// also empty.
        /// </summary>
        public void ClearChannelsAndGraph()
        {
            _iGraphViewModel.ChannelMetadata.Clear();
            _iGraphViewModel.ChannelUnits.Clear();
            _iGraphViewModel.GraphData.Clear();
            _iGraphViewModel.LapModels.Clear();
            _iGraphViewModel.CursorValue = 0;
            _iGraphViewModel.SectorBarItems.Clear();
            _iGraphViewModel.CurrentSectorBarItem = SectorBarItem.Empty;
            _iGraphViewModel.GraphRegions.Clear();
            _iGraphViewModel.SectorBarSourceLapKey = string.Empty;

            // With at least one session model still loaded, the tree of available channels and its
            // check states are left in place; only with zero sessions is it emptied too.
            if (_iSessionsModel.SessionModels.Count == 0)
            {
                _iGraphViewModel.ChannelListRoot.Children.Clear();
            }
        }

        /// <summary>
        /// Builds a fresh channel collection, fills it through the SetAvailableChannels extension
        /// and replaces ChannelListRoot with its sectioned form. Dispatcher.Invoke runs all of this
        /// synchronously on the UI thread, so the method returns only once the new root is
        /// assigned.
        /// </summary>
        public void SetAvailableChannels()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ObservableCollection<ChannelWrapper> iAvailableChannels = new();
                iAvailableChannels.SetAvailableChannels();
                _iGraphViewModel.ChannelListRoot = iAvailableChannels.SetSectionedChannelList();
            });
        }

        /// <summary>
        /// Drops graph channels that no longer appear in the channel list, renumbers the survivors
        /// and re-ticks their list items. If the drop left nothing plotted, it shows the
        /// placeholder series instead.
        /// </summary>
        public void RemoveOrphanedGraphChannels()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var channelItems = _iGraphViewModel.ChannelListRoot.GetChannels();
                // A metadata key is orphaned when no list item has both the same channel name
                // (ordinal comparison) and the same channel type. ToList takes a snapshot so the
                // keys can be removed without altering the sequence being enumerated.
                var channelsOnGraph = _iGraphViewModel.ChannelMetadata.Keys.Where(k => !channelItems.Any(c => string.Equals(c.Channel.Channel.Name, k.Channel.Name) && c.Channel.ChannelType == k.Type)).ToList();
                foreach (var channel in channelsOnGraph)
                {
                    _iGraphViewModel.ChannelMetadata.Remove(channel);
                }

                // Renumbering closes the gaps left by removals in the order the Keys enumeration
                // yields them. For example, survivors at 0, 2 and 5 become 0, 1 and 2.
                var index = 0;

                foreach (var channel in _iGraphViewModel.ChannelMetadata.Keys)
                {
                    _iGraphViewModel.ChannelMetadata[channel].GraphIndex = index++;
                }

                // The placeholder is added only when this call itself removed something, so a
                // graph that was already empty is not reset again.
                if (!_iGraphViewModel.ChannelMetadata.Any() && channelsOnGraph.Count > 0)
                {
                    AddPlaceholderDataSeries();
                }

                // Both the list item and its inner channel are marked checked, so the list shows
                // every channel still on the graph.
                foreach (var channelKey in _iGraphViewModel.ChannelMetadata.Keys)
                {
                    var channelItem = channelItems.FirstOrDefault(c => string.Equals(c.Channel.Channel.Name, channelKey.Channel.Name) && c.Channel.ChannelType == channelKey.Type);

                    if (channelItem != null)
                    {
                        channelItem.IsChecked = true;
                        channelItem.Channel.IsChecked = true;
                    }
                }
            });
        }

        /// <summary>
        /// Entry point for toggling a channel from the list. When the
        /// SuppressMathsChannelGeneration setting is on, a Maths channel being checked is ignored,
        /// while unchecking one still goes through. Otherwise the channel is added or removed and
        /// the series are rebuilt.
        /// </summary>
        public void AddOrRemoveGraphChannel(IChannelWrapper channelWrapper)
        {

            if (channelWrapper.ChannelType == ChannelTypes.Maths && channelWrapper.IsChecked && _iGeneralSettingsModel.SuppressMathsChannelGeneration)
            {
                return;
            }

            AddRemoveChannel(channelWrapper);

            RefreshDataSeries();
        }

        /// <summary>
        /// Adds or removes according to the wrapper's IsChecked and does not rebuild the series
        /// itself; AddOrRemoveGraphChannel follows it with RefreshDataSeries. After an add, the
        /// wrapper's GraphIndex is read back from the metadata, or set to -1 when no entry exists.
        /// </summary>
        public void AddRemoveChannel(IChannelWrapper channelWrapper)
        {
            if (channelWrapper.IsChecked)
            {
                AddChannelToGraph(channelWrapper.Channel, channelWrapper.ChannelType);
                _iGraphViewModel.ChannelMetadata.TryGetValue((channelWrapper.Channel, channelWrapper.ChannelType), out var channelMetadata);

                channelWrapper.GraphIndex = channelMetadata?.GraphIndex ?? -1;
                return;
            }
            // Both removals run. The first drops every key whose channel Equals this one with the
            // same type, then renumbers. The second removes the exact tuple key and sets the
            // wrapper's GraphIndex to -1.
            RemoveChannelFromGraph(channelWrapper.Channel, channelWrapper.ChannelType);
            RemoveChannelFromGraph(channelWrapper);
        }

        /// <summary>
        /// Adds one metadata entry for the channel unless a key with the same name and type already
        /// exists, in which case nothing changes.
        /// </summary>
        public void AddChannelToGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType)
        {
            foreach (var (name, type) in _iGraphViewModel.ChannelMetadata.Keys.Select(k => (k.Channel.Name, k.Type)).Distinct().ToList())
            {
                if (string.Equals(name, melmevoChannel.Name) && type == channelType)
                {
                    return;
                }
            }

            // While only the placeholder is shown, GraphData is emptied on the UI thread and
            // IsEmpty is lowered. Without this, the next rebuild would keep the placeholder in
            // place of the new series.
            if (_iGraphViewModel.IsEmpty)
            {
                Application.Current.Dispatcher.Invoke(() => _iGraphViewModel.GraphData.Clear());
                _iGraphViewModel.IsEmpty = false;
            }

            // A new channel goes one past the highest existing GraphIndex, not past the count. For
            // example, existing indexes 0 and 3 give 4, and an empty dictionary gives 0.
            var graphIndex = _iGraphViewModel.ChannelMetadata.Count > 0 ? _iGraphViewModel.ChannelMetadata.Values.Max(m => m.GraphIndex) + 1 : 0;
            var abbreviationKey = $"ChannelTypes_{channelType}_Abbr";
            // The group name is the invariant-culture resource 'ChannelTypes_<type>_Abbr', for
            // example ChannelTypes_Maths_Abbr. When the resource set or the key is missing, it
            // falls back to the localised type name.
            var groupName = Resources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true)?.GetString(abbreviationKey) ?? channelType.LocalisedString();
            var displayName = ChannelNameResolver.ResolveChannelName(melmevoChannel.Name);

            // For a Maths channel whose name the resolver returned unchanged, the name is looked
            // up as a resource key. The resolved name stays when no such resource exists.
            if (channelType == ChannelTypes.Maths && string.Equals(displayName, melmevoChannel.Name))
            {
                displayName = Resources.ResourceManager.GetString(melmevoChannel.Name) ?? displayName;
            }

            var metadata = ChannelMetadata.Create(melmevoChannel.Name, groupName, displayName, graphIndex);
            // TryAdd leaves any entry already stored under the same (channel, type) tuple
            // untouched.
            _iGraphViewModel.ChannelMetadata.TryAdd((melmevoChannel, channelType), metadata);
        }

        /// <summary>
        /// Removes every key whose channel Equals the given one with the same type, then renumbers
        /// the rest from 0 in key order. If nothing remains, GraphData is swapped for the hidden
        /// placeholder series.
        /// </summary>
        public void RemoveChannelFromGraph(MelmevoChannel melmevoChannel, ChannelTypes channelType)
        {
            foreach (var channel in _iGraphViewModel.ChannelMetadata.Keys.Where(k => k.Channel.Equals(melmevoChannel) && k.Type == channelType).ToList())
            {
                _iGraphViewModel.ChannelMetadata.Remove(channel);
            }

            var index = 0;

            foreach (var channel in _iGraphViewModel.ChannelMetadata.Keys)
            {
                _iGraphViewModel.ChannelMetadata[channel].GraphIndex = index++;
            }

            if (!_iGraphViewModel.ChannelMetadata.Any())
            {
                AddPlaceholderDataSeries();
            }
        }

        /// <summary>
        /// Removes exactly the wrapper's tuple key and marks the wrapper as off the graph with
        /// GraphIndex -1.
        /// </summary>
        private void RemoveChannelFromGraph(IChannelWrapper iChannelWrapper)
        {
            _iGraphViewModel.ChannelMetadata.Remove((iChannelWrapper.Channel, iChannelWrapper.ChannelType));
            iChannelWrapper.GraphIndex = -1;
        }

        #region Graph

        /// <summary>
        /// Holds at most six laps. The count is checked before any removal, so with six laps
        /// present even a re-add of one of them is ignored. Otherwise, an existing lap with the
        /// same key is replaced and the new model goes to the end.
        /// </summary>
        public void AddLapToGraph(ILapModel iLapModel)
        {
            if (_iGraphViewModel.LapModels.Count == 6)
            {
                return;
            }

            _iGraphViewModel.LapModels.RemoveAll(l => string.Equals(l.Key, iLapModel.Key));
            _iGraphViewModel.LapModels.Add(iLapModel);
        }

        public void RemoveLapFromGraph(string key)
        {
            // Series keys have the form 'lapKey|channelName', so matching on the key plus '|'
            // keeps lap 'S1' from matching the series of 'S10'. Each series is removed from the
            // collection before being disposed.
            var series = _iGraphViewModel.GraphData.Where(ds => ds.SeriesKey.StartsWith($"{key}|")).ToList();
            foreach (var dataSeries in series)
            {
                _iGraphViewModel.GraphData.Remove(dataSeries);
                dataSeries.Dispose();
            }

            _iGraphViewModel.LapModels.RemoveAll(l => l.Key.StartsWith(key));
        }

        public void RemoveAllLapsFromGraph()
        {
            // ToList takes a snapshot so every series, including the placeholder, can be removed
            // and disposed while iterating.
            foreach (var series in _iGraphViewModel.GraphData.ToList())
            {
                _iGraphViewModel.GraphData.Remove(series);
                series.Dispose();
            }

            _iGraphViewModel.LapModels.Clear();
        }


        /// <summary>
        /// Removes all graph data series and laps associated with a session key.
        /// If the removed session contained the current reference lap, clears ReferenceLapKey
        /// and ReferenceLapSectors.
        /// </summary>
        public void RemoveSession(string sessionKey)
        {
            // Remove all graph series and lap models belonging to this session
            RemoveLapFromGraph(sessionKey);

            // If the removed session owned the reference lap, clear the reference state.
            if (_iGraphViewModel.ReferenceLapKey.StartsWith($"{sessionKey}|"))
            {
                _iGraphViewModel.ReferenceLapKey = string.Empty;
                _iGraphViewModel.ReferenceLapSectors = new List<int>();
            }
        }

        /// <summary>
        ///     Clears the <see cref="GraphData"/> collection and re-adds the dataseries,
        ///     using the properties stored in <see cref="ChannelMetadata"/>
        /// </summary>
        public void RefreshDataSeries(List<DataSeriesProperties>? existingAssignments = null)
        {
            // We need to queue up changes since refresh can be called in quick succession.
            // In the event that a call is made before a call is completed, we want to ignore that call
            if (refreshIsBusy)
            {
                return;
            }

            // A call that passes the flag check still waits at most 100 ms for the lock. If the
            // lock is not obtained, it returns without refreshing and nothing is retried.
            if (!Monitor.TryEnter(refreshLockObject, 100))
            {
                return;
            }

            // The flag is cleared in finally, so an exception does not leave later refreshes
            // blocked. The lock covers the preparation here; the rebuild itself is handed to
            // InvokeOnUiThreadAsync below, whose task is not awaited.
            refreshIsBusy = true;

            try
            {
                // Unit formats are cleared on the UI thread; buildDataSeries refills ChannelUnits
                // with one entry per series key.
                InvokeOnUiThreadAsync(_iGraphViewModel.ChannelUnits.Clear);

                // Builds a .NET fixed-point format specifier from the setting, for example 'F2'
                // when DecimalPlaces is 2. It is used below in each series' unit format.
                var decimalPlaces = $"F{IServiceHelper.GetService<IGeneralSettingsModel>().DecimalPlaces}";

                // Runs before any series is built, so the display names the series take from
                // metadata already carry their group prefixes.
                PrefixChannelNames();

                var selectedLapViewModels = new List<ILapViewModel>();
                var isSessionModeAll = _iGeneralSettingsModel.SessionMode == SessionMode.All;

                // Compute pre-data duration from the earliest (possibly rolling) video start
                var preDataDuration = _iGraphViewModel.PreDataDurationSeconds;
                // In All mode the duration is the controlling player's start time in seconds when
                // positive, for example 2500 ms gives 2.5; otherwise the stored value is kept. Any
                // other mode sets it to zero.
                if (isSessionModeAll)
                {
                    var controllingPlayer = IServiceHelper.GetService<IVideoViewModel>()?.ControllingPlayer;
                    if (controllingPlayer != null && controllingPlayer.StartTimeMilliseconds > 0)
                    {
                        preDataDuration = (double)controllingPlayer.StartTimeMilliseconds / 1000.0;
                    }
                }
                else
                {
                    preDataDuration = 0;
                }
                _iGraphViewModel.PreDataDurationSeconds = preDataDuration;

                ILapViewModel? referenceLapViewModel;

                if (isSessionModeAll)
                {
                    // All mode draws each session as its whole-session lap, and the first of them
                    // serves as the reference lap.
                    selectedLapViewModels = _iSessionsViewModel.SessionViewModels.Select(x => x.WholeSessionViewModel).Cast<ILapViewModel>().ToList();
                    referenceLapViewModel = selectedLapViewModels.FirstOrDefault();
                }
                else
                {
                    // In Laps mode the selected laps come from a message reply. Without a reply
                    // the list stays empty, every lap is skipped in buildDataSeries, and no series
                    // are generated.
                    var gatherSessionData = LapListRequestMessage.Create();
                    Messenger.Send(gatherSessionData);

                    if (gatherSessionData.HasReceivedResponse)
                    {
                        selectedLapViewModels = gatherSessionData.Response;
                    }

                    referenceLapViewModel = _iSessionService.GetReferenceLapModelAndViewModel().Item2;

                    // Any selected lap not yet in LapModels is fetched from the session service
                    // and appended, so it appears in this rebuild without a separate AddLapToGraph
                    // call. Keys that resolve to no model are skipped.
                    var existingLapKeys = _iGraphViewModel.LapModels.Select(l => l.Key).ToList();

                    foreach (var lap in selectedLapViewModels)
                    {
                        if (!existingLapKeys.Contains(lap.Key))
                        {
                            var newLapModel = _iSessionService.GetLapModel(lap.Key);
                            if (newLapModel != null)
                            {
                                _iGraphViewModel.LapModels.Add(newLapModel);
                            }
                        }
                    }
                }

                _iGraphViewModel.ReferenceLapKey = referenceLapViewModel?.Key ?? string.Empty;
                // Only the number of sector times matters here: three sector times give [1, 2, 3].
                // A missing reference lap gives an empty key and an empty list.
                _iGraphViewModel.ReferenceLapSectors = referenceLapViewModel?.SectorTimes.Select((t, i) => (time: t, index: i + 1)).Select(t => t.index).ToList() ?? [];

                // Mirror the alignment choice used when the delta is computed,
                // so redraws render the same shape instead of flipping between
                // index- and distance-based versions of the same trace.
                var alignmentGraphMode = isSessionModeAll
                    ? GraphMode.Time
                    : _iGraphViewModel.GraphMode;

                // The measure tool's cursor pair is captured before the rebuild so the measured
                // area can be redrawn afterwards.
                var measureToolStart = _iGraphViewModel.MeasureTool?.StartCursorValue;
                var measureToolEnd = _iGraphViewModel.MeasureTool?.EndCursorValue;

                // Runs on the UI thread and performs the rebuild in order. It prunes stale series,
                // generates one series per (channel, lap) pair, carries over graph-index and merge
                // choices from the previous layout, renews the pre-data region and publishes a new
                // GraphData collection.
                void buildDataSeries()
                {
                    // The removal list starts with the series of the other mode: in All mode, any
                    // series whose key lacks '|All|'; in Laps mode, any series whose key contains
                    // it.
                    var dataSeriesToRemove = isSessionModeAll ? _iGraphViewModel.GraphData.Where(x => !x.SeriesKey.Contains("|All|")).ToList() : _iGraphViewModel.GraphData.Where(x => x.SeriesKey.Contains("|All|")).ToList();

                    foreach (var lapDataSeries in _iGraphViewModel.GraphData)
                    {
                        if (lapDataSeries.SeriesKey.Equals("PlaceholderDataSeries"))
                        {
                            continue;
                        }

                        // Any other series whose text after its last '|' is not the name of a
                        // current metadata channel is also removed. For example, '<lap>|Speed'
                        // survives only while a channel named Speed is plotted; the placeholder is
                        // passed over here.
                        var lapKey = lapDataSeries.SeriesKey.LastIndexOf('|');

                        if (lapKey > -1 && _iGraphViewModel.ChannelMetadata.Keys.Select(k => k.Channel.Name).Contains(lapDataSeries.SeriesKey[(lapKey + 1)..]))
                        {
                            continue;
                        }

                        dataSeriesToRemove.Add(lapDataSeries);
                    }

                    foreach (var dataSeries in dataSeriesToRemove)
                    {
                        _iGraphViewModel.GraphData.Remove(dataSeries);
                    }

                    // Snapshot of the surviving series, used as the old layout when reconciling
                    // graph indexes below.
                    var oldCollection = _iGraphViewModel.GraphData.ToList();

                    // Series indexes run opposite to metadata order. With three channels (maxIndex
                    // 2), the channel at metadata index 0 gets series index 2, and the one at
                    // index 2 gets 0.
                    var maxIndex = Math.Max(_iGraphViewModel.ChannelMetadata.Count - 1, 0);

                    var newCollection = new List<IDataSeries>();

                    // When any Maths channel is plotted, the maths service updates the channel
                    // list before the series are generated.
                    if (_iGraphViewModel.ChannelMetadata.Keys.Select(k => k.Type).Any(c => c == ChannelTypes.Maths))
                    {
                        IServiceHelper.GetService<IMathsChannelService>().UpdateMathsChannelsOnGraphMenu(_iGraphViewModel.ChannelListRoot, true);
                    }

                    // Channels are visited from highest to lowest GraphIndex, and each against
                    // every lap in LapModels. This groups newCollection by channel in descending
                    // metadata order.
                    foreach (var ((melmevoChannel, channelType), metadata) in _iGraphViewModel.ChannelMetadata.OrderByDescending(kvt => kvt.Value.GraphIndex))
                    {
                        var index = maxIndex - metadata.GraphIndex;

                        foreach (var iLapModel in _iGraphViewModel.LapModels)
                        {
                            var axisData = _iGraphViewModel.GetAxisData(iLapModel);
                            // Laps without a matching selected view model, for example laps no
                            // longer selected in the list, get no series in this rebuild.
                            var viewModel = selectedLapViewModels.FirstOrDefault(l => string.Equals(l?.Key, iLapModel.Key));

                            if (viewModel is null)
                            {
                                continue;
                            }

                            var isReferenceLap = viewModel.IsReferenceLap;
                            // The returned channel may differ from the input after unit
                            // conversion; its name and units are used for the key and the unit
                            // format.
                            var (updatedMelmevoChannel, channelDataPoints) = GenerateAlignmentDataPoints(iLapModel, melmevoChannel, axisData, alignmentGraphMode, isReferenceLap, channelType);

                            if (updatedMelmevoChannel is null || channelDataPoints is null)
                            {
                                return;
                            }

                            // This key format is what RemoveLapFromGraph and
                            // ApplyLapColoursToGraph match by prefix, GetLapModelFromDataSeriesKey
                            // splits at the last '|', and the legend code tests for the '|Speed'
                            // suffix.
                            var key = $"{iLapModel.Key}|{updatedMelmevoChannel.Name}";

                            // GPSTime and one other specific standard channel get a bare integer
                            // format. Every other channel uses the decimal-place format followed
                            // by its units, for example '{0:F2} m'.
                            var unitFormat = updatedMelmevoChannel.StandardChannel is VBoxChannel.GPSTime or (VBoxChannel)36028797018963968
                                ? "{0:0}"
                                : $"{{0:{decimalPlaces}}} {updatedMelmevoChannel.Units}";

                            _iGraphViewModel.ChannelUnits[key] = unitFormat;

                            // The X axis is index-based in All mode or Time mode, and value-based
                            // for Distance and Position.
                            var seriesMode = isSessionModeAll || _iGraphViewModel.GraphMode == GraphMode.Time ? AxisMode.Index : AxisMode.Value;

                            var xAxisName = isSessionModeAll
                                ? GraphMode.Time.LocalisedString()
                                : _iGraphViewModel.GraphMode.LocalisedString();

                            // A Speed series gets a default Y range from 0 to its highest value;
                            // every other series gets an empty range.
                            var defaultYRange = updatedMelmevoChannel.StandardChannel is VBoxChannel.Speed && channelDataPoints.Count > 0
                                ? new Range<double>(0, channelDataPoints.Max(p => p.Y))
                                : new Range<double>();

                            var colour = viewModel.DisplayColour;
                            // The final argument turns on sharp line drawing when the
                            // GraphLineStyle setting is Sharp.
                            var dataSeries = GenerateDataSeries(
                                channelDataPoints,
                                updatedMelmevoChannel.Units,
                                metadata.DisplayName,
                                xAxisName,
                                index,
                                colour,
                                key,
                                seriesMode,
                                defaultYRange,
                                _iGeneralSettingsModel.GraphLineStyle == GraphLineStyle.Sharp);

                            newCollection.Add(dataSeries);
                        }
                    }

                    // Carries over graph-index and merge choices. A non-empty existingAssignments
                    // list takes priority; otherwise the new assignments are reconciled against
                    // the surviving old series.
                    var finalCollection = UpdateMergedWithOtherIndexCollection(newCollection.ToList(), oldCollection, existingAssignments);

                    // While the graph is flagged empty, the current GraphData (the placeholder) is
                    // published instead of the generated series.
                    if (_iGraphViewModel.IsEmpty)
                    {
                        finalCollection = _iGraphViewModel.GraphData.ToList();
                    }

                    // The pre-data region is rebuilt each time. Any old one is removed, and when
                    // the duration is positive a gray region from minus the duration to 0 is
                    // inserted at the front, for example -2.5 to 0 for 2.5 s.
                    var existing = _iGraphViewModel.GraphRegions.FirstOrDefault(r => r.RegionKey == "PreDataSection");
                    if (existing != null)
                    {
                        _iGraphViewModel.GraphRegions.Remove(existing);
                    }

                    if (preDataDuration > 0)
                    {
                        var predataRegion = new Region("PreData", "PreDataSection", -preDataDuration, 0, Colors.Gray, 0.15);
                        _iGraphViewModel.GraphRegions.Insert(0, predataRegion);
                    }

                    // A new collection is assigned instead of editing the old one, so GraphData
                    // changes in a single assignment.
                    _iGraphViewModel.GraphData = [.. finalCollection];

                    // Re-apply measure tool region after the collection rebuild replaced all regions.
                    if (_iGraphViewModel.MeasureTool is not null && measureToolStart.HasValue && measureToolEnd.HasValue)
                    {
                        _iGraphViewModel.MeasureTool.UpdateArea(measureToolStart.Value, measureToolEnd.Value, true);
                    }
                }

                InvokeOnUiThreadAsync(buildDataSeries);
            }
            finally
            {
                refreshIsBusy = false;
                Monitor.Exit(refreshLockObject);
            }
        }

        /// <summary>
        /// Set all channels to default names
        /// Set channel names to prefix + default names if GroupNames match
        /// </summary>
        private void PrefixChannelNames()
        {
            // Every DisplayName is first reset to its DefaultName, so group prefixes from an
            // earlier refresh never stack.
            var metadataList = _iGraphViewModel.ChannelMetadata.Values.ToList();
            metadataList.ForEach(a => a.DisplayName = a.DefaultName);
            metadataList = _iGraphViewModel.ChannelMetadata.Values.Distinct().ToList();

            if (metadataList.Count == 0)
            {
                return;
            }

            // Entries sharing both default name and group name count as duplicates; entries that
            // are unique keep their default names.
            var channelsWithSameName = metadataList
                .GroupBy(a => (a.DefaultName, a.GroupName))
                .Where(g => g.Count() > 1)
                .ToList();

            if (channelsWithSameName.Count == 0)
            {
                return;
            }

            foreach (var group in channelsWithSameName)
            {
                foreach (var metadata in group)
                {
                    // For each duplicate, the first entry with the same ChannelName and GroupName
                    // is renamed to the group name, an underscore, and its display name with
                    // spaces turned into underscores. For example, 'Lap Time' in group 'M' becomes
                    // 'M_Lap_Time'.
                    var checkMetadataList = metadataList.FirstOrDefault(a => string.Equals(a.ChannelName, metadata.ChannelName) && string.Equals(a.GroupName, metadata.GroupName));

                    if (checkMetadataList != null)
                    {
                        checkMetadataList.DisplayName = $"{metadata.GroupName}_{metadata.DisplayName.Replace(' ', '_')}";
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Re-ticks channels saved in the settings. Each saved GroupName is parsed as a
        /// ChannelTypes name, and its list item is found by channel name (case-insensitive) and
        /// type, then checked and given the saved GraphIndex. Saved entries with no list item are
        /// skipped, and a GroupName that is no ChannelTypes name makes Enum.Parse throw.
        /// </summary>
        public void ApplyChannelSelectionFromSettings()
        {
            var vboxChannelMetadata = Enum.GetValues<VBoxChannel>()
                .Select(x => (name: x.LocalisedString(), channel: x))
                .ToList();

            var iLibraryChannelModels = _iGraphViewModel.ChannelListRoot.GetChannels().ToList();

            foreach (var selectedChannel in _iChannelSettingsModel.SelectedChannels)
            {
                var channelType = (ChannelTypes)Enum.Parse(typeof(ChannelTypes), selectedChannel.GroupName);
                var channelName = selectedChannel.ChannelName;

                var channelWrapper = iLibraryChannelModels.FirstOrDefault(c => string.Equals(c.Channel.Channel.Name, channelName, StringComparison.CurrentCultureIgnoreCase) && c.Channel.ChannelType == channelType);

                if (channelWrapper is null)
                {
                    continue;
                }

                channelWrapper.IsChecked = true;
                channelWrapper.Channel.GraphIndex = selectedChannel.GraphIndex;

                // A Standard channel is located again through the VBoxChannel whose localised name
                // equals the saved name exactly. When no name matches, FirstOrDefault yields
                // default(VBoxChannel) and that value is used for the search.
                if (channelType == ChannelTypes.Standard)
                {
                    var vboxChannel = vboxChannelMetadata.FirstOrDefault(n => string.Equals(n.name, channelName)).channel;
                    var channel = iLibraryChannelModels.FirstOrDefault(c => c.Channel.ChannelType == ChannelTypes.Standard && c.Channel.Channel.StandardChannel == vboxChannel);
                    if (channel is not null)
                    {
                        channel.Channel.IsChecked = true;
                    }
                }
                else
                {
                    var channel = iLibraryChannelModels.FirstOrDefault(c => c.Channel.ChannelType == channelType && string.Equals(c.Channel.Channel.Name, channelName));
                    if (channel is not null)
                    {
                        channel.Channel.IsChecked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when no list item is checked. It then ticks Speed and the localised Delta
        /// channel, matching list items by MelmevoChannel.Equals against two templates; a template
        /// with no matching item is skipped.
        /// </summary>
        public void SelectDefaultGraphChannels()
        {
            var hasChannels = _iGraphViewModel.ChannelListRoot.GetChannels().Where(c => c.IsChecked).Any();

            if (hasChannels)
            {
                // No further action required
                return;
            }

            var channelName = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;

            ReadOnlySpan<MelmevoChannel> defaultChannels =
            [
                new((string)null!, 0, VBoxChannel.Speed),
                new(channelName, 0, VBoxChannel.None, "s")
            ];

            foreach (var channelTemplate in defaultChannels)
            {
                var channel = _iGraphViewModel.ChannelListRoot.GetChannels().FirstOrDefault(c => c.Channel.Channel.Equals(channelTemplate));

                if (channel is null)
                {
                    continue;
                }

                channel.IsChecked = true;
                channel.Channel.IsChecked = true;
            }
        }

        /// <summary>
        /// Broadcasts every channel in the list, checked or not, ordered by GraphIndex.
        /// </summary>
        public void UpdateGraphChannelSelectionState()
        {
            IServiceHelper.Send(ChannelsSelectionMessage.Create(_iGraphViewModel
                .ChannelListRoot.GetChannels()
                .OrderBy(c => c.Channel.GraphIndex)
                .Select(c => c.Channel).ToList()));
        }

        /// <summary>
        /// Runs synchronously on the UI thread. It clears the series, units and sector bar, sets
        /// IsEmpty, and adds a transparent two-point series at (0, 0) with Y range -1 to 1, hidden
        /// from the legend. Other methods recognise this series by its key,
        /// 'PlaceholderDataSeries'.
        /// </summary>
        private void AddPlaceholderDataSeries()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _iGraphViewModel.GraphData.Clear();
                _iGraphViewModel.ChannelUnits.Clear();
                ResetSectorBar();

                _iGraphViewModel.IsEmpty = true;

                var dataSeries = GenerateDataSeries([new(0, 0), new(0, 0)], "---", string.Empty, string.Empty, 0, Color.FromArgb(0, 0, 0, 0), "PlaceholderDataSeries", AxisMode.Value, new Range<double>(-1, 1));

                dataSeries.IsHiddenFromLegend = true;

                _iGraphViewModel.GraphData.Add(dataSeries);
            });
        }

        private List<IDataSeries> UpdateMergedWithOtherIndexCollection(List<IDataSeries> newCollection, List<IDataSeries> oldCollection, List<DataSeriesProperties>? existingAssignments = null)
        {
            // When the old layout starts with the placeholder, that old list is returned as is;
            // later, buildDataSeries publishes the placeholder anyway while IsEmpty is set.
            if (oldCollection.FirstOrDefault()?.SeriesKey.Contains("PlaceholderDataSeries") ?? false)
            {
                return oldCollection;
            }

            // Assignments are keyed by SeriesName, so all laps' series of one channel share one
            // GraphIndex and merge flag. DistinctBy keeps the first series seen for each name.
            var assignmentFunction = (IDataSeries d) => (key: d.SeriesName, assignments: (d.GraphIndex, d.IsMergedWithOtherIndex));

            var oldAssignments = oldCollection.Select(assignmentFunction).DistinctBy(x => x.key).ToDictionary();
            var tempAssignments = newCollection.Select(assignmentFunction).DistinctBy(x => x.key).ToDictionary();
            var deepCopyAssignments = existingAssignments?.Select(s => (key: s.SeriesName, assignments: (s.GraphIndex, s.IsMerged))).DistinctBy(x => x.key).ToDictionary();

            // A non-empty existingAssignments list replaces the assignments taken from the new
            // series. An empty list falls back to them but still skips reconciliation, which runs
            // only when the argument is null.
            tempAssignments = deepCopyAssignments?.Count > 0 ? deepCopyAssignments : tempAssignments;

            if (existingAssignments == null)
            {
                tempAssignments = ReconcileAssignments(tempAssignments, oldAssignments);
            }

            newCollection = ApplyGraphIndexAssignments(newCollection, tempAssignments);

            return newCollection;
        }

        /// <summary>
        /// With no old layout the result is empty, so no series is reassigned and each keeps the
        /// index it was created with. Identical key sets return the old assignments. Otherwise each
        /// surviving key takes its old index shifted by the sign of the count change, and new keys
        /// keep theirs. For example, old {A:0, B:1} and new {A:1, B:0, C:0} give shift +1: C 0, A
        /// 1, B 2.
        /// </summary>
        internal static Dictionary<string, (int, bool)> ReconcileAssignments(Dictionary<string, (int, bool)> newInfo, Dictionary<string, (int, bool)> oldInfo)
        {
            if (oldInfo.Count == 0)
            {
                return new Dictionary<string, (int, bool)>();
            }

            var oldKeys = oldInfo.Keys.OrderBy(k => k).ToList();
            var newKeys = newInfo.Keys.OrderBy(k => k).ToList();

            if (oldKeys.SequenceEqual(newKeys))
            {
                return oldInfo;
            }

            var shift = Math.Sign(newInfo.Count - oldInfo.Count);
            // orderedAssignments is a separate dictionary, so newInfo can be written inside the
            // loop without changing the sequence being enumerated. The merge flag is also taken
            // from the old assignment.
            var orderedAssignments = newInfo.OrderBy(kvp => kvp.Value.Item1).ToDictionary();

            foreach (var (key, _) in orderedAssignments)
            {
                if (oldInfo.TryGetValue(key, out var oldAssignment))
                {
                    newInfo[key] = (oldAssignment.Item1 + shift, oldAssignment.Item2);
                }
            }

            return newInfo.OrderBy(o => o.Value.Item1).ToDictionary();
        }

        /// <summary>
        /// Writes the index and merge flag to every series whose SeriesName matches a key
        /// case-insensitively. Each merged series, including each lap's copy, takes the next
        /// MergeOrder within its index, so two merged series at index 1 get 0 and 1. Unmerged
        /// series get null, which sorts before any number within the same index.
        /// </summary>
        internal static List<IDataSeries> ApplyGraphIndexAssignments(List<IDataSeries> channels, Dictionary<string, (int, bool)> assignments)
        {
            var mergeOrders = assignments.Select(kvp => kvp.Value.Item1).Distinct().Select(x => (x, 0)).ToDictionary();

            foreach (var (key, (graphIndex, isMerged)) in assignments.OrderBy(kvp => kvp.Value.Item1).ToList())
            {
                foreach (var series in channels.Where(d => string.Equals(d.SeriesName, key, StringComparison.InvariantCultureIgnoreCase)).ToList())
                {
                    series.GraphIndex = graphIndex;
                    series.IsMergedWithOtherIndex = isMerged;

                    if (isMerged)
                    {
                        series.MergeOrder = mergeOrders[graphIndex]++;
                    }
                    else
                    {
                        series.MergeOrder = null;
                    }
                }
            }

            return channels.OrderBy(c => c.GraphIndex).ThenBy(c => c.MergeOrder).ToList();
        }

        /// <summary>
        /// Recolours every series keyed 'lapKey|…' with that lap's DisplayColour; laps that have no
        /// series are ignored.
        /// </summary>
        public void ApplyLapColoursToGraph(List<ILapViewModel> selectedLaps)
        {
            foreach (var selectedLap in selectedLaps)
            {
                var dataSeries = _iGraphViewModel.GraphData.Where(d => d.SeriesKey.StartsWith($"{selectedLap.Key}|")).ToList();

                if (dataSeries.Count != 0)
                {
                    dataSeries.ForEach(x => x.Color = selectedLap.DisplayColour);
                }
            }
        }

        /// <summary>
        /// Converts elapsed seconds into a cursor value against the reference lap and sets it on
        /// the UI thread. Nothing happens without a reference lap model, and exceptions are logged
        /// rather than rethrown.
        /// </summary>
        public async Task SetControllingPlayerCursorPosition(decimal elapsedSeconds)
        {
            try
            {
                var iLapModel = _iSessionService.GetLapModel(_iGraphViewModel.ReferenceLapKey);

                if (iLapModel is null)
                {
                    return;
                }

                // Only a cursor at or past the axis maximum is held there, and only against moves
                // forward; an unset cursor, or a move back, is always made.
                if (_iGraphViewModel.XAxis is not null && _iGraphViewModel.CursorValue >= _iGraphViewModel.XAxis.ActualRange.Max
                    && _iGraphViewModel.ElapsedTimeToCursorValue(iLapModel, elapsedSeconds) >= _iGraphViewModel.CursorValue)
                {
                    return;
                }

                void setCursorValue()
                {
                    _iGraphViewModel.CursorValue = _iGraphViewModel.ElapsedTimeToCursorValue(iLapModel, elapsedSeconds);
                }

                await InvokeOnUiThreadAsync(setCursorValue);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        #endregion

        #region Sector Bar

        /// <summary>
        /// Queues four separate UI-thread updates. Clearing GraphRegions also drops the pre-data
        /// region until the next series rebuild.
        /// </summary>
        public void ResetSectorBar()
        {
            InvokeOnUiThreadAsync(_iGraphViewModel.SectorBarItems.Clear);
            InvokeOnUiThreadAsync(() => _iGraphViewModel.CurrentSectorBarItem = SectorBarItem.Empty);
            InvokeOnUiThreadAsync(_iGraphViewModel.GraphRegions.Clear);
            InvokeOnUiThreadAsync(() => _iGraphViewModel.SectorBarSourceLapKey = string.Empty);
        }

        /// <summary>
        /// Does nothing with no sessions. Otherwise, on the UI thread, it fetches both axes by
        /// message and stops if no reply arrives. It then either requests regeneration once,
        /// through SectorGenerationModeMessage, or rebuilds the items directly when they are stale,
        /// before rescaling them.
        /// </summary>
        public void UpdateSectorBar()
        {
            if (!_iSessionsViewModel.SessionViewModels.Any())
            {
                return;
            }

            void updateDistanceAndXAxes()
            {
                var graphAxesResult = AxesRequestMessage.Create();
                Messenger.Send(graphAxesResult);

                if (!graphAxesResult.HasReceivedResponse)
                {
                    return;
                }

                (_iGraphViewModel.XAxis, _iGraphViewModel.YAxis) = graphAxesResult.Response;

                if (_iGraphViewModel.RegenerateSectorBarItems)
                {
                    _iGraphViewModel.RegenerateSectorBarItems = false;
                    Messenger.Send(SectorGenerationModeMessage.Create(_iGeneralSettingsModel.SectorGenerationMode));
                }
                else if (!_iGraphViewModel.SectorBarItems.Any() || !string.Equals(_iGraphViewModel.SectorBarSourceLapKey, _iGraphViewModel.ReferenceLapKey) || _iGraphViewModel.SectorBarItems.Count != _iGraphViewModel.SectorColours.Count)
                {
                    GenerateSectorBarItems();
                }

                UpdateSectorBarItems();
            }

            InvokeOnUiThreadAsync(updateDistanceAndXAxes);
        }

        /// <summary>
        /// Builds one bar item per sector of the source lap. Samples are grouped by their
        /// sector-number channel value, each group's size becomes the item's width in the active
        /// mode's X units, and each item takes its colour from SectorColours.
        /// </summary>
        public void GenerateSectorBarItems()
        {
            _iGraphViewModel.SectorBarSourceLapKey = _iSessionsViewModel.ReferenceLapViewModel?.Key ?? string.Empty;

            ISessionModel? sessionModel = null;

            var isSessionModeAll = _iGeneralSettingsModel.SessionMode == SessionMode.All;

            // In All mode the source is the whole-session lap of the session that holds the
            // reference lap. The method stops when no lap is marked as reference.
            if (isSessionModeAll)
            {
                var iLapViewModel = _iSessionsViewModel.SessionViewModels.SelectMany(l => l.LapViewModels).FirstOrDefault(x => x.IsReferenceLap)?.Key;

                if (string.IsNullOrEmpty(iLapViewModel))
                {
                    return;
                }

                (sessionModel, _) = _iSessionService.GetSessionModelAndLapModelMatchingKey(iLapViewModel);

                if (sessionModel != null)
                {
                    _iGraphViewModel.SectorBarSourceLapKey = sessionModel.WholeSessionModel.Key;
                }
            }

            if (string.IsNullOrEmpty(_iGraphViewModel.SectorBarSourceLapKey))
            {
                return;
            }

            var iLapModel = _iSessionService.GetLapModel(_iGraphViewModel.SectorBarSourceLapKey);

            if (iLapModel is null)
            {
                return;
            }

            var sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

            // GroupBy keeps first-appearance order, so groups follow the sectors in sample order.
            // In sectorPairs the names are swapped: First holds each group's last sample and
            // Second its first.
            var groups = iLapModel.SampleModels.GroupBy(s => s.GetChannelValue(sectorNumberChannel)).ToList();
            var sectorPairs = groups.Select(g => (First: g.Last(), Second: g.First())).ToList();

            // Determine if out-lap and/or in-lap sectors should be split out.
            // A sector is an out-lap if its first sample precedes session GPSTime start (GPS running before line crossing).
            // A sector is an in-lap if its last sample follows session GPSTime end (crossing line again before stopping).
            var hasOutLap = false;
            var hasInLap = false;

            if (isSessionModeAll && sessionModel is not null && sectorPairs.Count > 0 && sessionModel.LapModels.Count > 0 && sessionModel.LapModels[0].SampleModels.Count > 0 && sessionModel.LapModels[^1].SampleModels.Count > 0)
            {
                // An out-lap exists when the first sample of the first group is earlier in GPSTime
                // than the session's first lap. An in-lap exists when the last sample of the last
                // group is later than the last lap's final sample.
                hasOutLap = sectorPairs[0].Second.GetChannelValue(VBoxChannel.GPSTime) < sessionModel.LapModels[0].SampleModels[0].GetChannelValue(VBoxChannel.GPSTime);
                hasInLap = sectorPairs[^1].First.GetChannelValue(VBoxChannel.GPSTime) > sessionModel.LapModels[^1].SampleModels[^1].GetChannelValue(VBoxChannel.GPSTime);
            }

            // Ranges start at (0, 0) and keep the same length as the number of sectors
            // Indexes point to the first and last sample models for the current range
            var ranges = new double[groups.Count, 2];

            var mode = isSessionModeAll ? GraphMode.Time : _iGraphViewModel.GraphMode;
            // Sample rate falls back to 10 when the lap's session cannot be found.
            var sampleRate = _iSessionService.GetSessionModelAndLapModelMatchingKey(iLapModel.Key).Item1?.SampleRate ?? 10;
            var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

            for (var index = 0; index < groups.Count; index++)
            {
                ranges[index, 0] = mode switch
                {
                    GraphMode.Position => groups[index].Count(),
                    GraphMode.Time => (double)groups[index].Count() / sampleRate,
                    GraphMode.Distance => groups[index].First().GetChannelValue(distanceChannel),
                    _ => double.NaN
                };

                ranges[index, 1] = mode == GraphMode.Distance
                    ? (index == ranges.GetUpperBound(0) ? groups[index].Last() : groups[index + 1].First()).GetChannelValue(distanceChannel)
                    : 0;
            }

            var values = new List<double>();

            for (var i = 0; i <= ranges.GetUpperBound(0); i++)
            {
                // Widths are rounded to two decimals; in Distance mode a width is end minus start,
                // for example 120.0 to 455.5 gives 335.5.
                values.Add(Math.Round(mode == GraphMode.Distance ? ranges[i, 1] - ranges[i, 0] : ranges[i, 0], 2));
            }

            // Colours are assigned before SectorColours is read below.
            _iSessionService.AssignColoursToSectors();

            const double flagMinimumHeight = 1;
            // The minimum flag size is 1 divided by XAxis.PixelValue, or NaN when no axis is known
            // yet.
            double flagMinimumSize = _iGraphViewModel.XAxis?.PixelValue is { } p ? (flagMinimumHeight / p) : double.NaN;

            var sectorNumberFormat = isSessionModeAll ? Resources.LapButtonStringFormat : Resources.SectorButtonStringFormat;

            _iGraphViewModel.SectorBarItems.Clear();

            // Items are created only for indexes present in both SectorColours and values, so the
            // shorter of the two sets the item count.
            for (var colourIndex = 0; colourIndex < _iGraphViewModel.SectorColours.Count; colourIndex++)
            {
                if (colourIndex <= _iGraphViewModel.SectorColours.Count - 1 && colourIndex <= values.Count - 1)
                {
                    var sectorBarItem = SectorBarItem.Create(colourIndex, GetIndexDependentString(colourIndex), values[colourIndex], flagMinimumSize, new SolidColorBrush(_iGraphViewModel.SectorColours[colourIndex]));
                    _iGraphViewModel.SectorBarItems.Add(sectorBarItem);
                }
            }

            // In All mode, index 0 reads as the out-lap when one exists, and the last index as the
            // in-lap when one exists. Other numbers start at 1, or at 0 when an out-lap holds
            // index 0. For example, with an out-lap the labels read OutLap, 1, 2 and so on.
            string GetIndexDependentString(int index, string? s = null)
            {
                if (isSessionModeAll)
                {
                    if (hasOutLap && index == 0)
                    {
                        return Resources.OutLap;
                    }

                    if (hasInLap && index == values.Count - 1)
                    {
                        return Resources.InLap;
                    }
                }

                return string.Format(s ?? sectorNumberFormat, index + ((!hasOutLap || !isSessionModeAll) ? 1 : 0));
            }
        }

        /// <summary>
        /// Toggles zoom on a sector bar item. With nothing selected, it zooms into this sector: the
        /// bar is scaled so the item fills the X axis and shifted left, a coloured region is added,
        /// and the chart range narrows. With a sector already selected, it restores the margin and
        /// the full range. Both paths move the cursor to the sector start and refresh the bar.
        /// </summary>
        public async Task GenerateRegionItem(ISectorBarItem iSectorBarItem)
        {
            var isSessionModeAll = _iGeneralSettingsModel.SessionMode == SessionMode.All;

            // In All mode the reference is the first session's whole-session model, converted to a
            // view model.
            ILapViewModel? referenceLapViewModel = isSessionModeAll
                ? _iSessionsModel.SessionModels.Select(m => m.WholeSessionModel).FirstOrDefault()?.ToViewModel(LapType.Normal)
                : _iSessionsViewModel.ReferenceLapViewModel;

            if (referenceLapViewModel is null)
            {
                return;
            }

            var (iSessionModel, iLapModel) = _iSessionService.GetSessionModelAndLapModelMatchingKey(referenceLapViewModel.Key);

            if (iLapModel is null)
            {
                return;
            }

            var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
            var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
            var sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

            // Each group keeps its first and last sample along with their positions within the
            // lap, in sector order.
            var groups = iLapModel.SampleModels
                .Select((s, i) => (SampleModel: s, Index: i))
                .GroupBy(s => s.SampleModel.GetChannelValue(sectorNumberChannel))
                .ToList()
                .Select(g => (First: g.First(), Second: g.Last()))
                .ToList();

            var firstSample = groups.First().First.SampleModel;
            var firstSecond = firstSample.GetChannelValue(elapsedTimeChannel);
            var firstDistance = firstSample.GetChannelValue(distanceChannel);

            List<(double First, double Second)> generatePoint()
            {
                return groups.Select(f => (Convert.ToDouble(f.First.Index), Convert.ToDouble(f.Second.Index))).ToList();
            }

            List<(double First, double Second)> generateTimePoint()
            {
                return groups.Select(f => (f.First.SampleModel.GetChannelValue(elapsedTimeChannel) - firstSecond, f.Second.SampleModel.GetChannelValue(elapsedTimeChannel) - firstSecond)).ToList();
            }

            List<(double First, double Second)> generateDistancePoint()
            {
                return groups.Select(f => (f.First.SampleModel.GetChannelValue(distanceChannel) - firstDistance, f.Second.SampleModel.GetChannelValue(distanceChannel) - firstDistance)).ToList();
            }

            // Gives each sector's start and end X in the active mode. Time and Distance are
            // measured from the lap's first sample, so a sector from 30.2 s to 55.7 s on a lap
            // starting at 0.2 s gives (30.0, 55.5). Position uses raw sample indexes.
            var indexes = (isSessionModeAll ? GraphMode.Time : _iGraphViewModel.GraphMode) switch
            {
                GraphMode.Time => generateTimePoint(),
                GraphMode.Distance => generateDistancePoint(),
                _ => generatePoint()
            };

            // Only allow one region
            var movingRegion = _iGraphViewModel.GraphRegions.FirstOrDefault(r => r.RegionKey == "PreDataSection");
            // Only the pre-data region is carried over; every other region, including a previously
            // selected sector's region, is dropped.
            _iGraphViewModel.GraphRegions.Clear();

            if (movingRegion is not null)
            {
                _iGraphViewModel.GraphRegions.Add(movingRegion);
            }

            // The cursor target is the sector start in elapsed seconds from the lap's first
            // sample, whatever the graph mode.
            var distanceFromCursorToStart = groups[iSectorBarItem.Index].First.SampleModel.GetChannelValue(elapsedTimeChannel) - firstSecond;

            var selectItem = _iGraphViewModel.CurrentSectorBarItem.IsEmpty();

            if (selectItem)
            {
                _iGraphViewModel.CurrentSectorBarItem = iSectorBarItem.Copy();
                // The scale makes the selected item fill the X axis width, so width 800 and size
                // 25 give 32. The new left margin is the current left margin minus the scaled
                // width of all earlier items, so 40 and 960 give -920.
                var scale = _iGraphViewModel.XaxisWidth / iSectorBarItem.Size;

                foreach (var item in _iGraphViewModel.SectorBarItems)
                {
                    item.Scale = scale;
                }

                var totalWidth = _iGraphViewModel.SectorBarItems.Where(x => x.Index < iSectorBarItem.Index).Sum(x => x.ScaledSize);
                var newX = -(totalWidth - _iGraphViewModel.SectorBarMargin.Left);

                // Store the current margin before setting the new one
                _iGraphViewModel.PreviousSectorBarMargin = _iGraphViewModel.SectorBarMargin;
                _iGraphViewModel.SectorBarMargin = new Thickness(newX, 0, 0, 0);

                // The region gets this sector's colour, or the default Color when SectorColours
                // has no entry at that index.
                if (iSessionModel != null)
                {
                    _iGraphViewModel.GraphRegions.Add(new Region(iSessionModel.Key, iSectorBarItem.Text, indexes[iSectorBarItem.Index].First, indexes[iSectorBarItem.Index].Second, _iGraphViewModel.SectorColours.ElementAtOrDefault(iSectorBarItem.Index), 0.1));
                }
            }
            else
            {
                // Deselecting reuses the stored item's scale, restores the margin saved when the
                // item was selected and resets the saved margin to zero thickness.
                var scale = _iGraphViewModel.CurrentSectorBarItem.Scale;

                foreach (var item in _iGraphViewModel.SectorBarItems)
                {
                    item.Scale = scale;
                }

                // Restore the previously stored margin
                var currentMargin = _iGraphViewModel.PreviousSectorBarMargin;
                _iGraphViewModel.PreviousSectorBarMargin = new Thickness(0);
                _iGraphViewModel.SectorBarMargin = currentMargin;

                _iGraphViewModel.CurrentSectorBarItem = SectorBarItem.Empty;
            }

            // When selecting, the chart shows the sector's own span; otherwise it shows everything
            // from the first sector's start to the last sector's end.
            _iGraphViewModel.CurrentChartRange = selectItem ? new Range<double>(indexes[iSectorBarItem.Index].First, indexes[iSectorBarItem.Index].Second) : new Range<double>(indexes[0].First, indexes[indexes.Count - 1].Second);

            await SetControllingPlayerCursorPosition(Convert.ToDecimal(distanceFromCursorToStart));

            Messenger.Send(ToggleSignalMessage.Create());
            UpdateSectorBar();
        }

        public void UpdateSectorBarItems()
        {
            void updateSectorSize()
            {
                if (_iGraphViewModel.XAxis is null || _iGraphViewModel.YAxis is null)
                {
                    return;
                }

                // Scale converts axis units to pixels as 1 / PixelValue. The margin lines the
                // bar's origin up with the axis minimum past the Y axis width: scale 4, minimum 10
                // and width 50 give 40 - 50 = -10, so the left margin is 10.
                var scale = 1 / _iGraphViewModel.XAxis.PixelValue;

                foreach (var item in _iGraphViewModel.SectorBarItems)
                {
                    item.Scale = scale;
                }

                // Get actual Y-axis width
                var actualYAxisWidth = _iGraphViewModel.YAxis.ActualWidth;
                var adjustedMargin = (scale * _iGraphViewModel.XAxis.ActualRange.Min) - actualYAxisWidth;

                _iGraphViewModel.SectorBarMargin = new Thickness(-adjustedMargin, 0, 0, 0);

                // Only in Laps mode are the item colours refreshed from SectorColours by position.
                if (_iGeneralSettingsModel.SessionMode == SessionMode.Laps)
                {
                    for (var index = 0; index < _iGraphViewModel.SectorBarItems.Count; index++)
                    {
                        _iGraphViewModel.SectorBarItems[index].Colour = new SolidColorBrush(_iGraphViewModel.SectorColours.ElementAtOrDefault(index));
                    }
                }
            }

            updateSectorSize();
        }

        /// <summary>
        /// Returns the first region whose key is not 'MeasureTool', or null when there is none.
        /// </summary>
        public Region? GetSelectedSectorBarRegion()
        {
            return _iGraphViewModel.GraphRegions.FirstOrDefault(x => x.RegionKey != "MeasureTool");
        }

        #endregion

        #region Legend Items

        /// <summary>
        /// Builds the legend entries for one graph index: a heading for each session that has a
        /// selected lap, followed by that session's series at this index. A series is listed only
        /// if its name resolves to a session channel, first by name and then by parsing it as a
        /// VBoxChannel. The list is empty when the controlling player's key is not a known lap.
        /// </summary>
        private ObservableCollection<DetailedLegendItem> GenerateDetailedLegendItems(int graphIndex)
        {
            var detailedLegendItems = new ObservableCollection<DetailedLegendItem>();

            if (_iSessionService.GetLapModel(_iGraphViewModel.ControllingPlayerKey) is null)
            {
                return detailedLegendItems;
            }

            foreach (var session in _iSessionsViewModel.SessionViewModels.Where(x => x.LapViewModels.Any(l => l.IsSelected)).ToList())
            {
                var sessionModel = _iSessionsModel.SessionModels.Find(c => c.Key == session.Key);
                var displayName = DetailedLegendItem.Create(session.DisplayName);
                detailedLegendItems.Add(displayName);

                foreach (var dataSeries in _iGraphViewModel.GraphData.Where(g => g.SeriesKey.StartsWith(session.Key) && g.GraphIndex == graphIndex).ToList())
                {
                    // Try to match by display name first, then by channel name
                    var channel = sessionModel?.GetChannel(dataSeries.SeriesName);

                    if (channel is null && Enum.TryParse(dataSeries.SeriesName, out VBoxChannel vboxChannel))
                    {
                        channel = sessionModel?.GetChannel(vboxChannel);
                    }

                    if (channel is not null)
                    {
                        // Units are appended in parentheses when present, so a series named Speed
                        // with units m/s reads 'Speed (m/s)'.
                        var unitString = string.IsNullOrEmpty(channel.Units) ? string.Empty : $"({channel.Units})";
                        var detailedLegendItem = DetailedLegendItem.Create(dataSeries.SeriesName + " " + unitString, dataSeries.Color, dataSeries.SeriesKey);
                        detailedLegendItems.Add(detailedLegendItem);
                    }
                }
            }

            return detailedLegendItems;
        }

        /// <summary>
        /// Sets each series' legend to its value at the cursor, sends the Speed legend texts per
        /// lap on for the video overlay, and scrolls the X axis when the cursor reaches its right
        /// edge. With no cursor or no reference lap, every legend reads '---'.
        /// </summary>
        public async Task SetGraphLegendForGraphCursorValue()
        {
            try
            {
                var iLapModel = _iSessionService.GetReferenceLapModelAndViewModel().Item1;

                if (double.IsNaN(_iGraphViewModel.CursorValue) || iLapModel is null)
                {
                    foreach (var x in _iGraphViewModel.GraphData)
                    {
                        x.LegendText = "---";
                        x.CanChangeColourInLegend = true;
                    }

                    return;
                }

                var refCursorValue = _iGraphViewModel.GetConvertedCursorValue(iLapModel);
                // The sector number is the converted cursor value rounded up and floored at zero:
                // 2.3 gives 3, and -0.5 gives 0.
                var sectorNumber = Math.Max(0, (int)Math.Ceiling(refCursorValue));
                _iSessionService.SetSectorNumber(sectorNumber);

                // Build controlling lap data series legend updates
                var controllingAllGraphData = new Dictionary<string, string>();

                // Create a dictionary for DataSeries Values + Key
                foreach (var d in _iGraphViewModel.GraphData)
                {
                    // Series whose lap is not in LapModels, and the placeholder, keep their
                    // current legend text.
                    var akey = GetLapModelFromDataSeriesKey(d.SeriesKey);

                    if (akey == null)
                    {
                        continue;
                    }

                    // IndexSearch returns the two points bracketing the cursor, or the same end
                    // index twice when the cursor lies outside the data.
                    var (firstIndex, lastIndex) = IndexSearch(d.Data, _iGraphViewModel.CursorValue);

                    // Validate indices before accessing
                    if (firstIndex < 0 || lastIndex < 0 || firstIndex >= d.Data.Count || lastIndex >= d.Data.Count)
                    {
                        d.LegendText = "---";
                        continue;
                    }

                    var firstVal = d.Data[firstIndex] as IDataPoint;
                    var lastVal = d.Data[lastIndex] as IDataPoint;

                    if (firstVal == null || lastVal == null)
                    {
                        d.LegendText = "---";
                        continue;
                    }

                    // An exact or end hit uses that point's Y; otherwise
                    // Interpolators.GetInterpolatedValue computes the value from the two
                    // bracketing points at the cursor X.
                    var interpolatedValue = (firstIndex == lastIndex) ? firstVal.Y : Interpolators.GetInterpolatedValue(firstVal, lastVal, _iGraphViewModel.CursorValue);

                    // UTC series are recognised by their Y axis name and formatted through
                    // TimeSeconds in the UI culture; an infinite value shows '---'.
                    var isUtcChannel = string.Equals(d.YAxisName, "UTC time");

                    array(d);

                    void array(IDataSeries d)
                    {
                        // Only series with a unit format in ChannelUnits get new text. Latitude
                        // and longitude ignore that format and use the LatitudeMinutes and
                        // LongitudeMinutes types with the invariant culture.
                        if (_iGraphViewModel.ChannelUnits.TryGetValue(d.SeriesKey, out var value))
                        {
                            if (isUtcChannel)
                            {
                                d.LegendText = double.IsInfinity(interpolatedValue)
                                    ? "---"
                                    : string.Format(CultureManager.UICulture, value, new TimeSeconds(interpolatedValue).ToString(CultureManager.UICulture));
                            }
                            else if (string.Equals(d.SeriesName, LocalizationService.Instance["ChannelName_Latitude"]))
                            {
                                d.LegendText = new LatitudeMinutes(interpolatedValue).ToString(CultureInfo.InvariantCulture);
                            }
                            else if (string.Equals(d.SeriesName, LocalizationService.Instance["ChannelName_Longitude"]))
                            {
                                d.LegendText = new LongitudeMinutes(interpolatedValue).ToString(CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                d.LegendText = string.Format(CultureManager.UICulture, value, interpolatedValue);
                            }

                            // For series ending '|Speed', the lap key (the key without its
                            // 6-character suffix) maps to the legend text, and the first such
                            // series per lap is kept. This dictionary is what
                            // SettingsValuesMessage carries.
                            if (d.SeriesKey.EndsWith("|Speed"))
                            {
                                if (!controllingAllGraphData.ContainsKey(d.SeriesKey[..^6]))
                                {
                                    controllingAllGraphData[d.SeriesKey[..^6]] = d.LegendText;
                                }
                            }
                        }
                    }
                }

                // Scroll chart if the cursor has moved beyond the current displayed range, e.g. ending a measurement beyond the displayed range.
                if (_iGraphViewModel.XAxis is { } xAxis)
                {
                    // When the cursor reaches or passes the right edge, the view slides right by
                    // half its width, so 0–100 becomes 50–150.
                    var range = xAxis.DisplayedRange;

                    if (_iGraphViewModel.CursorValue >= range.Max)
                    {
                        var halfRange = range.Width / 2;

                        double newMax = range.Max + halfRange;
                        double newMin = range.Min + halfRange;

                        await InvokeOnUiThreadAsync(() =>
                        {
                            _iGraphViewModel.XAxis.DisplayedRange = new Range<double>(newMin, newMax);
                        });
                    }
                }

                Messenger.Send(SettingsValuesMessage.Create(controllingAllGraphData, _iGeneralSettingsModel.VideoDisplayTextEnabled));
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Recentres the view on the cursor only when the cursor lies outside it, keeping the width
        /// the same. For example, width 100 and cursor 230 give 180–280.
        /// </summary>
        public async Task EnsureCursorInView()
        {
            if (_iGraphViewModel.XAxis is { } xAxis)
            {
                var range = xAxis.DisplayedRange;

                if (_iGraphViewModel.CursorValue < range.Min || _iGraphViewModel.CursorValue > range.Max)
                {
                    var halfRange = range.Width / 2;

                    double newMin = _iGraphViewModel.CursorValue - halfRange;
                    double newMax = _iGraphViewModel.CursorValue + halfRange;

                    await InvokeOnUiThreadAsync(() =>
                    {
                        _iGraphViewModel.XAxis.DisplayedRange = new Range<double>(newMin, newMax);
                    });
                }
            }
        }

        /// <summary>
        /// Everything before the last '|' is the lap key, matched exactly against LapModels.
        /// Returns null for the placeholder or for a lap not on the graph.
        /// </summary>
        private ILapModel? GetLapModelFromDataSeriesKey(string dataSeriesKey)
        {
            if (string.Equals(dataSeriesKey, "PlaceholderDataSeries"))
            {
                return null;
            }

            var lastIndex = dataSeriesKey.LastIndexOf('|');
            var lapKey = dataSeriesKey[..lastIndex];

            return _iGraphViewModel.LapModels.FirstOrDefault(l => string.Equals(lapKey, l.Key));
        }

        #endregion

        #region Unstable Alignment


        /// <summary>
        /// Generates data series using the ChannelDataPoints property.
        /// </summary>
        private static DataSeries<DataPoint> GenerateDataSeries(List<DataPoint> channelDataPoints, string legend, string yAxisName, string xAxisName, int index, Color colour, string seriesKey, AxisMode xAxisMode, Range<double> yAxisRange, bool sharp = false)
        {
            // Only a series whose Y axis name is exactly 'Speed' starts with yAxisRange displayed;
            // the others start with an empty displayed range. Callers pass the channel's display
            // name as yAxisName.
            var initialise = string.Equals(yAxisName, "Speed");

            var dataSeries = new DataSeries<DataPoint>(channelDataPoints)
            {
                XAxisName = xAxisName,
                XAxisMode = xAxisMode,
                Color = colour,
                IsHiddenFromLegend = false,
                LegendText = legend,
                YAxisName = yAxisName,
                YAxisDock = System.Windows.Controls.Dock.Left,
                YAxisLabelMode = LabelMode.MinMax,
                YAxisMode = AxisMode.Value,
                SeriesKey = seriesKey,
                GraphIndex = index,
                DefaultRangeY = yAxisRange,
                DisplayedRangeY = initialise ? yAxisRange : new Range<double>(),
                DisplayedRangeX = new Range<double>()
            };

            // SeriesName equals the Y axis name, and the assignment, legend and zoom code look
            // series up by it.
            dataSeries.SeriesName = yAxisName;
            dataSeries.Sharp = sharp;

            return dataSeries;
        }

        /// <summary>
        ///  Generates delta data points
        /// </summary>
        public (MelmevoChannel?, List<DataPoint>?) GenerateAlignmentDataPoints(ILapModel iLapModel, MelmevoChannel melmevoChannel, List<double> axisChannel, GraphMode graphMode, bool isReferenceLap, ChannelTypes channelType = ChannelTypes.Standard)
        {
            List<double>? value;
            List<double>? referenceIndices = null;
            List<int>? comparisonIndices = null;
            var deltaChannelName = LocalizationService.Instance["ChannelName_Delta"] ?? Resources.ChannelName_Delta;
            var isDeltaChannel = string.Equals(melmevoChannel.Name, deltaChannelName);
            var isWholeSessionViewModel = iLapModel.IsWholeSession();

            if (isWholeSessionViewModel)
            {
                value = GenerateDeltaChannelDataPoints(iLapModel, melmevoChannel);
            }
            else if (isDeltaChannel)
            {
                (value, referenceIndices, comparisonIndices) = GenerateDeltaChannelDataPoints(iLapModel, melmevoChannel, axisChannel);
            }
            else if (isReferenceLap)
            {
                value = GenerateDeltaChannelDataPoints(iLapModel, melmevoChannel);
            }
            else if (graphMode == GraphMode.Time)
            {
                // Delta channel in Time mode is index-based (nearest sample to each time),
                // so the reference and comparison traces should also be index-based.
                value = GenerateDeltaChannelDataPoints(iLapModel, melmevoChannel);
            }
            else if (graphMode == GraphMode.Distance)
            {
                (value, referenceIndices, comparisonIndices) = GenerateDeltaChannelDataPoints(iLapModel, melmevoChannel, axisChannel, skipStartEnd: true, applyReadOffset: true);
            }
            else
            {
                (value, referenceIndices, comparisonIndices) = GenerateDeltaChannelDataPoints(iLapModel, melmevoChannel, axisChannel, skipStartEnd: true);
            }

            if (melmevoChannel.IsCumulativeChannel())
            {
                // Cumulative channels are rebased to start at zero, so 120, 125, 131 becomes 0, 5,
                // 11.
                for (var i = 1; i < value.Count; i++)
                {
                    value[i] -= value[0];
                }

                value[0] = 0;
            }

            var isMathsChannel = channelType == ChannelTypes.Maths;

            // Unit conversion may return a channel with different units; its converted values
            // replace the list.
            var (updatedMelmevoChannel, updatedChannelDataPointValues) = UnitConversion.ConvertChannel(value, melmevoChannel, isMathsChannel);
            value = updatedChannelDataPointValues;

            // Smooth acceleration values
            if (melmevoChannel.IsAccelerationChannel())
            {
                // Acceleration values pass through Smoothers.Smooth with the AccelerationSmoothing
                // setting cast to int.
                value = Smoothers.Smooth(value, (int)_iGeneralSettingsModel.AccelerationSmoothing).ToList();
            }

            List<DataPoint> channelDataPoints;

            if (graphMode == GraphMode.Position)
            {
                // Position mode places each value at the reference-lap index it was aligned to, or
                // at its own index when no alignment was done.
                channelDataPoints = referenceIndices is not null
                ? value.Select((t, i) => new DataPoint(referenceIndices[i], t)).ToList()
                : value.Select((t, i) => new DataPoint(i, t)).ToList();
            }
            else if (graphMode == GraphMode.Distance && referenceIndices is not null)
            {
                var axisOffset = axisChannel.Count > 0 ? axisChannel[0] : 0;
                var distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? Resources.ChannelName_Distance;
                var isDistanceChannel = string.Equals(melmevoChannel.Name, distanceChannelName);

                // Each value sits at the axis distance of its rounded reference index, clamped to
                // the axis, minus the first axis value. Reference index 3.6 gives axisChannel[4] -
                // axisChannel[0], and the Distance channel itself plots that distance on both
                // axes.
                channelDataPoints = value.Select((t, i) =>
                {
                    var refIndex = (int)Math.Round(referenceIndices[i]);
                    refIndex = Math.Max(0, Math.Min(refIndex, axisChannel.Count - 1));
                    var distance = axisChannel[refIndex] - axisOffset;

                    return new DataPoint(distance, isDistanceChannel ? distance : t);
                }).ToList();
            }
            else if (graphMode == GraphMode.Distance)
            {
                // Without alignment, X is the value's own position in axisChannel, clamped to the
                // last entry and measured from the first.
                channelDataPoints = value.Select((t, i) => new DataPoint(axisChannel[Math.Min(axisChannel.Count - 1, i)] - axisChannel[0], t)).ToList();
            }
            else if (graphMode == GraphMode.Time && !isReferenceLap && !isWholeSessionViewModel)
            {
                // Map each comparison sample onto the axis, subtracting the channel-0 offset
                // so each trace starts at X=0.
                var axisOffset = axisChannel.Count > 0 ? axisChannel[0] : 0;

                // For the Delta channel each value sits at the comparison sample it came from;
                // other channels have no comparisonIndices and use their own index.
                channelDataPoints = value.Select((t, i) =>
                {
                    var cmpIndex = comparisonIndices is not null ? comparisonIndices[i] : i;
                    cmpIndex = Math.Max(0, Math.Min(cmpIndex, axisChannel.Count - 1));
                    return new DataPoint(axisChannel[cmpIndex] - axisOffset, t);
                }).ToList();
            }
            else
            {
                channelDataPoints = value.Select((t, i) => new DataPoint(axisChannel[Math.Min(axisChannel.Count - 1, i)] - axisChannel[0], t)).ToList();
            }

            // Whole-session view: extend the leading edge left by the pre-data duration.
            if (isWholeSessionViewModel && _iGraphViewModel.PreDataDurationSeconds > 0 && channelDataPoints.Count > 0)
            {
                var firstY = channelDataPoints[0].Y;
                var pre = _iGraphViewModel.PreDataDurationSeconds;
                channelDataPoints.Insert(0, new DataPoint(-pre, firstY));
            }

            return (updatedMelmevoChannel, channelDataPoints);
        }

        /// <summary>
        /// Raw per-sample values with NaN replaced by 0 and no alignment applied.
        /// </summary>
        private static List<double> GenerateDeltaChannelDataPoints(ILapModel iLapModel, MelmevoChannel melmevoChannel)
        {
            return iLapModel.SampleModels.Select(s =>
            {
                var value = s.GetChannelValue(melmevoChannel);
                return double.IsNaN(value) ? 0 : value;
            }).ToList();
        }

        /// <summary>
        /// Walks AlignmentChannel, whose entry i is the reference-lap index matched to this lap's
        /// sample i. It keeps entries that are non-negative, not NaN and not below the last kept
        /// one. Delta values are this lap's elapsed time minus the interpolated reference elapsed
        /// time; other channels read the sample. Three parallel lists of equal length come back.
        /// </summary>
        private static (List<double>, List<double>, List<int>) GenerateDeltaChannelDataPoints(ILapModel iLapModel, MelmevoChannel melmevoChannel, List<double> axisChannel, bool skipStartEnd = false, bool applyReadOffset = false)
        {
            // This call may append one entry to the caller's axisChannel when the lap ends after
            // its last sample.
            var (startValue, endValue, hasStartPoint, hasEndPoint) = GetLapStartAndEndValues(iLapModel, melmevoChannel, axisChannel);

            if (skipStartEnd)
            {
                hasStartPoint = false;
                hasEndPoint = false;
            }

            var values = new List<double>();
            var referenceIndices = new List<double>();
            var comparisonIndices = new List<int>();
            var deltaChannelName = LocalizationService.Instance["ChannelName_Delta"] ?? Resources.ChannelName_Delta;
            var isDeltaChannel = string.Equals(melmevoChannel.Name, deltaChannelName);
            List<double>? elapsedSamples = null;
            List<double>? referenceElapsedSamples = null;
            var startElapsed = 0.0;
            var referenceStartElapsed = 0.0;
            var deltaOffset = 0.0;
            var isFirstDelta = true;
            var maxReferenceIndex = double.MaxValue;

            // Delta needs the elapsed samples of both laps. The loop stops once an alignment
            // reaches three samples before the reference lap's end, for example index 497 for a
            // 500-sample reference lap.
            if (isDeltaChannel)
            {
                elapsedSamples = iLapModel.GetElapsedSamples();
                startElapsed = elapsedSamples.Count > 0 ? elapsedSamples[0] : 0;

                var referenceLapModel = IServiceHelper.GetService<ISessionService>().GetReferenceLapModelAndViewModel().Item1;

                if (referenceLapModel != null)
                {
                    referenceElapsedSamples = referenceLapModel.GetElapsedSamples();
                    referenceStartElapsed = referenceElapsedSamples.Count > 0 ? referenceElapsedSamples[0] : 0;
                    maxReferenceIndex = referenceLapModel.SampleModels.Count - 3;
                }
            }

            if (hasStartPoint && !isDeltaChannel)
            {
                values.Add(startValue);
                referenceIndices.Add(0);
                comparisonIndices.Add(0);
            }

            var previousReferenceIndex = double.MinValue;

            for (var i = 0; i < iLapModel.AlignmentChannel.Count; i++)
            {
                var referenceIndex = iLapModel.AlignmentChannel[i];

                if (referenceIndex < previousReferenceIndex || referenceIndex < 0 || double.IsNaN(referenceIndex))
                {
                    continue;
                }

                if (isDeltaChannel && referenceIndex >= maxReferenceIndex)
                {
                    break;
                }

                // The first two Delta entries are forced to zero.
                if (isDeltaChannel && i < 2)
                {
                    values.Add(0);
                    referenceIndices.Add(referenceIndex);
                    comparisonIndices.Add(i);
                }
                else if (i < iLapModel.SampleModels.Count)
                {
                    double value;

                    if (isDeltaChannel && elapsedSamples != null && referenceElapsedSamples != null)
                    {
                        // Deltas are rebased so the first computed one is zero. If this lap is at
                        // 12.4 s where the reference interpolates to 12.0 s, the delta is 0.4, and
                        // with a first delta of 0.1 the stored value is 0.3.
                        var elapsed = i < elapsedSamples.Count ? elapsedSamples[i] - startElapsed : 0;
                        var referenceElapsed = InterpolateElapsedTime(iLapModel.AlignmentChannel[i], referenceElapsedSamples, referenceStartElapsed);
                        var delta = elapsed - referenceElapsed;

                        if (isFirstDelta)
                        {
                            deltaOffset = delta;
                            isFirstDelta = false;
                        }

                        value = delta - deltaOffset;
                    }
                    else if (isDeltaChannel && i < iLapModel.DeltaChannel.Count)
                    {
                        value = iLapModel.DeltaChannel[i];
                    }
                    else
                    {
                        // With applyReadOffset, which Distance mode sets, the value is read from
                        // the next sample, clamped to the last one.
                        var sampleIndex = applyReadOffset ? Math.Min(i + 1, iLapModel.SampleModels.Count - 1) : i;
                        value = iLapModel.SampleModels[sampleIndex].GetChannelValue(melmevoChannel);
                    }

                    if (double.IsNaN(value))
                    {
                        value = 0;
                    }

                    values.Add(value);
                    referenceIndices.Add(referenceIndex);
                    comparisonIndices.Add(i);
                    previousReferenceIndex = referenceIndex;
                }
            }

            // Unfinished laps lose their trailing zero values, keeping at least one, so 5, 7, 0, 0
            // becomes 5, 7. All three lists are cut to the same length.
            if (iLapModel.IsUnfinishedLap)
            {
                var lastIndex = values.Count - 1;

                while (lastIndex > 0 && values[lastIndex] == 0)
                {
                    lastIndex--;
                }

                var count = Math.Max(1, lastIndex + 1);
                values = values.Slice(0, count);
                referenceIndices = referenceIndices.Slice(0, count);
                comparisonIndices = comparisonIndices.Slice(0, count);
            }
            else if (values.Count > 0 && !isDeltaChannel)
            {
                // For finished non-Delta laps with an end point, a last value that is not zero
                // (within 1e-11) gets the interpolated end value appended one index past it.
                // Otherwise the last value is overwritten with the end value.
                if (hasEndPoint && Melmevo.Core.Maths.Compare(values[^1], 0, 1e-11) != ValueIs.Equal)
                {
                    values.Add(endValue);
                    referenceIndices.Add(referenceIndices.Count > 0 ? referenceIndices[^1] + 1 : 0);
                    comparisonIndices.Add(comparisonIndices.Count > 0 ? comparisonIndices[^1] + 1 : 0);
                }
                else
                {
                    values[^1] = endValue;
                }
            }

            return (values, referenceIndices, comparisonIndices);
        }

        /// <summary>
        /// Estimates the channel's values at the lap's exact StartElapsed and EndElapsed by
        /// interpolating between edge samples and their alignment neighbours. The flags report
        /// whether the first sample comes after StartElapsed and whether the last comes before
        /// EndElapsed. It reads AlignmentSampleModels[1] and [^2], so both lists need at least two
        /// samples.
        /// </summary>
        private static (double, double, bool, bool) GetLapStartAndEndValues(ILapModel iLapModel, MelmevoChannel melmevoChannel, List<double> axisChannel)
        {
            var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? Resources.ChannelName_ElapsedTime;

            var startSecond = iLapModel.SampleModels[0].GetChannelValue(elapsedTimeChannel);
            var nextSecond = iLapModel.AlignmentSampleModels[1].GetChannelValue(elapsedTimeChannel);

            var diff1 = startSecond - iLapModel.StartElapsed;

            var startLapTime = iLapModel.SampleModels[0].GetChannelValue(melmevoChannel);
            var nextLapTime = iLapModel.AlignmentSampleModels[1].GetChannelValue(melmevoChannel);

            if (double.IsNaN(nextLapTime))
            {
                nextLapTime = startLapTime;
            }

            var startElapsedDifference = Interpolators.Lerp(iLapModel.StartElapsed, nextSecond, nextLapTime, startSecond, startLapTime);

            var endSecond = iLapModel.SampleModels[^1].GetChannelValue(elapsedTimeChannel);
            var diff2 = iLapModel.EndElapsed - endSecond;
            var isBackwardsEndPoint = diff2 < 0;
            // When the lap ends after its last sample, an extra axis entry one above the last is
            // appended so the end point has an X.
            if (diff2 > 0)
            {
                axisChannel.Add(axisChannel[^1] + 1);
            }

            // When the last sample lies past EndElapsed, the interpolation uses the last two
            // samples instead of the alignment neighbour.
            var endLapTime = iLapModel.SampleModels[^(isBackwardsEndPoint ? 2 : 1)].GetChannelValue(melmevoChannel);
            var previousLapTime = isBackwardsEndPoint ? iLapModel.SampleModels[^1].GetChannelValue(melmevoChannel) : iLapModel.AlignmentSampleModels[^2].GetChannelValue(melmevoChannel);
            var nextEndSecond = isBackwardsEndPoint ? iLapModel.SampleModels[^1].GetChannelValue(elapsedTimeChannel) : iLapModel.AlignmentSampleModels[^2].GetChannelValue(elapsedTimeChannel);
            endSecond = isBackwardsEndPoint ? iLapModel.SampleModels[^2].GetChannelValue(elapsedTimeChannel) : endSecond;

            var finishTime = Interpolators.Lerp(iLapModel.EndElapsed, endSecond, endLapTime, nextEndSecond, previousLapTime);

            return (startElapsedDifference, finishTime, diff1 > 0, diff2 > 0);
        }

        /// <summary>
        /// Given an x-axis value and a set of IDataPoints, finds the two adjacent
        /// IDataPoints that encapsulate the given value
        /// </summary>
        private static (int, int) IndexSearch(IList data, double targetX)
        {
            if (data.Count == 0)
            {
                return (-1, -1);
            }

            if (data[0] is not IDataPoint first || data[^1] is not IDataPoint last)
            {
                return (-1, -1);
            }

            if (targetX <= first.X)
            {
                return (0, 0);
            }

            if (targetX >= last.X)
            {
                return (data.Count - 1, data.Count - 1);
            }

            // The search keeps data[low].X <= target < data[high].X on ascending X. For X values
            // 0, 1, 2, 3 and target 1.4 it returns (1, 2).
            var low = 0;
            var high = data.Count - 1;

            while (low < high - 1)
            {
                var mid = (low + high) / 2;

                if (data[mid] is IDataPoint midPoint && midPoint.X <= targetX)
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }

            return (low, high);
        }

        /// <summary>
        /// Interpolates the elapsed time at a given index within the lap.
        /// Uses linear interpolation between the two nearest elapsed times.
        /// </summary>
        private static double InterpolateElapsedTime(double index, List<double> elapsedSamples, double startElapsed)
        {
            if (elapsedSamples.Count == 0)
            {
                return 0;
            }

            if (index <= 0)
            {
                return elapsedSamples[0] - startElapsed;
            }

            if (index >= elapsedSamples.Count - 1)
            {
                return elapsedSamples[^1] - startElapsed;
            }

            // Index 2.25, with 10.0 s at index 2, 10.1 s at index 3 and a start of 5.0 s, gives
            // 5.0 + 0.25 × 0.1 = 5.025.
            var indexFloor = (int)Math.Floor(index);
            var indexCeiling = indexFloor + 1;
            var fraction = index - indexFloor;

            indexFloor = Math.Max(0, Math.Min(indexFloor, elapsedSamples.Count - 1));
            indexCeiling = Math.Max(0, Math.Min(indexCeiling, elapsedSamples.Count - 1));

            var elapsedA = elapsedSamples[indexFloor] - startElapsed;
            var elapsedB = elapsedSamples[indexCeiling] - startElapsed;

            // Linear interpolation
            return elapsedA + (fraction * (elapsedB - elapsedA));
        }

        /// <summary>
        /// Being async void, this handler catches and logs its own exceptions, since no caller can
        /// await it. The cursor is compared in milliseconds: cursor 1.2 against a 2500 ms start
        /// leaves the legend as it is.
        /// </summary>
        public async void Receive(SyncTokenMessage message)
        {
            try
            {
                var controllingPlayer = IServiceHelper.GetService<IVideoViewModel>()?.ControllingPlayer;

                // Leave the legend untouched while the cursor is inside the pre-data section
                if (controllingPlayer != null && controllingPlayer.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase) && _iGraphViewModel.CursorValue * 1000 < controllingPlayer.StartTimeMilliseconds)
                {
                    return;
                }

                await SetGraphLegendForGraphCursorValue();
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }

        /// <summary>
        /// Applying settings rebuilds all series with the current channels, laps and mode.
        /// </summary>
        public void Receive(ApplyChangesMessage message)
        {
            RefreshDataSeries();
        }

        /// <summary>
        /// Runs in order: the sector bar is reset, the X axis ranges are cleared, the series are
        /// rebuilt and then the sector bar is updated.
        /// </summary>
        public void Receive(CloseRequestMessage message)
        {
            ResetSectorBar();
            // Clear any zoom state so the new mode's auto-compute can take over cleanly.
            _iGraphViewModel.XAxis?.SetRanges(new Range<double>(), new Range<double>());
            RefreshDataSeries();
            UpdateSectorBar();
        }

        public void Receive(VideoPlayerChangedMessage message)
        {
            // Pre-data duration is recomputed on every RefreshDataSeries call
            // (which reads VideoViewModel.ControllingPlayer.StartTimeMilliseconds).
            // A rolling-start tick changes that value, so just trigger a refresh.
            if (_iGeneralSettingsModel.SessionMode != SessionMode.All)
            {
                return;
            }

            // Only refresh for the All-sessions controlling player; ignore unrelated ticks.
            var player = message.Value;
            if (player is null || !player.Key.EndsWithToken("|All", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            if (player.StartTimeMilliseconds <= 0)
            {
                return;
            }

            var newPreData = player.StartTimeMilliseconds / 1000.0;

            // Changes under 1 ms are ignored, so 2.5004 s against a stored 2.5 s triggers nothing.
            if (Math.Abs(_iGraphViewModel.PreDataDurationSeconds - newPreData) < 0.001)
            {
                return;
            }

            _iGraphViewModel.PreDataDurationSeconds = newPreData;
            RefreshDataSeries();
        }

        /// <summary>
        /// The message value is the graph index whose legend entries are built.
        /// </summary>
        public void Receive(SelectedIndexMessage message)
        {
            _iGraphViewModel.LegendItemDataSource = GenerateDetailedLegendItems(message.Value);
        }

        public void Receive(BareSignalMessage message)
        {
            var iVideoViewModel = IServiceHelper.GetService<IVideoViewModel>();
            var (iSessionModel, iLapModelLegacy) = _iSessionService.GetSessionModelAndLapModelMatchingKey(iVideoViewModel.ControllingPlayer?.Key ?? string.Empty);

            if (iLapModelLegacy is null)
            {
                return;
            }

            // Advance the cursor by one video frame
            var fovIndex = iLapModelLegacy.VideoFilenames.FindIndex(x => !string.IsNullOrEmpty(x));
            double setRate = iSessionModel is not null && fovIndex >= 0 ? iSessionModel.VideoFileInfo[fovIndex].FramesPerSecond : 30;
            var cursorShift = Math.Round(_iGraphViewModel.ElapsedTimeToCursorValue(iLapModelLegacy, 1 / setRate), 3, MidpointRounding.AwayFromZero);
            _iGraphViewModel.CursorValue += cursorShift;

            return;
        }

        /// <summary>
        /// Receive a message to adjust the measure tool state of the graph
        /// </summary>
        public void Receive(CursorUpdateMessage message)
        {
            // Start creates and shows one measure tool window if none exists, and Update does
            // nothing. Reset redraws the area from the tool's own cursors, or from the message's
            // cursors when both are given. End calls OnClose on the tool.
            switch (message.Value)
            {
                case CursorUpdateMessage.UpdateState.Start:
                    if (_iGraphViewModel.MeasureTool is null)
                    {
                        _iGraphViewModel.MeasureTool = new MeasureToolViewModel(_iGraphViewModel);
                        new MeasureToolView(_iGraphViewModel.MeasureTool).Show();
                    }
                    break;
                case CursorUpdateMessage.UpdateState.Update: break;
                case CursorUpdateMessage.UpdateState.Reset:
                    if (_iGraphViewModel.MeasureTool is not null)
                    {
                        var start = _iGraphViewModel.MeasureTool.StartCursorValue;
                        var end = _iGraphViewModel.MeasureTool.EndCursorValue;
                        
                        // Use message cursor values if provided
                        if (message.StartCursorValue.HasValue && message.EndCursorValue.HasValue)
                        {
                            start = message.StartCursorValue.Value;
                            end = message.EndCursorValue.Value;
                        }
                        
                        _iGraphViewModel.MeasureTool.UpdateArea(start, end, false);
                    }
                    break;
                case CursorUpdateMessage.UpdateState.End:
                    _iGraphViewModel.MeasureTool?.OnClose();
                    break;
            }
        }

        /// <summary>
        /// Rebases each Delta series other than the reference lap's so that its first point at or
        /// right of the zoom minimum reads zero. For example, a first visible Y of 0.42 turns 0.42,
        /// 0.50 into 0, 0.08; a target of exactly zero leaves the series unchanged.
        /// </summary>
        public void Receive(ZoomLevelChangedMessage message)
        {
            var deltaName = LocalizationService.Instance["ChannelName_Delta"];

            for (var i = _iGraphViewModel.GraphData.Count - 1; i >= 0; i--)
            {
                var series = _iGraphViewModel.GraphData[i];
                if (!string.Equals(series.SeriesName, deltaName))
                {
                    continue;
                }

                if (series.SeriesKey.Contains(_iGraphViewModel.ReferenceLapKey))
                {
                    continue;
                }

                var target = 0.0;
                // The points are copied before Data is cleared, then written back with the target
                // subtracted.
                var dataPoints = series.Data.Cast<IDataPoint>().Select(b => b).ToList();

                foreach (DataPoint? item in series.Data)
                {
                    if (item.HasValue && !(item.Value.X < message.DisplayedRange.Min))
                    {
                        target = item.Value.Y;
                        break;
                    }
                }

                if (target != 0)
                {
                    series.Data.Clear();
                    foreach (var item in dataPoints)
                    {
                        series.Data.Add(new DataPoint(item.X, item.Y - target));
                    }
                }
            }
        }
        #endregion
    }
}
