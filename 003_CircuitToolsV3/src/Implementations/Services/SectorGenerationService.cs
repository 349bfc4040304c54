/*
 * Places sector split gates on a recorded lap, or returns the session's user-defined sectors.
 * Equal mode steps through cumulative distance. The two speed modes scan GPS speed for local
 * peaks, or for alternating peaks and troughs, and keep only those that CheckForMinMax confirms
 * are extreme across a five-unit elapsed-time window on each side. Each chosen point becomes a
 * gate through UpdateEarlierSplits, which builds a SplitPoint from two sample positions and
 * appends it to the list being returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Services
{
    public class SectorGenerationService : ServiceBase, ISectorGenerationService
    {
        /// <summary>
        /// Unrecognised modes fall through to an empty list. Only Equal mode uses sectorCount, and
        /// every computed mode uses gateWidthMetres.
        /// </summary>
        public List<SplitPoint> GenerateSectors(ILapModel iLapModel, SectorGenerationMode sectorGenerationMode, double gateWidthMetres, int sectorCount)
        {
            var tempList = new List<SplitPoint>();
            return sectorGenerationMode switch
            {
                SectorGenerationMode.Equal => GenerateEqualSectors(iLapModel, sectorCount, gateWidthMetres),
                SectorGenerationMode.MaxSpeed => GenerateSplitPerMaxOrMinSpeed(iLapModel: iLapModel, gateWidthMetres: gateWidthMetres),
                SectorGenerationMode.AccelDecel => GenerateSplitPerAccelDecel(iLapModel: iLapModel, gateWidthMetres: gateWidthMetres),
                SectorGenerationMode.UserDefined => GenerateUserDefinedSectors(),
                _ => tempList,
            };
        }

        private List<SplitPoint> GenerateEqualSectors(ILapModel iLapModel, int sectorCount, double gateWidthMetres)
        {
            var segments = new List<SplitPoint>();
            var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
            // A missing lap or a count below one gives no splits. A count of one also returns
            // empty, because the loop below adds sectorCount - 1 gates.
            if (sectorCount < 1 || iLapModel == null)
            {
                return segments;
            }
            var trackLength = iLapModel.Distance;
            // Example: a 3000 m lap split into 3, with the first sample at 0, targets 1000 and
            // 2000, giving two gates on the boundaries between sectors.
            var segmentLength = trackLength / sectorCount;
            var nextDistance = iLapModel.SampleModels.First().GetChannelValue(distanceChannel) + segmentLength;
            var searchIndexStart = 0;
            while (segments.Count < sectorCount - 1)
            {
                // The search starts just past the previous hit, so the scan only moves forward and
                // each gate lies after the one before.
                searchIndexStart = iLapModel.SampleModels.FindIndex(searchIndexStart, s => s.GetChannelValue(distanceChannel) >= nextDistance);
                var splitName = $"Equal {segments.Count + 1}";
                // The gate spans from the last sample before the target distance to the first
                // sample at or past it.
                UpdateEarlierSplits(segments, iLapModel.SampleModels[searchIndexStart - 1], iLapModel.SampleModels[searchIndexStart], gateWidthMetres, splitName);
                nextDistance += segmentLength;
                searchIndexStart++;
            }
            return segments;
        }

        private List<SplitPoint> GenerateSplitPerMaxOrMinSpeed(ILapModel iLapModel, double gateWidthMetres)
        {
            var segments = new List<SplitPoint>();
            if (iLapModel == null)
            {
                return segments;
            }
            var index = 0;
            var mostRecentMax = double.MinValue;
            var indexOfMax = 0;
            var lastBoundIndex = 0;
            // The scan starts at sample 1. Samples with zero or negative speed are skipped and
            // neither extend nor end a climb.
            while (++index < iLapModel.SampleModels.Count)
            {
                var currentSpeed = iLapModel.SampleModels[index].GetChannelValue(VBoxChannel.GPS_Speed);
                if (currentSpeed <= 0) { continue; }
                // While speed keeps rising, the candidate peak moves forward. The first moving
                // sample that does not rise ends the climb and tests indexOfMax.
                if (currentSpeed > mostRecentMax)
                {
                    indexOfMax = index;
                    mostRecentMax = currentSpeed;
                    continue;
                }
                // We have found a possible max speed
                mostRecentMax = double.MinValue;
                // The candidate must be the top speed within the window on both sides, and the
                // current index must be at least 10 samples past the last accepted peak.
                if (!CheckForMinMax(iLapModel, indexOfMax, SpeedChecks.Maximum) || index - lastBoundIndex < 10) {  continue; }
                var splitName = $"MaxSpeed {segments.Count + 1}";
                // The gate reaches back up to 10 samples before the peak, clamped at 0. While
                // index is 9 or less, it starts at sample 0.
                var startIndex = index > 9 ? Math.Max(indexOfMax - 10, 0) : 0;
                UpdateEarlierSplits(segments, iLapModel.SampleModels[startIndex], iLapModel.SampleModels[indexOfMax], gateWidthMetres, splitName);
                lastBoundIndex = indexOfMax;
            }
            return segments;
        }

        private List<SplitPoint> GenerateSplitPerAccelDecel(ILapModel iLapModel, double gateWidthMetres)
        {
            var segments = new List<SplitPoint>();
            if (iLapModel == null)
            {
                return segments;
            }
            var mostRecentMinMax = double.MinValue;
            var indexOfMinMax = 0;
            // The direction comes from the first moving sample and the next moving sample at least
            // three samples later. Rising speed makes the first target a maximum; otherwise it is
            // a minimum.
            var index = iLapModel.SampleModels.FindIndex(s => s.GetChannelValue(VBoxChannel.GPS_Speed) > 0);
            var startSpeed = iLapModel.SampleModels[index].GetChannelValue(VBoxChannel.GPS_Speed);
            var lookAheadIndex = iLapModel.SampleModels.FindIndex(index + 3, s => s.GetChannelValue(VBoxChannel.GPS_Speed) > 0);
            var speedCheck = startSpeed < iLapModel.SampleModels[lookAheadIndex].GetChannelValue(VBoxChannel.GPS_Speed) ? SpeedChecks.Maximum : SpeedChecks.Minimum;
            while (++index < iLapModel.SampleModels.Count)
            {
                var currentSpeed = iLapModel.SampleModels[index].GetChannelValue(VBoxChannel.GPS_Speed);
                if (currentSpeed <= 0) { continue; }
                // The running extreme only extends in the current direction.
                if ((speedCheck == SpeedChecks.Maximum && currentSpeed > mostRecentMinMax) || (speedCheck == SpeedChecks.Minimum && currentSpeed < mostRecentMinMax))
                {
                    indexOfMinMax = index;
                    mostRecentMinMax = currentSpeed;
                    continue;
                }
                // We have found a possible min/max speed
                if (CheckForMinMax(iLapModel, indexOfMinMax, speedCheck))
                {
                    var splitName = $"AccelDecel {segments.Count + 1}";
                    var startIndex = index > 9 ? Math.Max(indexOfMinMax - 10, 0) : 0;
                    UpdateEarlierSplits(segments, iLapModel.SampleModels[startIndex], iLapModel.SampleModels[indexOfMinMax], gateWidthMetres, splitName);
                    // After an accepted peak the search looks for a trough, and after a trough for
                    // a peak, so the gates alternate between maxima and minima.
                    speedCheck = speedCheck == SpeedChecks.Maximum ? SpeedChecks.Minimum : SpeedChecks.Maximum;
                }
                // The reset happens whether or not the candidate was accepted. It uses the bound
                // for the current direction, so the next moving sample becomes the new candidate.
                mostRecentMinMax = speedCheck == SpeedChecks.Maximum ? double.MinValue : double.MaxValue;
            }
            return segments;
        }

        private List<SplitPoint> GenerateUserDefinedSectors()
        {
            // The lap and gate width are ignored here. The sectors come straight from the
            // ISessionsModel service.
            return IServiceHelper.GetService<ISessionsModel>().UserDefinedSectors;
        }

        private bool CheckForMinMax(ILapModel iLapModel, int indexOfInterest, SpeedChecks speedCheck)
        {
            var elapsedTime = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
            // Candidates less than 5 elapsed-time units from either end of the lap are rejected.
            // These two checks also keep the window walks from going past sample 0 or the last
            // sample, as long as elapsed time never decreases.
            if (iLapModel.SampleModels[indexOfInterest].GetChannelValue(elapsedTime) - iLapModel.SampleModels[0].GetChannelValue(elapsedTime) < 5)
            {
                return false;
            }
            if (iLapModel.SampleModels.Last().GetChannelValue(elapsedTime) - iLapModel.SampleModels[indexOfInterest].GetChannelValue(elapsedTime) < 5)
            {
                return false;
            }
            var result = true;
            var reducingIndex = indexOfInterest;
            // Walks backward over every sample less than 5 units before the candidate, and stops
            // at the first sample that CheckolarIndex rejects.
            while (iLapModel.SampleModels[indexOfInterest].GetChannelValue(elapsedTime) - iLapModel.SampleModels[--reducingIndex].GetChannelValue(elapsedTime) < 5 & result)
            {
                CheckolarIndex(indexOfInterest, reducingIndex, ref result, ref iLapModel, ref speedCheck);
            }
            if (!result) { return result; }
            reducingIndex = indexOfInterest;
            // The same walk goes forward. Later samples may tie the candidate, while earlier ones
            // may not.
            while (iLapModel.SampleModels[++reducingIndex].GetChannelValue(elapsedTime) - iLapModel.SampleModels[indexOfInterest].GetChannelValue(elapsedTime) < 5 & result)
            {
                CheckolarIndex(indexOfInterest, reducingIndex, ref result, ref iLapModel, ref speedCheck);
            }
            return result;
        }

        /// <summary>
        /// Builds the gate from the current and previous sample positions, with type NL1, and
        /// appends it. Earlier entries are left unchanged.
        /// </summary>
        private void UpdateEarlierSplits(List<SplitPoint> splitPoints, ISampleModel iSampleModelPrevious, ISampleModel iSampleModelCurrent, double gateWidthMetres, string splitName)
        {
            var newSplitPoint = SplitPoint.GetEcefSplitPoint((LatitudeMinutes)iSampleModelCurrent.GetChannelValue(VBoxChannel.GPS_Latitude), (LongitudeMinutes)iSampleModelCurrent.GetChannelValue(VBoxChannel.GPS_Longitude),
                (LatitudeMinutes)iSampleModelPrevious.GetChannelValue(VBoxChannel.GPS_Latitude), (LongitudeMinutes)iSampleModelPrevious.GetChannelValue(VBoxChannel.GPS_Longitude), gateWidthMetres, SplitType.NL1, splitName);
            splitPoints.Add(newSplitPoint);
        }

        /// <summary>
        /// Clears result unless the primary sample beats the comparison sample in the chosen
        /// direction. A tie is accepted only when the comparison sample comes later. For a maximum,
        /// speeds 80, 90, 90, 85 accept the first 90 and reject the second, because it ties an
        /// earlier sample. Only result is written.
        /// </summary>
        private void CheckolarIndex(int primaryIndex, int comparisonIndex, ref bool result, ref ILapModel iLapModel, ref SpeedChecks speedCheck)
        {
            var speedAtComparisonIndex = iLapModel.SampleModels[comparisonIndex].GetChannelValue(VBoxChannel.GPS_Speed);
            var speedAtPrimaryIndex = iLapModel.SampleModels[primaryIndex].GetChannelValue(VBoxChannel.GPS_Speed);
            if (speedCheck == SpeedChecks.Maximum)
            {
                if (speedAtPrimaryIndex > speedAtComparisonIndex) { return; }
                if (primaryIndex < comparisonIndex && speedAtPrimaryIndex >= speedAtComparisonIndex) { return; }
            }
            else
            {
                if (speedAtPrimaryIndex < speedAtComparisonIndex) { return; }
                if (primaryIndex < comparisonIndex && speedAtPrimaryIndex <= speedAtComparisonIndex) { return; }
            }
            result = false;
        }
    }
}
