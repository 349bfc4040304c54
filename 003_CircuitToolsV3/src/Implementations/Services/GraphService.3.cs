/*
 * Prepares the data behind the lap-comparison graphs: it lines each lap's channel samples up
 * against the reference lap by time, distance or alignment position and builds the delta-time
 * trace. GenerateAlignmentDataPoints picks a sampling path (CreateDataPointsForSession or
 * CreateDataPointsForDelta, the latter fed by GetOffsetValues), then applies unit conversion and
 * smoothing, and CreateDataSeries wraps the resulting points for the chart. At the graph cursor,
 * GetLowHighIndex brackets the cursor X in a series and GetLegendTooltipValue interpolates and
 * formats the value; the legend and the speed overlay text both go through that path. The
 * sector-bar and cursor-in-view methods only adjust axis ranges, margins and brushes on the shared
 * graph view model.
 */
using ActiproSoftware.Windows.Media;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Commands;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.ViewModels;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Infralution.Localization.Wpf;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using Melmevo.Maths;
using Melmevo.Utilities;
using Melmevo.WPF.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Colors = System.Windows.Media.Colors;
using String = System.String;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class GraphService : ServiceBase, IGraphService, IInitializeService,
        IRecipient<AddReferenceLapMessage>,
        IRecipient<AddReferenceLapsMessage>,
        IRecipient<RemoveReferenceLapMessage>,
        IRecipient<ReplaceComparisonLapMessage>,
        IRecipient<ClearGraphDataMessage>,
        IRecipient<GraphInitialisedMessage>,
        IRecipient<ChannelChangedMessage>,
        IRecipient<ZoomLevelChangedMessage>
    {
        #region Methods

        public void UpdateSectorBarItems()
        {
            // Both axes are needed for the pixel scale and the Y-axis width, so nothing is updated
            // until the chart has built them.
            if (graphViewModel.XAxis == null || graphViewModel.YAxis == null)
            {
                return;
            }

            // Inverting the axis PixelValue gives the factor applied to every sector bar; for
            // example, a PixelValue of 0.5 gives a Scale of 2.
            double scale = 1 / graphViewModel.XAxis.PixelValue;
            foreach (ISectorBarItem sectorBarItem in graphViewModel.SectorBarItems)
            {
                sectorBarItem.Scale = scale;
            }

            // The bars are shifted left by the scaled start of the visible range, less the Y-axis
            // width, so the visible start lines up with the plot area. For example, Scale 2, range
            // Min 100 and axis width 40 give a shift of 160 and a left margin of -160.
            double marginShift = (scale * graphViewModel.XAxis.ActualRange.Min) - ((FrameworkElement)graphViewModel.YAxis).ActualWidth;
            graphViewModel.SectorBarMargin = new Thickness(-marginShift, 0, 0, 0);

            // Sector colours are reassigned by index only in whole-session mode. When there are
            // more bars than colours, ElementAtOrDefault yields the default Color value for the
            // extra bars.
            if (generalSettingsModel.SessionMode == SessionMode.All)
            {
                for (int i = 0; i < graphViewModel.SectorBarItems.Count; i++)
                {
                    graphViewModel.SectorBarItems[i].Colour = new System.Windows.Media.SolidColorBrush(graphViewModel.SectorColours.ElementAtOrDefault(i));
                }
            }
        }

        public Region GetSelectedSectorBarRegion()
        {
            // Returns the first region flagged as selected, or null when none is selected.
            return graphViewModel.GraphRegions.FirstOrDefault(graphRegion => graphRegion.IsSelected);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the legend tree for one graph: a header item for each session that has a lap,
        /// followed by one item for each of that session's series drawn on the given graph index.
        /// </summary>
        private ObservableCollection<DetailedLegendItem> BuildDetailedLegendForGraphItem(int graphIndex)
        {
            ObservableCollection<DetailedLegendItem> itemsToAdd = new ObservableCollection<DetailedLegendItem>();

            ILapModel comparisonLapModel = sessionService.GetLapModel(graphViewModel.ControllingPlayerKey);
            // Without a controlling lap no legend is built, and callers get an empty collection
            // rather than null.
            if (comparisonLapModel == null)
            {
                return itemsToAdd;
            }

            List<ISessionViewModel> comparisonSessionViewModels = sessionsViewModel.SessionViewModels.Where(x => x.HasLap).ToList();
            foreach (ISessionViewModel session in comparisonSessionViewModels)
            {
                ISessionModel model = sessionsModel.SessionModels.Find(y => y.HelperKey == session.HelperKey);

                DetailedLegendItem sessionItem = DetailedLegendItem.Create(session.DisplayName);
                itemsToAdd.Add(sessionItem);

                List<IDataSeries> sessionDataSeries = graphViewModel.GraphData.Where(x => x.LapKey == session.HelperKey && x.GraphIndex == graphIndex).ToList();
                foreach (IDataSeries dataSeries in sessionDataSeries)
                {
                    // The channel is first looked up by the series name. If that fails and the
                    // name parses as a VBoxChannel enum name, it is looked up again by that enum
                    // value. Series that match neither way get no legend entry.
                    MelmevoChannel channel = model?.GetChannel(dataSeries.SeriesName);
                    if (channel == null && Enum.TryParse(dataSeries.SeriesName, out VBoxChannel vboxChannelName))
                    {
                        channel = model?.GetChannel(vboxChannelName);
                    }

                    if (channel != null)
                    {
                        // The units suffix is added only when the channel has units, e.g. "Speed
                        // (km/h)"; otherwise the series name is followed by a trailing space only.
                        string units = string.IsNullOrEmpty(channel.Units)
                               ? string.Empty
                               : "(" + channel.Units + ")";
                        DetailedLegendItem legendItem = DetailedLegendItem.Create(dataSeries.SeriesName + " " + units, dataSeries.Color, dataSeries.SeriesKey);
                        itemsToAdd.Add(legendItem);
                    }
                }
            }

            return itemsToAdd;
        }

        public async Task SetGraphLegendForGraphCursorValue()
        {
            // A non-default elapsed time takes priority and is shown as minutes, seconds and
            // milliseconds, e.g. 83.456 s becomes "1:23.456".
            if (graphViewModel.GraphElapsedTime != default)
            {
                graphViewModel.GraphLegendText = graphViewModel.GraphElapsedTime.ToString(@"m\:ss\.fff");
            }
            else if (Math.Round(graphViewModel.GraphCursorValue) % 1.0000 == 0)
            {
                // Otherwise the cursor value is shown rounded to a whole number.
                graphViewModel.GraphLegendText = Math.Round(graphViewModel.GraphCursorValue).ToString("F0");
            }
            else
            {
                graphViewModel.GraphLegendText = Math.Round(graphViewModel.GraphCursorValue % 1, 2).ToString("F2");
            }

            // The per-channel values below are refreshed only when a controlling lap exists; the
            // header text above is always set.
            ILapModel comparisonLapModel = sessionService.GetLapModel(graphViewModel.ControllingPlayerKey);

            if (comparisonLapModel == null)
            {
                return;
            }

            for (int graphIndex = 0; graphIndex < graphViewModel.GraphLegendItems.Count; graphIndex++)
            {
                var graphLegendItem = graphViewModel.GraphLegendItems[graphIndex];
                for (int sessionIndex = 0; sessionIndex < graphLegendItem.Count; sessionIndex++)
                {
                    DetailedLegendItem sessionItem = graphLegendItem[sessionIndex];
                    // Channel entries are read from index 1 up to the session item's Counter. Each
                    // one is matched to its series through the Key that was stored when the legend
                    // was built.
                    for (int channelIndex = 1; channelIndex < sessionItem.Counter; channelIndex++)
                    {
                        DetailedLegendItem channelItem = sessionItem[channelIndex];

                        IDataSeries dataSeries = graphViewModel.GraphData.FirstOrDefault(x => x.SeriesKey == channelItem.Key);
                        if (dataSeries == null)
                        {
                            continue; // Skip this iteration
                        }

                        // Series that are empty, whose end entries are not data points, or whose
                        // bracketing entries are not data points keep their previous StringValue.
                        var (lowIndex, highIndex) = GetLowHighIndex(dataSeries.Data, graphViewModel.GraphCursorValue);
                        if (lowIndex < 0 || highIndex < 0)
                        {
                            continue; // Skip this iteration
                        }

                        IDataPoint low = dataSeries.Data[lowIndex] as IDataPoint;
                        IDataPoint high = dataSeries.Data[highIndex] as IDataPoint;
                        if (low == default || high == default)
                        {
                            continue; // Skip this iteration
                        }

                        channelItem.StringValue = GetLegendTooltipValue(dataSeries, low, high, lowIndex, highIndex, graphViewModel.GraphCursorValue);
                    }

                    // The header brush is set to red when none of the session's entries shows
                    // "---". Otherwise the header gets the session colour at the same index, or
                    // the default Color when there are fewer colours than sessions.
                    if (sessionItem.FirstOrDefault(x => x.StringValue == "---") is null)
                    {
                        sessionItem.SeriesBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    }
                    else
                    {
                        sessionItem.SeriesBrush = new System.Windows.Media.SolidColorBrush(graphViewModel.SessionColors.ElementAtOrDefault(sessionIndex));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the value of a series at cursorValue from its two bracketing points and formats it
        /// with the series' unit format string.
        /// </summary>
        private string GetLegendTooltipValue(IDataSeries dataSeries, IDataPoint low, IDataPoint high, int lowIndex, int highIndex, double cursorValue)
        {
            // ChannelUnits holds a composite format string for each series key; a series with no
            // entry yields null rather than text.
            if (!graphViewModel.ChannelUnits.TryGetValue(dataSeries.SeriesKey, out string unit))
            {
                return null;
            }

            // Equal indices mean the cursor lies at or beyond one end of the series, so that end
            // point's Y is used as is. Otherwise the value is interpolated between the two
            // bracketing points at the cursor X.
            double value = lowIndex == highIndex ? low.Y : Interpolators.GetInterpolatedValue(low, high, cursorValue);
            if (string.Equals(dataSeries.YAxisName, "UTC time"))
            {
                // UTC time values are formatted as TimeSeconds in the UI culture, and an infinite
                // interpolated value is shown as "---".
                return double.IsInfinity(value) ? "---" : string.Format(CultureManager.UICulture, unit, new TimeSeconds(value).ToString(CultureManager.UICulture));
            }

            // Latitude and longitude are matched by their localised channel names. They are
            // formatted in the invariant culture and ignore the unit format string.
            if (string.Equals(dataSeries.SeriesName, LocalizationService.Instance["ChannelName_Latitude"]))
            {
                return new LatitudeMinutes(value).ToString(CultureInfo.InvariantCulture);
            }
            else if (string.Equals(dataSeries.SeriesName, LocalizationService.Instance["ChannelName_Longitude"]))
            {
                return new LongitudeMinutes(value).ToString(CultureInfo.InvariantCulture);
            }
            return String.Format(CultureManager.UICulture, unit, value);
        }

        /// <summary>
        /// Gets the text to display on a video overlay for the current graph state (speed only for now).
        /// </summary>
        public string GetSpeedOverlayText(string lapKey, decimal elapsedSeconds)
        {
            try
            {
                // The elapsed time is mapped onto the reference lap's X axis, so without a
                // reference lap there is no cursor position and null is returned.
                var refLap = sessionService.GetLapModel(graphViewModel.ReferenceLapKey);
                if (refLap == null)
                {
                    return null;
                }

                // In whole-session mode the conversion is forced to time mode; otherwise null is
                // passed for the graph mode.
                var graphMode = generalSettingsModel.SessionMode == SessionMode.All ? (GraphMode?)GraphMode.Time : null;
                var cursorValue = graphViewModel.ElapsedTimeToCursorValue(refLap, elapsedSeconds, graphMode);

                // The speed series is found by a substring match: its key must contain both lapKey
                // and the Speed channel name. The first match wins.
                var speedDataSeries = graphViewModel.GraphData.FirstOrDefault(x => x.SeriesKey.Contains(lapKey) && x.SeriesKey.Contains(VBoxChannel.Speed.ToString()));
                if (speedDataSeries == null)
                {
                    return null;
                }

                // The extra upper-bound checks mean any index outside the series also gives null
                // instead of an exception.
                var (lowIndex, highIndex) = GetLowHighIndex(speedDataSeries.Data, cursorValue);
                if (lowIndex < 0 || highIndex < 0 || lowIndex >= speedDataSeries.Data.Count || highIndex >= speedDataSeries.Data.Count)
                {
                    return null;
                }

                if (speedDataSeries.Data[lowIndex] is not IDataPoint low || speedDataSeries.Data[highIndex] is not IDataPoint high)
                {
                    return null;
                }

                var result = GetLegendTooltipValue(speedDataSeries, low, high, lowIndex, highIndex, cursorValue);
                return result;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as no overlay text, so the caller never sees
                // an exception from this method.
                RLLogger.GetLogger().LogException(ex, false);
                return null;
            }
        }

        /// <summary>
        /// Keeps the cursor visible by moving the X-axis window. It needs both axes and at least
        /// one series with one or more points, because it reads the last point of GraphData[0]
        /// directly.
        /// </summary>
        public async Task EnsureCursorInView()
        {
            // limitX is the visible maximum less the Y-axis width scaled by the pan limit's
            // minimum. When this reaches the last data X, or the visible maximum reaches the
            // configured upper bound, the window is pinned to the end of the data.
            double limitX = graphViewModel.XAxis.ActualRange.Max - (((FrameworkElement)graphViewModel.YAxis).ActualWidth * graphViewModel.XAxis.Limits.Pan.Minimum);
            double upperbound = Math.Max(graphViewModel.InitialConfiguration.XAxisRange.Start, graphViewModel.InitialConfiguration.XAxisRange.End);
            // The configured X range may be stored reversed, so Min and Max recover its true
            // bounds.
            double lowerbound = Math.Min(graphViewModel.InitialConfiguration.XAxisRange.Start, graphViewModel.InitialConfiguration.XAxisRange.End);
            double lastX = ((IDataPoint)graphViewModel.GraphData[0].Data[^1]).X;
            if (limitX >= lastX || graphViewModel.XAxis.ActualRange.Max >= upperbound)
            {
                // The window keeps its length and ends at the last data X or the upper bound,
                // whichever is smaller, but never starts below the lower bound. For example,
                // bounds 0 to 120, last X 100 and length 30 give a range of 70 to 100.
                double minimum = Math.Min(upperbound - graphViewModel.XAxis.ActualLength, lastX - graphViewModel.XAxis.ActualLength);
                graphViewModel.XAxis.ActualRange = new Range<double>(Math.Max(lowerbound, minimum), Math.Min(upperbound, lastX));
            }
            else
            {
                // Otherwise the whole window is moved 5 units toward smaller X, keeping its
                // length.
                graphViewModel.XAxis.ActualRange = new Range<double>(graphViewModel.XAxis.ActualRange.Start - 5, graphViewModel.XAxis.ActualRange.End - 5);
            }
        }

        private ILapModel AddAdjacentLapIfRequired(string dataSeriesKey)
        {
            // The "PlaceholderDataSeries" key has no lap behind it, so null is returned.
            if (String.Equals(dataSeriesKey, "PlaceholderDataSeries"))
            {
                return null;
            }

            // The last index of "|" is the end of the ILapModel key
            int lastSeparatorIndex = dataSeriesKey.LastIndexOf('|');
            // Series keys are expected to contain at least one '|'. Everything before the last one
            // is the lap key; for example, "A|B|Speed" gives "A|B". Null is returned when no
            // loaded lap has that key.
            string lapKey = dataSeriesKey.Substring(0, lastSeparatorIndex);
            return graphViewModel.LapModels.FirstOrDefault(x => x.HelperKey == lapKey);
        }

        private static DataSeries<DataPoint> CreateDataSeries(List<DataPoint> channelDataPoints, string legend, string yAxisName, string xAxisName, int index,
                                                               System.Windows.Media.Color colour, string seriesKey, AxisMode xAxisMode, Range<double> yAxisRange, bool sharp)
        {
            // Only the speed channel gets its displayed Y range fixed to yAxisRange. Every other
            // series keeps a default displayed range, with yAxisRange used only as its
            // DefaultRangeY.
            bool isSpeedChannel = string.Equals(yAxisName, VBoxChannel.Speed.ToString());
            DataSeries<DataPoint> dataSeries = new DataSeries<DataPoint>(channelDataPoints)
            {
                XAxisName = xAxisName,
                XAxisMode = xAxisMode,
                Color = colour,
                IsHiddenFromLegend = false,
                LegendText = legend,

                YAxisName = yAxisName,
                YAxisDock = Dock.Left,
                YAxisLabelMode = LabelMode.MinAndMax,
                YAxisMode = AxisMode.Automatic,
                SeriesKey = seriesKey,

                GraphIndex = index,
                DefaultRangeY = yAxisRange,
                DisplayedRangeY = isSpeedChannel ? yAxisRange : default,
                DisplayedRangeX = default,
                SeriesName = yAxisName,
                Sharp = sharp,
            };

            return dataSeries;
        }

        /// <summary>
        /// Produces the points plotted for one channel of one lap, together with the channel after
        /// unit conversion. The branch order below decides how samples are gathered and how each
        /// value is given its X coordinate.
        /// </summary>
        public (MelmevoChannel channel, List<DataPoint> dataPoints) GenerateAlignmentDataPoints(ILapModel iLapModel,
                                                                                                  MelmevoChannel melmevoChannel, List<double> axisChannel, GraphMode graphMode, bool isReferenceLap, ChannelTypes channelType = ChannelTypes.Standard)
        {
            List<double> channelData;
            List<double> refIndices = null;
            List<int> compareIndices = null;

            // The Delta channel has special processing - it needs the reference lap's ElapsedTime for true comparison.
            string deltaChannelName = LocalizationService.Instance["ChannelName_Delta"] ?? Properties.Resources.ChannelName_Delta;
            bool isDeltaChannel = string.Equals(melmevoChannel.Name, deltaChannelName);

            // Whole sessions, reference laps and time-mode comparisons use the raw samples in
            // order. The delta channel and comparison laps in distance or position mode go through
            // alignment. Only the distance mode reads the sample one step ahead (applyReadOffset).
            if (iLapModel.IsWholeSession())
            {
                channelData = CreateDataPointsForSession(iLapModel, melmevoChannel);
            }
            else if (isDeltaChannel)
            {
                (channelData, refIndices, compareIndices) = CreateDataPointsForDelta(iLapModel, melmevoChannel, axisChannel, skipStartEnd: false, applyReadOffset: false);
            }
            else if (isReferenceLap)
            {
                channelData = CreateDataPointsForSession(iLapModel, melmevoChannel);
            }
            else if (graphMode == GraphMode.Time)
            {
                channelData = CreateDataPointsForSession(iLapModel, melmevoChannel);
            }
            else if (graphMode == GraphMode.Distance)
            {
                (channelData, refIndices, compareIndices) = CreateDataPointsForDelta(iLapModel, melmevoChannel, axisChannel, skipStartEnd: true, applyReadOffset: true);
            }
            else
            {
                (channelData, refIndices, compareIndices) = CreateDataPointsForDelta(iLapModel, melmevoChannel, axisChannel, skipStartEnd: true, applyReadOffset: false);
            }

            // Cumulative channels start from zero.
            if (melmevoChannel.IsCumulativeChannel())
            {
                // Each later value has the original first value subtracted before the first is
                // zeroed, so [5, 7, 10] becomes [0, 2, 5]. Zeroing index 0 first would leave the
                // later values unchanged.
                for (int i = 1; i < channelData.Count; i++)
                {
                    channelData[i] = channelData[i] - channelData[0];
                }
                channelData[0] = 0.0;
            }

            bool isMathChannel = channelType == ChannelTypes.Maths;
            (MelmevoChannel convertedChannel, channelData) = UnitConversion.ConvertChannel(channelData, melmevoChannel, isMathChannel);

            // Only smooth accelerations.
            if (melmevoChannel.IsAccelerationChannel())
            {
                // Smoothing runs after unit conversion, so the window acts on converted values.
                // The smoothing setting is truncated to an int to give the window size.
                channelData = Melmevo.Core.Maths.WindowSmooth(channelData, (int)generalSettingsModel.AccelerationSmoothing);
            }

            List<DataPoint> dataPoints;
            if (graphMode == GraphMode.Position)
            {
                // In position mode each value's X is the axis value at its alignment position,
                // truncated to an int index. Values beyond the recorded positions fall back to
                // their own index. Without alignment data, X is simply the sample index.
                dataPoints = refIndices != null
                    ? channelData.Select((channelValue, i) =>
                    {
                        int refIdx = i < refIndices.Count ? (int)refIndices[i] : i;
                        return new DataPoint(axisChannel[refIdx], channelValue);
                    }).ToList()
                    : channelData.Select((channelValue, i) => new DataPoint(i, channelValue)).ToList();
            }
            else if (graphMode == GraphMode.Distance && refIndices != null)
            {
                // In distance mode the distance channel is replaced by the distance travelled
                // since the first axis value, taken at the compared sample. For example, axis
                // values of 1200 at the start and 1450 at the sample give a Y of 250. Its X stays
                // the reference position.
                double axisOffset = axisChannel.Count > 0 ? axisChannel[0] : 0.0;
                string distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? Properties.Resources.ChannelName_Distance;
                bool isDistanceChannel = string.Equals(melmevoChannel.Name, distanceChannelName);
                dataPoints = channelData.Select((channelValue, i) =>
                {
                    int refIdx = i < refIndices.Count ? (int)refIndices[i] : i;
                    int cmpIdx = i < compareIndices.Count ? compareIndices[i] : i;
                    if (isDistanceChannel)
                    {
                        double lapWindowDistance = axisChannel[cmpIdx] - axisOffset;
                        return new DataPoint(axisChannel[refIdx], lapWindowDistance);
                    }
                    return new DataPoint(axisChannel[refIdx], channelValue);
                }).ToList();
            }
            else if (graphMode == GraphMode.Distance)
            {
                // This branch is reached only when no alignment indices were produced, so each
                // value pairs with the axis value at the same index.
                dataPoints = channelData.Select((channelValue, i) => new DataPoint(axisChannel[i], channelValue)).ToList();
            }
            else if (graphMode == GraphMode.Time && !isReferenceLap && !iLapModel.IsWholeSession())
            {
                // Comparison laps in time mode are shifted so that their first point sits at X =
                // 0. For example, axis values 12.3 and 12.4 become 0 and 0.1.
                double axisOffset = axisChannel.Count > 0 ? axisChannel[0] : 0.0;
                dataPoints = channelData.Select((channelValue, i) => new DataPoint(axisChannel[i] - axisOffset, channelValue)).ToList();
            }
            else
            {
                dataPoints = channelData.Select((channelValue, i) => new DataPoint(axisChannel[i], channelValue)).ToList();
            }

            // Whole session graphs get a leading point with the first Y value covering the pre-data area.
            if (iLapModel.IsWholeSession() && graphViewModel.PreDataDurationSeconds > 0 && dataPoints.Count > 0)
            {
                double firstY = dataPoints[0].Y;
                double preDuration = graphViewModel.PreDataDurationSeconds;
                dataPoints.Insert(0, new DataPoint(-preDuration, firstY));
            }

            return (convertedChannel, dataPoints);
        }

        /// <summary>
        /// Creates data points for a session. that is, non-Delta channels.
        /// </summary>
        internal static List<double> CreateDataPointsForSession(ILapModel iLapModel, MelmevoChannel melmevoChannel)
        {
            // Returns one value per sample, in sample order, with no alignment, trimming or
            // conversion.
            return iLapModel.SampleModels.Select(sample => sample.GetChannelValue(melmevoChannel)).ToList();
        }

        /// <summary>
        /// Creates data points for the reference lap, and the comparable laps.
        /// Reference laps are expected to start at alignment and end when elapsed is at its maximum value
        /// Comparable laps are expected to start at alignment and end at the time the "current" reference lap has ended.
        /// </summary>
        private static (List<double> channelDataList, List<double> refIndices, List<int> compareIndices) CreateDataPointsForDelta(ILapModel iLapModel, MelmevoChannel melmevoChannel, List<double> axisChannel, bool skipStartEnd = false, bool applyReadOffset = false)
        {
            // If a valid value is outside of both sample models, need to interpolate from ElapsedTime based on the value
            // from the latest sample model, to the provided AlignmentSample's value.
            (double startElapsed, double endElapsed, bool addStartElapsed, bool addEndElapsed) = GetOffsetValues(iLapModel, melmevoChannel, axisChannel);

            // GetOffsetValues has already run at this point and may have extended axisChannel by
            // one step. Skipping the start and end points only drops the extra values; it does not
            // undo that extension.
            if (skipStartEnd)
            {
                addStartElapsed = false;
                addEndElapsed = false;
            }

            List<double> channelDataList = new List<double>();
            List<double> alignmentChannelDataList = new List<double>();
            List<int> compareIndicesList = new List<int>();

            string deltaChannelName = LocalizationService.Instance["ChannelName_Delta"] ?? Properties.Resources.ChannelName_Delta;
            bool isDeltaChannel = string.Equals(melmevoChannel.Name, deltaChannelName);

            List<double> elapsedChannel = null;
            List<double> deltaLapModels = null;
            double refElapsedStart = 0.0;
            double deltaElapsedStart = 0.0;
            double initialDelta = 0.0;
            bool isFirstDelta = true;
            double deltaMaxPosition = double.MaxValue;
            if (isDeltaChannel)
            {
                // For the delta channel the reference lap is fetched from the session service. Its
                // last three sample positions are excluded through deltaMaxPosition. Without a
                // reference lap the stored DeltaChannel values are used further down.
                elapsedChannel = iLapModel.GetElapsedSamples();
                refElapsedStart = elapsedChannel.Count > 0 ? elapsedChannel[0] : 0.0;
                var reference = CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<ISessionService>()
                    .GetReferenceLapModelAndViewModel().Item1;
                if (reference != null)
                {
                    deltaLapModels = reference.GetElapsedSamples();
                    deltaElapsedStart = deltaLapModels.Count > 0 ? deltaLapModels[0] : 0.0;
                    deltaMaxPosition = reference.SampleModels.Count - 3;
                }
            }

            // Add the alignment line start point only when the lap doesn't start exactly on the alignment line.
            if (addStartElapsed && !isDeltaChannel)
            {
                // The interpolated start value is placed at alignment position 0 and compare index
                // 0, ahead of every sampled entry.
                channelDataList.Add(startElapsed);
                alignmentChannelDataList.Add(0.0);
                compareIndicesList.Add(0);
            }

            // Track last added alignment position to skip positions that go backwards.
            double lastAlignPos = double.MinValue;

            for (var i = 0; i < iLapModel.AlignmentChannel.Count; i++)
            {
                double alignPos = iLapModel.AlignmentChannel[i];
                // Positions that are negative, NaN or lower than the last kept position are
                // skipped, so the alignment positions in the output never decrease. The zero delta
                // entries below do not update lastAlignPos.
                if (alignPos < lastAlignPos || alignPos < 0 || double.IsNaN(alignPos))
                {
                    continue;
                }

                // For Delta, only generate values up to where the reference's own samples end.
                if (isDeltaChannel && alignPos >= deltaMaxPosition)
                {
                    break;
                }

                // The first two delta entries are fixed at zero so that the delta trace starts
                // flat at the origin.
                if (isDeltaChannel && i < 2)
                {
                    // Initial Delta entries with zero values
                    channelDataList.Add(0.0);
                    alignmentChannelDataList.Add(alignPos);
                    compareIndicesList.Add(i);
                    continue;
                }

                // Alignment positions without a matching sample are dropped, so all three output
                // lists stay the same length.
                if (i >= iLapModel.SampleModels.Count)
                {
                    continue;
                }

                double channelData;
                if (isDeltaChannel && elapsedChannel != null && deltaLapModels != null)
                {
                    // Delta time: elapsed time of this lap compared to the reference lap's elapsed time at the same position,
                    // relative to the first delta value.
                    double refElapsed = i < elapsedChannel.Count ? elapsedChannel[i] - refElapsedStart : 0.0;
                    double cmpPosition = iLapModel.AlignmentChannel[i];
                    double refCumDeltaAtPos = Interpolators.InterpolateElapsedTime(deltaLapModels, cmpPosition, deltaElapsedStart);
                    // The delta is this lap's elapsed time since its own start, minus the
                    // reference's elapsed time interpolated at the same alignment position. It is
                    // then offset by the first delta so that the trace starts at zero. For
                    // example, 10.0 minus 9.6 gives 0.4, and with a first delta of 0.1 the plotted
                    // value is 0.3.
                    double delta = refElapsed - refCumDeltaAtPos;
                    if (isFirstDelta)
                    {
                        initialDelta = delta;
                        isFirstDelta = false;
                    }
                    channelData = delta - initialDelta;
                }
                else if (isDeltaChannel && i < iLapModel.DeltaChannel.Count)
                {
                    channelData = iLapModel.DeltaChannel[i];
                }
                else
                {
                    // With the read offset, the sample one step ahead is read, clamped to the last
                    // sample, so the final position reuses the last sample.
                    int read = applyReadOffset ? Math.Min(i + 1, iLapModel.SampleModels.Count - 1) : i;
                    channelData = iLapModel.SampleModels[read].GetChannelValue(melmevoChannel);
                }

                // NaN and infinite values are plotted as zero so that the series never holds
                // non-finite Y values.
                if (double.IsFinite(channelData) == false)
                {
                    channelData = 0.0;
                }

                channelDataList.Add(channelData);
                alignmentChannelDataList.Add(iLapModel.AlignmentChannel[i]);
                compareIndicesList.Add(i);
                lastAlignPos = alignPos;
            }

            if (iLapModel.IsUnfinishedLap)
            {
                // Trim the data where there's zero values at the end, typically just incomplete laps.
                var lastNonZeroChannelIndex = channelDataList.Count - 1;
                // The loop scans back from the end over zero values. All three lists are then cut
                // to the same length, and never to fewer than one entry.
                while (lastNonZeroChannelIndex >= 0 && channelDataList[lastNonZeroChannelIndex] == 0.0)
                {
                    lastNonZeroChannelIndex--;
                }
                lastNonZeroChannelIndex++;

                int lastIndex = Math.Max(1, lastNonZeroChannelIndex);
                channelDataList = channelDataList.Slice(0, lastIndex);
                alignmentChannelDataList = alignmentChannelDataList.Slice(0, lastIndex);
                compareIndicesList = compareIndicesList.Slice(0, lastIndex);
            }
            else if (channelDataList.Count > 0 && !isDeltaChannel)
            {
                // Add the final timing point as the end element only when the lap ends before the end alignment sample
                // and the last value is not zero; otherwise replace the last value with it.
                if (addEndElapsed && Melmevo.Core.Maths.Compare(channelDataList[channelDataList.Count - 1], 0d, 0.00000000001) != Melmevo.Core.ValueIs.Equal)
                {
                    channelDataList.Add(endElapsed);
                    alignmentChannelDataList.Add(alignmentChannelDataList.Count > 0 ? alignmentChannelDataList[^1] + 1 : 0);
                    compareIndicesList.Add(compareIndicesList.Count > 0 ? compareIndicesList[^1] + 1 : 0);
                }
                else
                {
                    channelDataList[channelDataList.Count - 1] = endElapsed;
                }
            }

            return (channelDataList, alignmentChannelDataList, compareIndicesList);
        }

        /// <summary>
        /// Interpolates the channel's value at the lap's StartElapsed and EndElapsed times. It also
        /// reports whether those times fall outside the lap's own samples. Both SampleModels and
        /// AlignmentSampleModels must hold at least two entries.
        /// </summary>
        private static (double startElapsed, double endElapsed, bool addStartElapsed, bool addEndElapsed) GetOffsetValues(ILapModel iLapModel, MelmevoChannel melmevoChannel, List<double> axisChannel)
        {
            // Calculate start and end elapsed time and if start and end time elapsed has exceeded the overall sample rate.
            // Assume same length list for Elapsed Time and Reference channels.

            string elapsedTimeName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? Properties.Resources.ChannelName_ElapsedTime;
            double comparisonElapsedTimeFirst = iLapModel.SampleModels[0].GetChannelValue(elapsedTimeName);
            double comparisonElapsedTimeSecond = iLapModel.AlignmentSampleModels[1].GetChannelValue(elapsedTimeName);
            // A positive difference means the first sample was taken after the lap's start time.
            // For example, a start time of 100.00 and a first sample at 100.04 give 0.04, which
            // turns on addStartElapsed.
            double comparisonElapsedTimeDifference = comparisonElapsedTimeFirst - iLapModel.StartElapsed;

            double lapValueStart = iLapModel.SampleModels[0].GetChannelValue(melmevoChannel);
            double secondLapValue = iLapModel.AlignmentSampleModels[1].GetChannelValue(melmevoChannel);
            // A NaN in the second alignment sample is replaced by the first value, so the start
            // interpolation gets a usable value instead of NaN.
            if (double.IsNaN(secondLapValue))
            {
                secondLapValue = lapValueStart;
            }
            // The start value is interpolated for StartElapsed between the second alignment sample
            // and the first lap sample.
            var startElapsed = Interpolators.Lerp(iLapModel.StartElapsed, comparisonElapsedTimeSecond, secondLapValue, comparisonElapsedTimeFirst, lapValueStart);

            var lastSample = iLapModel.SampleModels[^1].GetChannelValue(elapsedTimeName);
            var comparisonElapsedTimeDifferenceEnd = iLapModel.EndElapsed - lastSample;
            var lapEndCrossedReferenceSample = comparisonElapsedTimeDifferenceEnd < 0;
            // When the lap's end time is later than its last sample, axisChannel gains one more
            // entry, one unit past its last value. This leaves room for the extra end point. The
            // caller's list is changed in place.
            if (comparisonElapsedTimeDifferenceEnd > 0)
            {
                axisChannel.Add(axisChannel[^1] + 1);
            }

            // If the last sample lies past EndElapsed, the end value is interpolated between the
            // last two lap samples. Otherwise it is interpolated between the last lap sample and
            // the second-last alignment sample.
            var lapEndIndex = lapEndCrossedReferenceSample ? ^2 : ^1;
            var lapValue = iLapModel.SampleModels[lapEndIndex].GetChannelValue(melmevoChannel);

            var secondLastLapValue = lapEndCrossedReferenceSample
                ? iLapModel.SampleModels[^1].GetChannelValue(melmevoChannel)
                : iLapModel.AlignmentSampleModels[^2].GetChannelValue(melmevoChannel);

            var secondLastElapsed = lapEndCrossedReferenceSample
                ? lastSample
                : iLapModel.AlignmentSampleModels[^2].GetChannelValue(elapsedTimeName);

            var penultimateElapsed = lapEndCrossedReferenceSample
                ? iLapModel.SampleModels[^2].GetChannelValue(elapsedTimeName)
                : lastSample;

            var endElapsed = Interpolators.Lerp(iLapModel.EndElapsed, penultimateElapsed, lapValue, secondLastElapsed, secondLastLapValue);

            // Non-finite interpolation results, such as those from two samples with equal times,
            // become zero rather than NaN.
            if (double.IsFinite(startElapsed) == false)
            {
                startElapsed = 0.0;
            }

            if (double.IsFinite(endElapsed) == false)
            {
                endElapsed = 0.0;
            }

            return (startElapsed, endElapsed, comparisonElapsedTimeDifference > 0, comparisonElapsedTimeDifferenceEnd > 0);
        }

        /// <summary>
        /// Binary search for the two adjacent points that bracket targetX. The data must be ordered
        /// by ascending X. A target at or beyond either end returns that end index twice, and (-1,
        /// -1) means the series is empty or its ends are not data points.
        /// </summary>
        private static (int lowIndex, int highIndex) GetLowHighIndex(System.Collections.IList data, double targetX)
        {
            if (data.Count == 0) return (-1, -1);
            if (data[0] is not IDataPoint first || data[data.Count - 1] is not IDataPoint last) return (-1, -1);

            if (targetX <= first.X) return (0, 0);
            if (targetX >= last.X) return (data.Count - 1, data.Count - 1);

            int lo = 0, hi = data.Count - 1;
            // The search keeps data[lo].X <= targetX while narrowing the range. For X values [0,
            // 1, 2, 3] and target 1.5, it moves lo to 1, then hi to 2, and returns (1, 2).
            while (lo < hi - 1)
            {
                int mid = (lo + hi) / 2;
                if (data[mid] is IDataPoint pt && pt.X <= targetX) lo = mid;
                else hi = mid;
            }
            return (lo, hi);
        }

        #endregion
    }
}
