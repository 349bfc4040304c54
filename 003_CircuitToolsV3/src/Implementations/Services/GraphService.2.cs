/*
 * Drives what the lap graph shows. Channels are checked either from the saved selections in
 * oa.SelectedChannels or, when nothing is checked yet, from a speed and delta default, and the
 * ordered channel list is then broadcast in a message. Graph rebuilds run GenerateGraphData on the
 * UI dispatcher, and PreserveDataSeriesStyles carries lap numbers and update flags over to the new
 * series so that their styles survive. Lap colours, the playback cursor index and the sector or
 * lap bar are all written into shared state on ob, which the other methods read back.
 * GenerateSectorBarItems runs source lookup, width calculation, colour assignment and item
 * creation in that order, and the chain stops at any stage that yields null.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Factories;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Melmevo.Charts;
using Melmevo.DataTypes;
using Melmevo.Utilities;
using Melmevo.WPF.Controls;
using System.Windows.Media;
using VBoxHdLite.CoreDomain;
using System.Runtime.InteropServices;
using Melmevo.DataSource;
using Melmevo.FileRoutines;
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class GraphService : ServiceBase, IGraphService, IInitializeService, IRecipient<NotifyTextChannelListChangedMessage>,
        IRecipient<ZoomLevelChangedMessage>
    {
        /// <summary>
        /// Turns a sample position into an x-axis value. In Time mode it is the difference in the
        /// elapsed-time channel from the lap's first sample; in every other mode it is the clamped
        /// index itself. For example, index 250 in a 200-sample lap clamps to 199. In Time mode,
        /// with channel values 12.4 at sample 0 and 32.3 at sample 199, the result is 19.9.
        /// </summary>
        private static double GetConvertedValue(ILapModel iLapModel, GraphMode graphMode, int sampleIndex, string elapsedTimeChannel)
        {
            // If the session is empty, return 0
            if (iLapModel.SampleModels.Count == 0)
            {
                // Returning here also keeps Math.Clamp below from getting a maximum of -1, which
                // is below its minimum of 0 and would throw.
                return 0.0;
            }

            // Clamp to ensure the sampleIndex is within bounds.
            sampleIndex = Math.Clamp(sampleIndex, 0, iLapModel.SampleModels.Count - 1);
            ISampleModel iSample = iLapModel.SampleModels[sampleIndex];

            ISampleModel firstSample = iLapModel.SampleModels[0];
            switch (graphMode)
            {
                case GraphMode.Time:
                    return iSample.GetChannelValue(elapsedTimeChannel) - firstSample.GetChannelValue(elapsedTimeChannel);
                default:
                    // Position, Distance and any other non-Time mode all use the clamped sample
                    // index directly.
                    return sampleIndex;
            }
        }

        /// <summary>
        /// Fixes up display names in two passes. First, Analysis-group channels with an empty
        /// display name take their channel name. Then any channels that still share both channel
        /// name and display name get their group name as a prefix. Each pass works on a list copied
        /// from ob.ChannelMetadata under channelMetadataLock, but the objects in it are the stored
        /// metadata, so the edits land there.
        /// </summary>
        private void AssignChannelDisplayNames()
        {
            List<ChannelMetadata> distinctChannels;
            lock (channelMetadataLock)
            {
                distinctChannels = ob.ChannelMetadata.Values.ToList();
            }
            distinctChannels.ForEach(metadata =>
            {
                // GroupName holds the text of a ChannelTypes member, so it is compared with the
                // enum's ToString.
                if (metadata.GroupName == ChannelTypes.Analysis.ToString() && metadata.DisplayName == string.Empty)
                {
                    metadata.DisplayName = metadata.ChannelName;
                }
            });

            // Second pass - add group names where collisions occur
            lock (channelMetadataLock)
            {
                distinctChannels = ob.ChannelMetadata.Values.Distinct().ToList();
            }

            if (distinctChannels.Count == 0)
            {
                return;
            }

            // The key is the pair of channel name and display name, so two channels collide only
            // when both match, such as Speed/Speed found in two different groups.
            var duplicateNames = distinctChannels
                .GroupBy(c => (c.ChannelName, c.DisplayName))
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicateNames.Count == 0)
            {
                return;
            }

            // For each set of duplicates, prefix with group name
            foreach (var duplicateGroup in duplicateNames)
            {
                foreach (var metadata in duplicateGroup)
                {
                    var channelToRename = distinctChannels.FirstOrDefault(c => ReferenceEquals(c, metadata));
                    if (channelToRename != null)
                    {
                        // Every member of a colliding group is renamed, not just the later ones,
                        // and spaces become underscores. For example, display name "Lap Time" in
                        // group Analysis becomes "Analysis_Lap_Time".
                        channelToRename.DisplayName = $"{metadata.GroupName}_{metadata.DisplayName.Replace(' ', '_')}";
                    }
                }
            }
        }

        /// <summary>
        /// Replays each saved selection onto the channel tree. The library channel with a matching
        /// type and name is checked and given the saved graph index, and its Enum-typed counterpart
        /// is checked as well. Saved entries with no matching library channel are skipped, and
        /// nothing here unchecks channels that are already checked.
        /// </summary>
        public void ApplyChannelSelectionFromSettings()
        {
            // Map VBoxChannel enum values to their string names
            var vboxChannelMap = Enum.GetValues<VBoxChannel>()
                .Select(channel => (Name: channel.ToString(), VBoxChannel: channel))
                .ToList();

            // Get all available channels from the library
            var allChannels = ChannelExtensions.GetChannels(ob.ChannelListRoot);

            // Apply selections from settings
            foreach (var selectedChannel in oa.SelectedChannels)
            {
                // Enum.Parse throws if a saved GroupName isn't the exact name of a ChannelTypes
                // member, case included.
                var channelType = (ChannelTypes)Enum.Parse(typeof(ChannelTypes), selectedChannel.GroupName);
                var channelName = selectedChannel.ChannelName;
                var matchingLibraryChannel = allChannels.FirstOrDefault(c => c.ChannelType == channelType && c.ChannelName == channelName);

                // The property pattern both tests for null and binds the match to foundChannel.
                if (matchingLibraryChannel is { } foundChannel)
                {
                    // Mark the main channel as checked
                    foundChannel.IsChecked = true;
                    foundChannel.Channel.GraphIndex = selectedChannel.GraphIndex;

                    // If no VBoxChannel has this name, FirstOrDefault yields a default tuple whose
                    // VBoxChannel is the enum's zero value. That value's name is then what gets
                    // searched for among the Enum channels.
                    if (channelType == ChannelTypes.Melmevo)
                    {
                        // For Melmevo channels, also select the corresponding enum value
                        var vboxChannel = vboxChannelMap.FirstOrDefault(vc => vc.Name == channelName).VBoxChannel;

                        // Find and select the corresponding enum channel
                        var enumChannel = allChannels.FirstOrDefault(c => c.ChannelType == ChannelTypes.Enum && c.ChannelName == vboxChannel.ToString());
                        if (enumChannel != null)
                        {
                            // Only the inner Channel's flag is set for the counterpart, whereas
                            // the matched channel above had its wrapper IsChecked set.
                            enumChannel.Channel.IsChecked = true;
                        }
                    }
                    else
                    {
                        // For non-Melmevo channels, ensure the enum counterpart is also selected
                        var correspondingEnumChannel = allChannels.FirstOrDefault(c => c.ChannelType == ChannelTypes.Enum && c.ChannelName == channelName);
                        if (correspondingEnumChannel != null)
                        {
                            correspondingEnumChannel.Channel.IsChecked = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects the default channels to display on graphs
        /// </summary>
        public void SelectDefaultGraphChannels()
        {
            // First check if any channels are already selected
            var anySelected = ChannelExtensions.GetChannels(ob.ChannelListRoot).Where(c => c.IsChecked).ToList().Count != 0;
            // Returning early means the defaults never replace channels that are already checked.
            // That includes channels restored by ApplyChannelSelectionFromSettings, as long as it
            // ran first.
            if (anySelected)
            {
                return;
            }

            // Define the desired channel types and names

            var deltaName = LocalizationService.Instance["ChannelName_Delta"] ?? string.Empty;
            // Two templates: the Speed channel, and a channel named by the localized delta string
            // with unit "s". Each is matched on the template's ChannelType and ChannelName.
            var channels = new List<MelmevoChannel>(2)
            {
                new (null, 0.0, VBoxChannel.Speed),
                new (deltaName?? string.Empty, 0.0, VBoxChannel.None, "s")
            };

            // Find and select the channels in the library
            foreach (var channelTemplate in channels)
            {
                var channel = ChannelExtensions.GetChannels(ob.ChannelListRoot).FirstOrDefault(c => c.ChannelType == channelTemplate.ChannelType && c.ChannelName == channelTemplate.ChannelName);

                if (channel is { } foundChannel)
                {
                    // Both the wrapper flag and the inner Channel flag are set, so either one
                    // reads as selected.
                    foundChannel.IsChecked = true;
                    foundChannel.Channel.IsChecked = true;
                }
            }
        }

        public void UpdateGraphChannelSelectionState()
        {
            // Sends every channel in the tree, checked or not, ordered by the integer value of its
            // ChannelType. OrderBy is stable, so channels of the same type keep their tree order.
            GraphSelectedChannelsMessage message = GraphSelectedChannelsMessage.Create(
                [.. ChannelExtensions.GetChannels(ob.ChannelListRoot).OrderBy(cm => (int)cm.ChannelType).Select(cm => cm.Channel)]);
            IServiceHelper.Send(message);
        }

        private void RebuildGraph()
        {
            // Dispatcher.Invoke runs GenerateGraphData synchronously on the UI thread and blocks
            // the caller until it finishes.
            System.Windows.Application.Current.Dispatcher.Invoke(GenerateGraphData);
        }
        
        /// <summary>
        /// Returns the new series with their styles taken from the old ones, keyed by unique series
        /// key. The map of lap number and RequiresUpdate comes from existingAssignments when that
        /// list has entries, and from the new series otherwise. The map is run through
        /// UpdateStateFilter against the old collection's map only when existingAssignments is
        /// null, so an empty but non-null list gives the new map unfiltered. DistinctBy keeps the
        /// first series for each key, which stops ToDictionary from throwing on duplicates.
        /// </summary>
        private List<IDataSeries> PreserveDataSeriesStyles(List<IDataSeries> newCollection, List<IDataSeries> oldCollection, List<DataSeriesProperties>? existingAssignments = null)
        {
            // Placeholder is shown when no channels checked
            if (oldCollection.FirstOrDefault()?.SeriesKey.Contains("PlaceholderDataSeries") == true)
            {
                // The old placeholder collection is returned as it is, and the new collection is
                // dropped.
                return oldCollection;
            }

            // Extract unique lap number and update state from the old DataSeriesCollection
            var oldLapNumberAndUpdateStatePerKey = oldCollection.Select(ds => new
            {
                UniqueKey = ds.UniqueKey,
                LapNumber = ds.LapNumber,
                RequiresUpdate = ds.RequiresUpdate
            })
            .DistinctBy(x => x.UniqueKey)
            .ToDictionary(x => x.UniqueKey, x => (x.LapNumber, x.RequiresUpdate));

            // Extract unique Lap Number and Update State from the new DataSeriesCollection
            var newLapNumberAndUpdateStatePerKey = newCollection.Select(ds => new
            {
                UniqueKey = ds.UniqueKey,
                LapNumber = ds.LapNumber,
                RequiresUpdate = ds.RequiresUpdate
            })
            .DistinctBy(x => x.UniqueKey)
            .ToDictionary(x => x.UniqueKey, x => (x.LapNumber, x.RequiresUpdate));

            // Extract unique Lap Number and Update State from the existing assignments
            var existingLapNumberAndUpdateStatePerKey = existingAssignments != null
                ? existingAssignments.Select(ds => new
                {
                    UniqueKey = ds.UniqueKey,
                    LapNumber = ds.LapNumber,
                    RequiresUpdate = ds.RequiresUpdate
                })
                .DistinctBy(x => x.UniqueKey)
                .ToDictionary(x => x.UniqueKey, x => (x.LapNumber, x.RequiresUpdate))
                : null;

            // Update the lap number and Update State per key if it doesnt already exist, else use the old update state
            newLapNumberAndUpdateStatePerKey = (existingLapNumberAndUpdateStatePerKey?.Count > 0) ? existingLapNumberAndUpdateStatePerKey : newLapNumberAndUpdateStatePerKey;
            if (existingAssignments == null)
            {
                newLapNumberAndUpdateStatePerKey = UpdateStateFilter(newLapNumberAndUpdateStatePerKey, oldLapNumberAndUpdateStatePerKey);
            }

            // Update the Line Widths, Colours, LineTypes, PointTypes and PointColours based on existing lap numbers
            // Take from the original datasets and use the desired lap number as the index 
            newCollection = UpdateDataSeriesStyles(newCollection, newLapNumberAndUpdateStatePerKey);

            return newCollection;
        }

        public void ApplyLapColoursToGraph(List<ILapViewModel> selectedLaps)
        {
            foreach (var selectedLap in selectedLaps)
            {
                // A series matches when its LapNumber minus one equals the lap's Number.
                var channelsInGraph = ob.GraphData
                    .Where(ds =>
                    {
                        return ds.LapNumber - 1 == selectedLap.Number;
                    }).ToList();

                if (channelsInGraph.Count != 0)
                {
                    // The Color is written into each matching series' existing LapColor object
                    // rather than replacing that object.
                    channelsInGraph.ForEach(c => { c.LapColor.Color = selectedLap.LapColour.Color; });               
                }
            }
        }

        /// <summary>
        /// Moves the graph cursor to follow the video time in elapsedSeconds. Laps are checked
        /// session by session. A time equal to the session's first Time sample makes that lap
        /// current and puts the cursor at 0. Otherwise the last lap sample at or before the time,
        /// judged by GPSTimeToSeconds, gives the cursor index, which is kept in
        /// ob.ControllingPlayerIndex.
        /// </summary>
        public async Task SetControllingPlayerCursorPosition(decimal elapsedSeconds)
        {
            foreach (var iSessionViewModel in oc.SessionViewModels)
            {
                foreach (var iLapViewModel in iSessionViewModel.LapViewModels)
                {
                    if (iLapViewModel.ISessionModel.SampleModels.Count < 1)
                    {
                        // This return leaves the method, so no later lap or session is examined.
                        return;
                    }

                    if (CoreUtils.DoubleAbsoluteEquals(Convert.ToDouble(elapsedSeconds), 
                        iLapViewModel.ISessionModel.SampleModels[0].GetChannelValue(VBoxChannel.Time)))
                    {
                        // The lap is made current on ob before the cursor is moved to its first
                        // sample.
                        ob.ISessionModel = iLapViewModel.ISessionModel;
                        ob.ILapModel = iLapViewModel.ILapModel;
                        await SetCursorPosition(0);
                        return;
                    }

                    // These hold the names of the matched calculated channels. Each stays empty
                    // when no selected channel and graph series match it, and the elapsed-time
                    // name is used as it is in the range check below.
                    var elapsedTimeChannel = string.Empty;
                    var deltaChannel = string.Empty;
                    var lapTimeChannel = string.Empty;
                    var elapsedDistanceChannel = string.Empty;

                    var lapSamples = iLapViewModel.ILapModel.SampleModels;

                    if (lapSamples.Count == 0)
                    {
                        continue;
                    }

                    var lapStart = lapSamples[0].GetChannelValue(VBoxChannel.Time);
                    var lapEnd = lapSamples[^1].GetChannelValue(VBoxChannel.Time);

                    var elapsedTimeFormat = LocalizationService.Instance["ChannelName_ElapsedTimeFormat"] ?? string.Empty;
                    // The channel names are filled in from localized format strings using
                    // ob.ILapModel.Number.
                    var elapsedTime = string.Format(elapsedTimeFormat, ob.ILapModel.Number);
                    var elapsedDistance = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
                    var lapTimeFormat = LocalizationService.Instance["ChannelName_LapTimeFormat"] ?? string.Empty;
                    var lapTime = string.Format(lapTimeFormat, ob.ILapModel.Number);
                    var deltaFormat = LocalizationService.Instance["ChannelName_DeltaFormat"] ?? string.Empty;
                    var delta = string.Format(deltaFormat, ob.ILapModel.Number);

                    // Find first occurrence 
                    List<string> chs = [elapsedTime, lapTime, delta, elapsedDistance];

                    foreach (var ch in chs)
                    {
                        // A name counts only if it is among this lap's selected channels by
                        // CalculatedName and is also plotted as a series whose UniqueKey starts
                        // with it and whose LapNumber equals the lap's Number plus one.
                        var cm = iLapViewModel.SelectedChannels.FirstOrDefault(cm2 => cm2.CalculatedName == ch);
                        var dataSeries = ob.GraphData.FirstOrDefault(ds => ds.UniqueKey.StartsWith(ch) && ds.LapNumber == (iLapViewModel.Number + 1));

                        if (cm == null || dataSeries == null)
                        {
                            continue;
                        }

                        // The "case var _ when" form lets the switch compare against runtime
                        // strings, which constant labels can't do. If two formats produce the same
                        // text, the first matching case wins.
                        switch (ch)
                        {
                            case var _ when ch == elapsedTime:
                                elapsedTimeChannel = cm.CalculatedName ?? string.Empty;
                                break;
                            case var _ when ch == elapsedDistance:
                                elapsedDistanceChannel = cm.CalculatedName ?? string.Empty;
                                break;
                            case var _ when ch == lapTime:
                                lapTimeChannel = cm.CalculatedName ?? string.Empty;
                                break;
                            case var _ when ch == delta:
                                deltaChannel = cm.CalculatedName ?? string.Empty;
                                break;
                        }
                    }

                    // When samples are in time order, the last one kept is the latest not after
                    // the video time. For example, samples at 10.0, 10.1 and 10.2 with a time of
                    // 10.15 keep 10.0 and 10.1, so the cursor goes to the 10.1 sample.
                    var elapsedSamples = lapSamples.Where(r => r != null &&
                    r.GetChannelValue(VBoxChannel.GPSTimeToSeconds) <= Convert.ToDouble(elapsedSeconds)).ToList();

                    // A time before every sample, or past the Time value of the lap's last
                    // sample, resets the index to 0 and moves on to the next lap without moving
                    // the cursor.
                    if (elapsedSamples.Count == 0 || Convert.ToDouble(elapsedSeconds) > lapEnd)
                    {
                        ob.ControllingPlayerIndex = 0;
                        continue;
                    }

                    // IndexOf turns the chosen sample object back into its position in the lap.
                    var matchingIndex = iLapViewModel.ILapModel.SampleModels.IndexOf(elapsedSamples[^1]);

                    // Skipping an unchanged index avoids repeating the cursor update while
                    // successive calls fall within the same sample.
                    if (ob.ControllingPlayerIndex == matchingIndex)
                    {
                        continue;
                    }

                    ob.ControllingPlayerIndex = matchingIndex;

                    // Through Task.Run, SetCursorPosition starts on a thread-pool thread and is
                    // awaited there.
                    await Task.Run(() => SetCursorPosition(matchingIndex));
                }
            }
        }

        public void ResetSectorBar()
        {
            // The clear is marshalled with InvokeOnUiThread, the same route UpdateSectorBar uses
            // to rebuild the items.
            InvokeOnUiThread(() => ob.SectorBarItems.Clear());
        }

        public void UpdateSectorBar()
        {
            var sessionViewModels = oc.SessionViewModels;
            // With no sessions, nothing is generated and any existing bar items stay as they are.
            if (sessionViewModels.Count <= 0)
            {
                return;
            }

            InvokeOnUiThread(() => GenerateSectorBarItems());
        }

        /// <summary>
        /// A null from the source lookup or from the width calculation leaves the current items
        /// untouched. Colours are assigned by nx before CreateSectorBarItems reads
        /// ob.SectorColours.
        /// </summary>
        public void GenerateSectorBarItems()
        {
            // Get source data
            var source = PrepareSectorBarSourceData();
            if (source is null) return;

            // Calculate widths
            var widths = CalculateSectorWidths(source);
            if (widths is null) return;

            // Assign colors and create items
            nx.AssignColoursToSectors();
            CreateSectorBarItems(widths);
        }

        /// <summary>
        /// Chooses the lap whose samples define the bar and stores its key in
        /// ob.SectorBarSourceLapKey, even when null is then returned. In SessionMode.All the key
        /// becomes the reference session's WholeSessionModel key, so the bar spans every lap;
        /// otherwise the reference lap view model's key is used. Null means there is no key, an
        /// empty session or no lap model for the key.
        /// </summary>
        private SectorBarSourceData? PrepareSectorBarSourceData()
        {            
            // Get the lap key from reference lap or fall back to session mode
            ob.SectorBarSourceLapKey = (oc.ReferenceLapViewModel?.Key ?? string.Empty);
            ISessionModel? sessionModel = null;
            var isSessionMode = nz.SessionMode == SessionMode.All;

            if (isSessionMode)
            {
                // Session mode requires reference session model
                sessionModel = nx.GetReferenceSessionModel();
                if (sessionModel == null || sessionModel.LapModels.Count == 0)
                    return null;

                ob.SectorBarSourceLapKey = sessionModel.WholeSessionModel.Key;
            }

            if (string.IsNullOrEmpty(ob.SectorBarSourceLapKey))
                return null;

            var referenceLapModel = nx.GetLapModel(ob.SectorBarSourceLapKey);
            if (referenceLapModel == null)
                return null;

            return new SectorBarSourceData(referenceLapModel, sessionModel, isSessionMode);
        }

        /// <summary>
        /// Splits the reference lap's samples by the value of the localized sector-number channel,
        /// with groups in first-appearance order. Each group is then measured in the x units of the
        /// draw mode.
        /// </summary>
        private SectorWidthResult? CalculateSectorWidths(SectorBarSourceData source)
        {
            var sectorNumberChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

            // Group samples by sector number and cache the grouping
            var sectorGroups = source.ReferenceLapModel.SampleModels
                .GroupBy(s => s.GetChannelValue(sectorNumberChannel))
                .ToList();

            // Get first and last samples for each sector using cached grouping
            var sectorSamples = sectorGroups
                .Select(g => (First: g.First(), Last: g.Last()))
                .ToList();

            // Check for out/in laps
            bool hasOutLap = false, hasInLap = false;
            // Out and in laps apply only when the whole session is drawn. The first group is an
            // out lap when its last sample's Time is before the first lap's first sample, and the
            // last group is an in lap when its first Time is after the final lap's last sample.
            // The guards keep every [0] and [^1] here from indexing an empty list.
            if (source is { IsSessionModeAll: true, SessionModel: not null } && sectorSamples.Count > 0 &&
                source.SessionModel.LapModels.Count > 0 && source.SessionModel.LapModels[0].SampleModels.Count > 0 &&
                source.SessionModel.LapModels[^1].SampleModels.Count > 0)
            {
                hasOutLap = sectorSamples[0].Last.GetChannelValue(VBoxChannel.Time) < source.SessionModel.LapModels[0].SampleModels[0].GetChannelValue(VBoxChannel.Time);
                hasInLap = sectorSamples[^1].First.GetChannelValue(VBoxChannel.Time) > source.SessionModel.LapModels[^1].SampleModels[^1].GetChannelValue(VBoxChannel.Time);
            }

            // Calculate widths
            var width = new double[sectorGroups.Count, 2];
            // Session mode always measures in Time, whatever ob.GraphMode is.
            var drawMode = source.IsSessionModeAll ? GraphMode.Time : ob.GraphMode;
            // Without a matching session model, a rate of 10 samples per second is assumed.
            var sampleRate = nx.GetSessionModelAndLapModelMatchingKey(source.ReferenceLapModel.Key).SessionModel?.SampleRate ?? 10;
            var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

            for (var i = 0; i < sectorGroups.Count; i++)
            {
                // For example, 250 samples at rate 10 give 25 in Time mode and 250 in Position
                // mode. A mode outside these three gives NaN.
                width[i, 0] = drawMode switch
                {
                    GraphMode.Position => sectorGroups[i].Count(),
                    GraphMode.Time => sectorGroups[i].Count() / (double)sampleRate,
                    GraphMode.Distance => sectorGroups[i].First().GetChannelValue(distanceChannel),
                    _ => double.NaN,
                };
                // In Distance mode, column 0 is the sector's first distance and column 1 is the
                // next sector's first distance, or this sector's own last distance for the final
                // one. Sectors starting at 0, 1200 and 2500 with a last sample at 3100 give widths
                // of 1200, 1300 and 600.
                width[i, 1] = drawMode == GraphMode.Distance ? (i == width.GetUpperBound(0) ? sectorGroups[i].Last().GetChannelValue(distanceChannel) : sectorGroups[i + 1].First().GetChannelValue(distanceChannel)) : 0;
            }

            // Process widths
            var processedWidths = new List<double>();
            // Distance widths are end minus start; other modes use column 0. All widths are
            // rounded to two decimals, so 25.456 becomes 25.46.
            for (var i = 0; i <= width.GetUpperBound(0); i++)
            {
                processedWidths.Add(Math.Round(drawMode == GraphMode.Distance ? width[i, 1] - width[i, 0] : width[i, 0], 2));
            }

            return new SectorWidthResult(processedWidths, hasOutLap, hasInLap, source.IsSessionModeAll);
        }

        /// <summary>
        /// Builds one item for each sector colour that also has a width; extra colours or extra
        /// widths are ignored. Each item gets the reciprocal of the x-axis PixelValue, or NaN
        /// without an axis; a PixelValue of 0.05 gives 20.
        /// </summary>
        private void CreateSectorBarItems(SectorWidthResult widths)
        {
            // Calculate time-to-pixel conversion
            var timeToPixelConversion = ob.XAxis?.PixelValue is { } pixelValue
                ? 1 / pixelValue
                : double.NaN;

            // Use appropriate format based on mode
            var format = widths.IsSessionModeAll
                ? Properties.Resources.LapButtonStringFormat
                : Properties.Resources.SectorButtonStringFormat;

            // Clearing first keeps a rebuild from adding a second set of items beside the old
            // ones.
            ob.SectorBarItems.Clear();
            for (var i = 0; i < ob.SectorColours.Count; i++)
            {
                if (i <= widths.Values.Count - 1)
                {
                    var sectorBarItem = SectorBarItem.Create(
                        i,
                        FormatSectorBarItemText(i, format, widths),
                        widths.Values[i],
                        timeToPixelConversion,
                        new SolidColorBrush(ob.SectorColours[i]));

                    ob.SectorBarItems.Add(sectorBarItem);
                }
            }
        }

        /// <summary>
        /// Outside session mode, items are numbered from 1 with the sector format. In session mode
        /// an out lap takes index 0 and shifts the numbering so the first full lap is still 1. Five
        /// groups with both an out lap and an in lap read OutLap, 1, 2, 3, InLap.
        /// </summary>
        private static string FormatSectorBarItemText(int index, string format, SectorWidthResult widths)
        {
            if (!widths.IsSessionModeAll)
            {
                return string.Format(format, index + 1);
            }

            if (widths.HasOutLap && index == 0)
                return Resources.OutLap;
            if (widths.HasInLap && index == widths.Values.Count - 1)
                return Resources.InLap;

            return string.Format(format, index + (widths.HasOutLap ? 0 : 1));
        }

        /// <summary>
        /// Marks the graph region for the clicked bar item by writing ob.StartPosition and
        /// ob.SectorRegionEnd. Session mode uses the whole-session lap. Otherwise it uses the
        /// reference lap of the reference session, and the region runs between the first samples
        /// carrying the item's SectorIndex and SectorIndex plus one.
        /// </summary>
        public async Task GenerateRegionItem(ISectorBarItem iSectorBarItem)
        {
            var isSessionMode = nz.SessionMode is SessionMode.All;
            var sessionModel = nx.GetReferenceSessionModel();
            if (sessionModel == null)
            {
                return;
            }
            // ReferenceLapNumber is used directly as a position in LapModels.
            var lapModel = isSessionMode ? sessionModel.WholeSessionModel : sessionModel.LapModels[sessionModel.ReferenceLapNumber];
            // Colours are reassigned with the clicked item's index passed to nx.
            nx.AssignColoursToSectors(iSectorBarItem.SectorIndex);

            ob.SectorBarSourceLapKey = oc.ReferenceLapViewModel?.Key ?? string.Empty;
            if (isSessionMode)
            {
                var firstSampleIndex = isSessionMode ? 0 : lapModel.SampleModels.IndexOf(lapModel.SampleModels.First(s => s.GetChannelValue(LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty) == iSectorBarItem.SectorIndex + 1));
                var sampleIndex = Math.Clamp(firstSampleIndex, 0, lapModel.SampleModels.Count - 1);
                var length = lapModel.SampleModels.First(s => s.GetChannelValue(LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty) == iSectorBarItem.SectorIndex + 1).GetChannelValue(LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty);
                // The start is the x value of sample 0, which GetConvertedValue gives as 0 in
                // every mode, then truncated to int.
                ob.StartPosition = (int)GetConvertedValue(lapModel, ob.GraphMode, sampleIndex,
                        LocalizationService.Instance["ChannelName_Time"] ?? string.Empty);
                // The end adds the distance value divided by nz.SampleRate and truncates it; a
                // distance of 1200 at rate 10 gives 120.
                ob.SectorRegionEnd = (int)(ob.StartPosition + length / nz.SampleRate);
            }
            else
            {
                var timeChannel = LocalizationService.Instance["ChannelName_Time"] ?? string.Empty;
                var sectorChannel = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;
                // First throws when no sample carries the wanted sector number.
                var indexMatch = lapModel.SampleModels.First(s => s.GetChannelValue(sectorChannel) == iSectorBarItem.SectorIndex);
                // Time mode measures from the lap's first Time sample, and other modes use the raw
                // Time value. A first sample at 500.0 and a match at 532.4 give 32.4 in Time mode.
                var start = ob.GraphMode == GraphMode.Time ? indexMatch.GetChannelValue(timeChannel) - lapModel.SampleModels[0].GetChannelValue(timeChannel): indexMatch.GetChannelValue(timeChannel);
                indexMatch = lapModel.SampleModels.FirstOrDefault(s => (int)s.GetChannelValue(sectorChannel) == iSectorBarItem.SectorIndex + 1) ?? lapModel.SampleModels[^1];
                var end = ob.GraphMode == GraphMode.Time ? indexMatch.GetChannelValue(timeChannel) - lapModel.SampleModels[0].GetChannelValue(timeChannel): indexMatch.GetChannelValue(timeChannel);
                // The swap keeps StartPosition no greater than SectorRegionEnd, whichever sector's
                // samples come first.
                if (start > end)
                {
                    (start, end) = (end, start);
                }
                // DisplayRegion is set only on this path; the session-mode branch sets the
                // positions without changing it.
                ob.DisplayRegion = true;
                ob.StartPosition = start;
                ob.SectorRegionEnd = end;
            }
        }
    }
}
