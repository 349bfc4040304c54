// Members of IGraphService that GraphService.Core.cs lacks, joined from GraphService.cs and GraphService.3.cs
// (the other copies of this class, left out of the build) with their fields renamed to the ones of GraphService.Core.cs.
using System.Windows;
using System.Windows.Threading;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Infralution.Localization.Wpf;
using Melmevo.Charts;
using Melmevo.DataSource;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Services
{
    public partial class GraphService
    {
        private (double CursorValue, GraphMode GraphMode, (double Lat, double Lon)? Gps)? cursorAnchorAcrossReferenceChange;

        public void UpdateChannelMetadataName(MelmevoChannel melmevoChannel, ChannelTypes channelType, string newName)
        {
            // Keys are value tuples, so FirstOrDefault yields a tuple with a null channel and the
            // default type when nothing matches. That case returns with no change.
            var key = _iGraphViewModel.ChannelMetadata.Keys.FirstOrDefault(update => string.Equals(update.Channel.Name, melmevoChannel.Name) && update.Type == channelType);
            if (key.Channel is null && key.Type == default)
                return;
            if (!_iGraphViewModel.ChannelMetadata.TryGetValue(key, out var metadata))
                return;
            // Both names are overwritten, so a display name set earlier is replaced as well.
            metadata.DefaultName = newName;
            metadata.DisplayName = newName;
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
                var refLap = _iSessionService.GetLapModel(_iGraphViewModel.ReferenceLapKey);
                if (refLap == null)
                {
                    return null;
                }

                var graphMode = _iGeneralSettingsModel.SessionMode == SessionMode.All ? (GraphMode?)GraphMode.Time : null;
                var cursorValue = _iGraphViewModel.ElapsedTimeToCursorValue(refLap, elapsedSeconds, graphMode);

                // The speed series is found by a substring match: its key must contain both lapKey
                // and the Speed channel name. The first match wins.
                var speedDataSeries = _iGraphViewModel.GraphData.FirstOrDefault(x => x.SeriesKey.Contains(lapKey) && x.SeriesKey.Contains(VBoxChannel.Speed.ToString()));
                if (speedDataSeries == null || !_iGraphViewModel.ChannelUnits.TryGetValue(speedDataSeries.SeriesKey, out var unit))
                {
                    return null;
                }

                var (lowIndex, highIndex) = IndexSearch(speedDataSeries.Data, cursorValue);
                if (lowIndex < 0 || highIndex < 0 || lowIndex >= speedDataSeries.Data.Count || highIndex >= speedDataSeries.Data.Count)
                {
                    return null;
                }

                if (speedDataSeries.Data[lowIndex] is not IDataPoint low || speedDataSeries.Data[highIndex] is not IDataPoint high)
                {
                    return null;
                }

                // Equal indices mean the cursor lies at or beyond one end of the series, so that
                // end point's Y is used as is.
                double value = lowIndex == highIndex ? low.Y : Interpolators.GetInterpolatedValue(low, high, cursorValue);
                return string.Format(CultureManager.UICulture, unit, value);
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
                return null;
            }
        }

        public void BeginPreserveCursorAcrossReferenceChange()
        {
            // Nothing is anchored in whole-session mode, without a reference lap, or with the cursor
            // at or below zero.
            if (_iGeneralSettingsModel.SessionMode == SessionMode.All
                || string.IsNullOrEmpty(_iGraphViewModel.ReferenceLapKey)
                || _iGraphViewModel.CursorValue <= 0)
            {
                cursorAnchorAcrossReferenceChange = null;
                return;
            }

            // Must be called while ReferenceLapKey still names the old lap, because the GPS spot is
            // read from that lap.
            var graphMode = _iGraphViewModel.GraphMode;
            var cursorValue = _iGraphViewModel.CursorValue;
            (double Lat, double Lon)? gps = null;
            // In time mode the raw cursor value is kept and restored unchanged.
            if (graphMode != GraphMode.Time)
            {
                var oldReference = _iSessionService.GetLapModel(_iGraphViewModel.ReferenceLapKey);
                if (oldReference?.SampleModels is { Count: > 0 })
                    gps = CaptureGpsPosition(oldReference, graphMode, cursorValue);
            }

            cursorAnchorAcrossReferenceChange = (cursorValue, graphMode, gps);
        }

        public void RestorePreservedCursorAcrossReferenceChange()
        {
            // The anchor is read and cleared before any check, so a second call does nothing.
            var pending = cursorAnchorAcrossReferenceChange;
            cursorAnchorAcrossReferenceChange = null;
            if (pending == null)
                return;

            // Uses the current reference key, so call this after the new reference is stored.
            var newReference = _iSessionService.GetLapModel(_iGraphViewModel.ReferenceLapKey);
            if (newReference == null)
                return;

            var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
            var restored = RestoreCursorToGpsPosition(pending.Value.GraphMode, pending.Value.Gps, newReference, pending.Value.CursorValue, elapsedTimeChannel);

            _ = InvokeOnUiThreadAsync(() => _iGraphViewModel.CursorValue = restored);
        }

        /// <summary>
        /// Queues the X axis cursor value update at ContextIdle, after pending layout and input work.
        /// It returns without waiting and does nothing when there is no Application.
        /// </summary>
        public void EnsureXAxisValueDisplayed()
            => Application.Current?.Dispatcher.InvokeAsync(UpdateXAxisUnits, DispatcherPriority.ContextIdle);

        private void UpdateXAxisUnits()
        {
            // Update to user display units; a NaN cursor value leaves the axis's displayed cursor as it was.
            if (_iGraphViewModel.XAxis != null && !double.IsNaN(_iGraphViewModel.CursorValue))
            {
                _iGraphViewModel.XAxis.CursorValueToDisplay = _iGraphViewModel.CursorValue;
            }
        }

        private static double RestoreCursorToGpsPosition(GraphMode graphMode, (double Lat, double Lon)? gps,
            ILapModel newReferenceLap, double cursorValue, string elapsedTimeChannel)
        {
            if (graphMode == GraphMode.Time)
                return cursorValue;
            if (gps == null || newReferenceLap.SampleModels.Count == 0)
                return cursorValue;

            // The new cursor is the graph value of the new lap's sample nearest the captured spot.
            var index = ClosestSampleIndex(newReferenceLap, gps.Value.Lat, gps.Value.Lon);
            return GetGraphValueAtIndex(newReferenceLap, graphMode, index, elapsedTimeChannel);
        }

        /// <summary>GPS lat/lon (decimal minutes) at the cursor position under <paramref name="graphMode"/>.</summary>
        private static (double Lat, double Lon)? CaptureGpsPosition(ILapModel iLapModel, GraphMode graphMode, double cursorValue)
        {
            if (iLapModel.SampleModels.Count == 0)
                return null;
            var index = graphMode == GraphMode.Time
                ? (int)Math.Round(iLapModel.FindPositionAtTime(cursorValue))
                : (int)Math.Round(cursorValue);
            index = Math.Clamp(index, 0, iLapModel.SampleModels.Count - 1);
            var sample = iLapModel.SampleModels[index];
            return (sample.GetChannelValue(VBoxChannel.Latitude), sample.GetChannelValue(VBoxChannel.Longitude));
        }

        /// <summary>
        /// Nearest sample by GPS position (lat/lon decimal minutes). Longitude is scaled by cos(lat) so a
        /// minute of longitude counts as the same distance as a minute of latitude.
        /// </summary>
        private static int ClosestSampleIndex(ILapModel iLapModel, double latMinutes, double lonMinutes)
        {
            var lonScale = Math.Cos(latMinutes * Math.PI / (180.0 * 60.0));
            var bestIndex = 0;
            var bestDistanceSquared = double.MaxValue;
            for (var index = 0; index < iLapModel.SampleModels.Count; index++)
            {
                var sample = iLapModel.SampleModels[index];
                var deltaLat = sample.GetChannelValue(VBoxChannel.Latitude) - latMinutes;
                var deltaLon = (sample.GetChannelValue(VBoxChannel.Longitude) - lonMinutes) * lonScale;
                var distanceSquared = (deltaLat * deltaLat) + (deltaLon * deltaLon);
                if (distanceSquared >= bestDistanceSquared)
                    continue;
                bestDistanceSquared = distanceSquared;
                bestIndex = index;
            }
            return bestIndex;
        }

        /// <summary>
        /// Turns a sample position into an x-axis value. In Time mode it is the difference in the
        /// elapsed-time channel from the lap's first sample; in every other mode it is the clamped
        /// index itself.
        /// </summary>
        private static double GetGraphValueAtIndex(ILapModel iLapModel, GraphMode graphMode, int sampleIndex, string elapsedTimeChannel)
        {
            if (iLapModel.SampleModels.Count == 0)
            {
                return 0.0;
            }

            sampleIndex = Math.Clamp(sampleIndex, 0, iLapModel.SampleModels.Count - 1);
            ISampleModel iSample = iLapModel.SampleModels[sampleIndex];
            ISampleModel firstSample = iLapModel.SampleModels[0];
            return graphMode == GraphMode.Time
                ? iSample.GetChannelValue(elapsedTimeChannel) - firstSample.GetChannelValue(elapsedTimeChannel)
                : sampleIndex;
        }
    }
}
