/*
 * Aligns each comparison lap to a reference lap by GPS position and records the running time gap.
 * For each comparison sample in the lap or sector range, TryFindReferenceMatch scans the reference
 * lap outward from the previous match for the nearest point. ApplyTouchLimit and clamping keep
 * that index advancing and in range, and ComputeAlignPosition refines it to a fractional reference
 * index. That index, shifted back by SampleOffset, goes into AlignmentChannel, and the
 * elapsed-time difference at that position goes into DeltaChannel. The previous match and touch
 * counts belong to one lap pair, so each comparison lap searches from the start of the reference
 * range.
 */
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using Melmevo.Core;
using System.Collections.Generic;
using System.Linq;
using System;

namespace CircuitToolsV3.Implementations.Classes;

public class LapAlignment : ILapAlignment
{
    /// <summary>
    /// Multiplies the gate width to give the acceptance radius for forward matches in
    /// TryFindReferenceMatch.
    /// </summary>
    private const int HalfLapDivisor = 2;
    /// <summary>
    /// A reference index may be matched by at most this many comparison samples; ApplyTouchLimit
    /// moves any further match to a later index.
    /// </summary>
    private const int MaxSampleTouchCount = 4;

    // Align to 2 samples earlier so the car's nose appears to be in the centering gate
    // before the lap counter increments. Without this, cars with wide wings appear as
    // though they're not at the start/finish area yet when the lap tick fires.
    private const int SampleOffset = 2;

    /// <summary>
    /// Detects the time offset between reference and comparison lap by finding the
    /// actual geographic location in both laps. Assumes both laps start near the 
    /// same location (within 2x gate width). Populates the Align and Delta channels 
    /// for the comparison laps.
    /// </summary>
    /// <param name="iLapModels">Comparison Laps</param>
    /// <param name="referenceLap">Reference Lap</param>
    /// <param name="sectorNumber"></param>
    /// <param name="gateWidthMetres">Width of gate for the pass/fail.</param>
    /// <param name="graphMode"></param>
    public void AlignLaps(List<ILapModel> iLapModels, ILapModel referenceLap, int sectorNumber, double gateWidthMetres,
        GraphMode graphMode)
    {
        // Computed once and shared by every comparison lap.
        var (refFirstIndex, refLastIndex) = ComputeLapRange(referenceLap, sectorNumber);
        var referenceElapsed = referenceLap.GetElapsedSamples();
        // The first elapsed sample is the zero point for reference times; an empty list gives 0.
        var referenceStartElapsed = referenceElapsed.Count > 0 ? referenceElapsed[0] : 0.0;

        // The reference lap is reset with a sample count of zero. Each comparison lap below
        // instead gets one entry per sample, which AlignLapPair writes by index.
        referenceLap.ResetAlignmentChannels(newSize: 0);

        foreach (var iLapModel in iLapModels)
        {
            iLapModel.ResetAlignmentChannels(iLapModel.SampleModels.Count);

            var compareElapsed = iLapModel.GetElapsedSamples();
            var compareStartElapsed = compareElapsed.Count > 0 ? compareElapsed[0] : 0.0;

            AlignLapPair(iLapModel, referenceLap, sectorNumber, gateWidthMetres,
                referenceElapsed, compareElapsed,
                referenceStartElapsed, compareStartElapsed,
                refFirstIndex, refLastIndex);
        }
    }

    /// <summary>
    /// Fills one comparison lap's channels. Samples whose search fails copy the previous slot, so
    /// the channels stay continuous.
    /// </summary>
    private void AlignLapPair(
        ILapModel compareLap,
        ILapModel referenceLap,
        int sectorNumber,
        double gateWidthMetres,
        List<double> referenceElapsed,
        List<double> compareElapsed,
        double referenceStartElapsed,
        double compareStartElapsed,
        int referenceLapFirstIndex,
        int referenceLapLastIndex)
    {
        var (compareFirstIndex, compareLastIndex) = ComputeLapRange(compareLap, sectorNumber);
        var previousMatchIndex = referenceLapFirstIndex;
        var touchCounts = new Dictionary<int, int>();
        // Captured only when alignment slot 0 is matched, then subtracted from every delta so the
        // trace starts at zero. If slot 0 is never matched, as in a later sector, it stays 0 and
        // the deltas are raw.
        var firstDeltaValue = 0.0;

        // This allows out of sync laps to align against a previous lap, however will probably have weird delta differences.
        var extendedSearchDistance = (referenceLapLastIndex - referenceLapFirstIndex) / 2;

        for (var compareSampleIndex = compareFirstIndex; compareSampleIndex < compareLastIndex; compareSampleIndex++)
        {
            // Slots trail samples by SampleOffset, so sample 10 writes slot 8. For a range
            // starting at 0, the first two samples are skipped by the next check.
            var alignmentIndex = compareSampleIndex - SampleOffset;

            if (alignmentIndex < 0 || alignmentIndex >= compareLap.AlignmentChannel.Count)
                continue;

            var compareSegment = compareLap.GetSegmentFromSample(compareSampleIndex);

            // The returned offset is relative to previousMatchIndex: positive means forward,
            // negative means backward.
            var (found, matchOffset) = TryFindReferenceMatch(
                compareSegment, referenceLap,
                previousMatchIndex, referenceLapFirstIndex, referenceLapLastIndex,
                extendedSearchDistance, gateWidthMetres);

            if (found)
            {
                var matchIndex = previousMatchIndex + matchOffset;
                // The touch limit is applied before the clamp because it can push the index past
                // the range end.
                matchIndex = ApplyTouchLimit(touchCounts, matchIndex, referenceLapFirstIndex);
                matchIndex = Math.Max(referenceLapFirstIndex, Math.Min(matchIndex, referenceLapLastIndex));

                // For example, match 50 projecting 0.3 toward sample 51 gives 50.3, stored as
                // 48.3; negative results become 0.
                var alignPosition = ComputeAlignPosition(compareSegment, referenceLap, matchIndex, referenceLapFirstIndex, referenceLapLastIndex) - SampleOffset;
                if (alignPosition < 0)
                    alignPosition = 0;

                compareLap.AlignmentChannel[alignmentIndex] = alignPosition;

                if (alignmentIndex < compareLap.DeltaChannel.Count)
                {
                    var compareElapsedSample = (alignmentIndex < compareElapsed.Count)
                        ? compareElapsed[alignmentIndex] - compareStartElapsed
                        : 0.0;

                    // Both sides are read at offset-shifted indices, and the reference time is
                    // interpolated at the fractional position through Dlerp.
                    var referenceElapsedAtPosition = Interpolators.InterpolateElapsedTime(
                        referenceElapsed, alignPosition, referenceStartElapsed);

                    // Positive means the comparison lap reached this point later than the
                    // reference: 30.5 s against 30.2 s gives +0.3.
                    var deltaValue = compareElapsedSample - referenceElapsedAtPosition;

                    if (alignmentIndex == 0)
                        firstDeltaValue = deltaValue;

                    compareLap.DeltaChannel[alignmentIndex] = deltaValue - firstDeltaValue;
                }

                // Only successful matches move the search window.
                previousMatchIndex = matchIndex;
            }
            else
            {
                // No match found — hold the previous values to avoid graph artifacts.
                if (alignmentIndex > 0)
                {
                    // Slot 0 has no predecessor, so a miss there leaves it as reset.
                    compareLap.AlignmentChannel[alignmentIndex] = compareLap.AlignmentChannel[alignmentIndex - 1];
                    if (alignmentIndex < compareLap.DeltaChannel.Count)
                        compareLap.DeltaChannel[alignmentIndex] = compareLap.DeltaChannel[alignmentIndex - 1];
                }
            }
        }

        // Set even when no sample matched.
        compareLap.IsAligned = true;
    }

    /// <summary>
    /// Widens a window around previousMatchIndex one step per pass, for at most maxSearchDistance
    /// steps. It gathers distances forward (offset 0 included) and backward (from offset 1). A zero
    /// or negative limit skips the loop and reports no match.
    /// </summary>
    private (bool found, int matchOffset) TryFindReferenceMatch(
        Segment2D compareSegment,
        ILapModel referenceLap,
        int previousMatchIndex,
        int refFirstIndex,
        int refLastIndex,
        int maxSearchDistance,
        double gateWidthMetres)
    {
        var forwardDistances = new List<double>();
        var backwardDistances = new List<double>();

        for (var offset = 0; offset < maxSearchDistance; offset++)
        {
            var forwardIndex = previousMatchIndex + offset;
            if (forwardIndex <= refLastIndex)
            {
                var forwardSegment = referenceLap.GetSegmentFromSample(forwardIndex);
                var distance = compareSegment.PositionalDistanceTo(forwardSegment);
                forwardDistances.Add(distance);
            }

            var backwardIndex = previousMatchIndex - offset;
            if (backwardIndex >= refFirstIndex && offset > 0)
            {
                var backwardSegment = referenceLap.GetSegmentFromSample(backwardIndex);
                var distance = compareSegment.PositionalDistanceTo(backwardSegment);
                backwardDistances.Add(distance);
            }

            // A minimum that is not the newest distance means the lap has passed its closest
            // point; for example [5, 3, 4] gives offset 1 if 3 is inside the radius.
            if (forwardDistances.Count >= 3)
            {
                var (minDist, minPos) = FindMinimum(forwardDistances);
                if (minPos < forwardDistances.Count - 1 && minDist < gateWidthMetres * HalfLapDivisor)
                {
                    // Only commit to a match once both directions have cleared the global
                    // minimum. If the backward side hasn't caught up (i.e. its min is still
                    // larger), keep scanning — the backward segment may be geometrically
                    // closer even though it hasn't been evaluated far enough yet.
                    if (backwardDistances.Count < 2 || backwardDistances[^1] >= minDist)
                        return (true, minPos);
                }
            }

            // Mirrors the forward test and returns the offset negated.
            if (backwardDistances.Count >= 3)
            {
                var (minDist, minPos) = FindMinimum(backwardDistances);
                if (minPos < backwardDistances.Count - 1 && minDist < gateWidthMetres * 2)
                {
                    if (forwardDistances.Count < 2 || forwardDistances[^1] >= minDist)
                        return (true, -(minPos + 1));
                }
            }
        }

        // Once the window is exhausted, the direction with the smaller overall minimum wins if it
        // lies within three gate widths; a tie goes to the backward side. With a 5 m gate, a
        // forward minimum of 12 m and a backward minimum of 14 m return the forward offset.
        if (forwardDistances.Count > 0 || backwardDistances.Count > 0)
        {
            var forwardMin = forwardDistances.Count > 0 ? FindMinimum(forwardDistances) : (double.MaxValue, 0);
            var backwardMin = backwardDistances.Count > 0 ? FindMinimum(backwardDistances) : (double.MaxValue, 0);

            if (forwardMin.Item1 < backwardMin.Item1 && forwardMin.Item1 < gateWidthMetres * 3)
                return (true, forwardMin.Item2);

            if (backwardMin.Item1 < gateWidthMetres * 3)
                return (true, -(backwardMin.Item2 + 1));
        }

        return (false, 0);
    }

    /// <summary>
    /// Returns the first smallest entry; an empty list gives (double.MaxValue, 0).
    /// </summary>
    private static (double Value, int Index) FindMinimum(List<double> values)
    {
        var minValue = double.MaxValue;
        var minIndex = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i] < minValue)
            {
                minValue = values[i];
                minIndex = i;
            }
        }
        return (minValue, minIndex);
    }

    /// <summary>
    /// Records each use of an index. On a fifth use it moves to the next index, records that too,
    /// and repeats until it reaches an index with at most four uses. For example, index 40 already
    /// used four times returns 41. The result is then raised to at least minIndex.
    /// </summary>
    private static int ApplyTouchLimit(Dictionary<int, int> touchCounts, int matchIndex, int minIndex)
    {
        while (true)
        {
            if (!touchCounts.TryGetValue(matchIndex, out var count))
                count = 0;

            touchCounts[matchIndex] = ++count;
            if (count <= MaxSampleTouchCount)
                break;

            matchIndex++;
        }

        return Math.Max(matchIndex, minIndex);
    }

    /// <summary>
    /// Computes the exact position along the reference lap where the comparison segment
    /// best aligned, by projecting it onto the reference segment on the nearer side of
    /// the matched sample. Falls back to a distance ratio when no projection is possible.
    /// </summary>
    private double ComputeAlignPosition(Segment2D compareSegment, ILapModel referenceLap,
        int matchIndex, int refFirstIndex, int refLastIndex)
    {
        // Only interior matches have both neighbours needed for refinement.
        if (matchIndex > refFirstIndex && matchIndex < refLastIndex)
        {
            var prevSeg = referenceLap.GetSegmentFromSample(matchIndex - 1);
            var bestSeg = referenceLap.GetSegmentFromSample(matchIndex);
            var nextSeg = referenceLap.GetSegmentFromSample(matchIndex + 1);

            var d0 = compareSegment.PositionalDistanceTo(prevSeg);
            var d1 = compareSegment.PositionalDistanceTo(bestSeg);
            var d2 = compareSegment.PositionalDistanceTo(nextSeg);

            // The closer neighbour decides which adjacent reference segment holds the point.
            if (d0 < d2)
            {
                // Compare point projects onto prevSeg (matchIndex-1 → matchIndex).
                var projection = ProjectOntoSegment(
                    compareSegment.Latitude, compareSegment.Longitude,
                    prevSeg.Latitude, prevSeg.Longitude,
                    bestSeg.Latitude, bestSeg.Longitude);
                if (projection.HasValue)
                {
                    // Clamping keeps the position inside the chosen segment, within one sample of
                    // matchIndex.
                    var p = Math.Clamp(projection.Value, 0.0, 1.0);
                    return matchIndex - 1 + p;
                }
            }
            else
            {
                // Compare point projects onto nextSeg (matchIndex → matchIndex+1).
                var projection = ProjectOntoSegment(
                    compareSegment.Latitude, compareSegment.Longitude,
                    bestSeg.Latitude, bestSeg.Longitude,
                    nextSeg.Latitude, nextSeg.Longitude);
                if (projection.HasValue)
                {
                    var p = Math.Clamp(projection.Value, 0.0, 1.0);
                    return matchIndex + p;
                }
            }

            // Fall through to distance-ratio interpolation if projection couldn't be computed
            // (e.g. degenerate zero-length segment).
            if (d0 < d2)
            {
                // Align value is between matchIndex-1 and matchIndex
                var sum = d0 + d1;
                // Fallback weight: d0 = 1 and d1 = 3 give 0.25, so the result is matchIndex −
                // 0.75.
                if (sum > 0)
                {
                    var weight = d0 / sum;
                    return (matchIndex - 1) + weight;
                }
            }
            else
            {
                // Align value is between matchIndex and matchIndex+1
                var sum = d1 + d2;
                // Same on the forward side; a zero sum falls through to the integer index.
                if (sum > 0)
                {
                    var weight = d1 / sum;
                    return matchIndex + weight;
                }
            }
        }
        else
        {
            // At the boundary - just use the integer
            return matchIndex;
        }

        // Fallback
        return matchIndex;
    }

    /// <summary>
    /// Projects a point onto a line segment and returns t where:
    ///   t = 0     → projection is at segStart
    ///   t = 1     → projection is at segEnd
    ///   t outside [0,1] → projection lies beyond the segment ends
    ///
    /// Treats latitude and longitude as flat coordinates — adequate for small segments.
    /// </summary>
    private static double? ProjectOntoSegment(
        double pointLat, double pointLon,
        double segStartLat, double segStartLon,
        double segEndLat, double segEndLon)
    {
        // Segment vector
        var dLat = segEndLat - segStartLat;
        var dLon = segEndLon - segStartLon;

        // Squared segment length
        double lenSq = dLat * dLat + dLon * dLon;

        // Degenerate segment (points at same location)
        if (lenSq < double.Epsilon)
            return null;

        // Vector from segment start to the compare point
        var pvLat = pointLat - segStartLat;
        var pvLon = pointLon - segStartLon;

        // Scalar projection: t = (p·d) / |d|²
        var t = (pvLat * dLat + pvLon * dLon) / lenSq;

        // Returns raw t, unclamped; for example segment (0,0)→(0,2) and point (1,1) give (1·0 +
        // 1·2) / 4 = 0.5.
        return t;
    }

    /// <summary>
    /// A full lap runs from SampleOffset up to AlignmentSampleModels.Count − SampleOffset, with the
    /// end excluded by the caller's loop. Sector n (1-based) starts one sample before the previous
    /// boundary, or at 0 for the first sector, and ends at its own boundary plus SampleOffset. For
    /// example, with SectorIndices [100, 250, 400], sector 2 gives 99 to 252 and sector 1 gives 0
    /// to 102.
    /// </summary>
    private static (int firstIndex, int lastIndex) ComputeLapRange(ILapModel iLapModel, int sectorNumber)
    {
        var firstIndex = SampleOffset;
        var lastIndex = iLapModel.AlignmentSampleModels.Count - SampleOffset;

        if (sectorNumber > 0)
        {
            sectorNumber--;
            firstIndex = sectorNumber == 0
                ? 0
                : iLapModel.SectorIndices[sectorNumber - 1] - 1;
            lastIndex = iLapModel.SectorIndices[sectorNumber] + SampleOffset;
        }

        return (firstIndex, lastIndex);
    }
}
