/*
 * Converts graph cursor values between three modes: distance from the lap start in Distance mode,
 * seconds from the lap start in Time mode, and a sample index otherwise. Both distance and elapsed
 * time are read from channels named by the localization service and measured from a lap's first
 * sample. Distance–time conversions use the lap whose key matches the controlling player key.
 * Index conversions scale by the lap's sample rate or interval. In position mode, values for laps
 * other than the reference lap go through the lap's alignment data.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitToolsV3.Implementations.Extensions;

public static class GraphExtensionMethods
{
    /// <summary>
    /// Snaps to the last sample not past the target time, with no interpolation. Returns 0 when no
    /// lap matches the controlling key; the lap must hold at least one sample. Example: elapsed
    /// times 100.0, 100.1 and 100.2 with distances 500, 503 and 506, and a cursor of 0.15, select
    /// sample 1 and return 3.
    /// </summary>
    public static double VideoCursorToDistanceCursor(this IGraphViewModel iGraphViewModel, double videoCursorValue)
    {
        var controllingLap = iGraphViewModel.LapModels.FirstOrDefault(l => string.Equals(l.Key, iGraphViewModel.ControllingPlayerKey));
        if (controllingLap == null)
        {
            return 0;
        }

        var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

        var initialElapsedTimeValue = controllingLap.SampleModels[0].GetChannelValue(elapsedTimeChannel);

        // FindLastIndex gives -1 when even the first sample is later than the target, as with a
        // negative cursor. The Max clamps this to sample 0, so the result is 0.
        var endIndexWithinCurrentTimeSpan = Math.Max(controllingLap.SampleModels.FindLastIndex(s => s.GetChannelValue(elapsedTimeChannel) <= initialElapsedTimeValue + videoCursorValue), 0);

        var elapsedDistance = controllingLap.SampleModels[endIndexWithinCurrentTimeSpan].GetChannelValue(distanceChannel);
        var initialDistance = controllingLap.SampleModels[0].GetChannelValue(distanceChannel);

        return elapsedDistance - initialDistance;
    }

    /// <summary>
    /// Advances the distance cursor by one frame duration, preserving GPS-time synchronization.
    /// Calculates the corresponding GPS time for the current distance cursor, advances by one frame,
    /// then converts back to distance to account for speed being a function of distance.
    /// </summary>
    /// <param name="iLapModel">The lap model.</param>
    /// <param name="currentDistanceCursor">The current distance cursor value.</param>
    /// <param name="secondsPerFrame">The duration of one video frame in seconds.</param>
    /// <returns>The new distance cursor position one frame later, preserving video-race synchronization.</returns>
    /// <remarks>
    /// When speed varies (vehicle accelerating/decelerating), a constant GPS-time advancement maps to different
    /// distance advancements. This method correctly preserves video-race synchronization by:
    /// 1. Converting the current distance cursor to GPS time (position in GPS time elapsed).
    /// 2. Advancing by one frame duration in GPS time.
    /// 3. Converting back to distance (recognizing distance progression is non-linear with GPS time).
    /// </remarks>
    public static double AdvanceDistanceCursorByFrame(this ILapModel iLapModel, double currentDistanceCursor, double secondsPerFrame)
    {
        // With no samples there is nothing to step through, so the cursor stays where it is.
        if (iLapModel.SampleModels.Count == 0)
        {
            return currentDistanceCursor;
        }

        var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

        // Convert current distance cursor to a fractional index
        var currentFractionalIndex = iLapModel.FindPositionAtDistance(currentDistanceCursor);

        // Interpolate the elapsed time at this fractional index
        var initialElapsedTimeValue = iLapModel.SampleModels[0].GetChannelValue(elapsedTimeChannel);
        // Made relative to the first sample, matching the lap-relative seconds the other
        // FindPositionAtTime calls in this class pass.
        var currentElapsedTime = InterpolateChannelValueAtFractionalIndex(iLapModel, elapsedTimeChannel, currentFractionalIndex) - initialElapsedTimeValue;

        // Advance by one frame in GPS time, then convert to a fractional index
        var newFractionalIndex = iLapModel.FindPositionAtTime(currentElapsedTime + secondsPerFrame);

        // Interpolate the distance at this fractional index
        var initialDistanceValue = iLapModel.SampleModels[0].GetChannelValue(distanceChannel);
        
        // Unlike VideoCursorToDistanceCursor, the distance here is interpolated between
        // neighbouring samples rather than snapped to one.
        return InterpolateChannelValueAtFractionalIndex(iLapModel, distanceChannel, newFractionalIndex) - initialDistanceValue;
    }

    /// <summary>
    /// Interpolates a channel value at a fractional index using linear interpolation.
    /// </summary>
    private static double InterpolateChannelValueAtFractionalIndex(ILapModel iLapModel, string channelName, double fractionalIndex)
    {
        // Callers get 0 for an empty lap.
        var sampleCount = iLapModel.SampleModels.Count;
        if (sampleCount == 0)
        {
            return 0;
        }

        // Out-of-range indices are clamped to the ends, so no read falls outside the list.
        // Example: -1 reads sample 0, and 7.3 in a five-sample lap reads sample 4.
        fractionalIndex = Math.Max(0, Math.Min(fractionalIndex, sampleCount - 1));
        var lowerIndex = (int)Math.Floor(fractionalIndex);
        var upperIndex = (int)Math.Min(Math.Ceiling(fractionalIndex), sampleCount - 1);

        // A whole-number or clamped index has equal bounds, so that sample is returned directly.
        if (lowerIndex == upperIndex)
        {
            return iLapModel.SampleModels[lowerIndex].GetChannelValue(channelName);
        }

        var lowerValue = iLapModel.SampleModels[lowerIndex].GetChannelValue(channelName);
        var upperValue = iLapModel.SampleModels[upperIndex].GetChannelValue(channelName);
        var interpolationFactor = fractionalIndex - lowerIndex;

        // Example: index 2.25, lying between values 10 and 14, gives 10 + 4 × 0.25 = 11.
        return lowerValue + (upperValue - lowerValue) * interpolationFactor;
    }

    /// <summary>
    /// Maps a distance from the controlling lap's start to seconds from that start. When no value
    /// is passed, the graph's own cursor is used. Returns 0 without a matching controlling lap;
    /// that lap must hold at least one sample.
    /// </summary>
    public static double DistanceCursorToVideoCursor(this IGraphViewModel iGraphViewModel, double? distanceCursorValue = null)
    {
        var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

        double cursorValue = distanceCursorValue ?? iGraphViewModel.CursorValue;
        var controllingLap = iGraphViewModel.LapModels.FirstOrDefault(l => string.Equals(l.Key, iGraphViewModel.ControllingPlayerKey));
        if (controllingLap == null)
        {
            return 0;
        }

        var initialDistanceValue = controllingLap.SampleModels[0].GetChannelValue(distanceChannel);

        var endIndexWithinCurrentTimeSpan = Math.Max(controllingLap.SampleModels.FindLastIndex(s => s.GetChannelValue(distanceChannel) <= initialDistanceValue + cursorValue), 0);
        // When the controlling lap is not the reference lap, the next sample is used instead,
        // capped at the last one. Example: distances 0, 3 and 6 with times 0, 0.1 and 0.2, and a
        // cursor of 4, give 0.1 for the reference lap and 0.2 otherwise.
        if (!string.Equals(iGraphViewModel.ControllingPlayerKey, iGraphViewModel.ReferenceLapKey))
        {
            endIndexWithinCurrentTimeSpan = Math.Min(endIndexWithinCurrentTimeSpan + 1, controllingLap.SampleModels.Count - 1);
        }

        var elapsedTime = controllingLap.SampleModels[endIndexWithinCurrentTimeSpan].GetChannelValue(elapsedTimeChannel);
        var initialElapsedTimeValue = controllingLap.SampleModels[0].GetChannelValue(elapsedTimeChannel);

        return elapsedTime - initialElapsedTimeValue;
    }

    /// <summary>
    /// Converts the cursor value to a sample position: in Distance and Time modes via elapsed time and sample rate, otherwise unchanged.
    /// </summary>
    /// <param name="iGraphViewModel"></param>
    /// <param name="iLapModel"></param>
    /// <param name="positionCursorValue">The distance, time or position of teh cursor based on mode</param>
    /// <returns>The cursor value as a sample position</returns>
    public static double GetConvertedCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double? positionCursorValue = null)
    {
        // Distance mode scales by the controlling lap's rate, falling back to 10 when no lap is
        // found, though the time is then already 0. Time mode scales by the passed lap's rate; for
        // example, 2.5 s at 10 samples per second gives 25. The result stays fractional.
        double cursorValue = positionCursorValue ?? iGraphViewModel.CursorValue;
        var controllingLap = iGraphViewModel.LapModels.FirstOrDefault(l => string.Equals(l.Key, iGraphViewModel.ControllingPlayerKey));
        return iGraphViewModel.GraphMode switch
        {
            GraphMode.Distance => DistanceCursorToVideoCursor(iGraphViewModel, cursorValue) * (controllingLap?.SampleRate ?? 10),
            GraphMode.Time => cursorValue * iLapModel.SampleRate,
            _ => cursorValue,
        };
    }

    /// <summary>
    /// Inverse of GetConvertedCursorValue. Index times the lap's sample interval gives seconds,
    /// which Distance mode maps to distance through the controlling lap. Example: index 25 at 0.1 s
    /// per sample is 2.5 s. A null mode falls back to the graph's mode.
    /// </summary>
    public static double PositionToCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double positionIndex, GraphMode? graphMode = null)
    {
        return (graphMode ?? iGraphViewModel.GraphMode) switch
        {
            GraphMode.Distance => VideoCursorToDistanceCursor(iGraphViewModel, positionIndex * iLapModel.SampleInterval),
            GraphMode.Time => positionIndex * iLapModel.SampleInterval,
            _ => positionIndex,
        };
    }

    /// <summary>
    /// Negative values are treated as 0. Math.Round rounds halves to even by default, so 24.6
    /// becomes 25 but 24.5 becomes 24. In position mode the value is taken as a reference-lap index
    /// and aligned to this lap.
    /// </summary>
    public static int CursorValueToPosition(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double cursorValue, GraphMode? graphMode = null)
    {
        double cursorValueSafe = Math.Max(0, cursorValue);
        return (int)Math.Round((graphMode ?? iGraphViewModel.GraphMode) switch
        {
            GraphMode.Distance => DistanceCursorToVideoCursor(iGraphViewModel, cursorValueSafe) / iLapModel.SampleInterval,
            GraphMode.Time => cursorValueSafe / iLapModel.SampleInterval,
            _ => iGraphViewModel.FindMatchedIndex(iLapModel, cursorValueSafe),
        });
    }

    /// <summary>
    /// The reference lap, or a lap with no alignment channel data, keeps the index unchanged.
    /// </summary>
    private static double FindMatchedIndex(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double referenceIndex)
    {
        // For reference lap, no alignment needed
        if (string.Equals(iLapModel.Key, iGraphViewModel.ReferenceLapKey) || iLapModel.AlignmentChannel.Count == 0)
        {
            return referenceIndex;
        }

        // For other laps, find the position that aligns with the reference index
        return iLapModel.GetAlignmentPosition(referenceIndex);
    }

    /// <summary>
    /// Converts the decimal to double; otherwise it matches the double overload.
    /// </summary>
    public static double ElapsedTimeToCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, decimal valueInSeconds, GraphMode? graphMode = null)
    {
        return (graphMode ?? iGraphViewModel.GraphMode) switch
        {
            GraphMode.Distance => VideoCursorToDistanceCursor(iGraphViewModel, (double)valueInSeconds),
            GraphMode.Time => Convert.ToDouble(valueInSeconds),
            _ => iLapModel.FindPositionAtTime((double)valueInSeconds),
        };
    }

    public static double ElapsedTimeToCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double valueInSeconds, GraphMode? graphMode = null)
    {
        return (graphMode ?? iGraphViewModel.GraphMode) switch
        {
            GraphMode.Distance => iGraphViewModel.VideoCursorToDistanceCursor(valueInSeconds),
            GraphMode.Time => valueInSeconds,
            _ => iLapModel.FindPositionAtTime(valueInSeconds),
        };
    }

    /// <summary>
    /// Reverse of ElapsedTimeToCursorValue. In position mode the index is rounded to the nearest
    /// sample and that sample's time is read, so any fraction is lost.
    /// </summary>
    public static double CursorValueToElapsedTime(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double cursorValue, GraphMode? graphMode = null)
    {
        return (graphMode ?? iGraphViewModel.GraphMode) switch
        {
            GraphMode.Distance => iGraphViewModel.DistanceCursorToVideoCursor(cursorValue),
            GraphMode.Time => cursorValue,
            _ => FindElapsedTime(iLapModel, (int)Math.Round(cursorValue)),
        };
    }

    /// <summary>
    /// Returns 0 for an empty lap. Other positions are clamped into the list, so 12 in a ten-sample
    /// lap reads sample 9; the time is relative to the first sample.
    /// </summary>
    private static double FindElapsedTime(ILapModel iLapModel, int position)
    {
        if (iLapModel.SampleModels.Count == 0)
        {
            return 0;
        }

        int secureCursorPosition = Math.Max(0, Math.Min(position, iLapModel.SampleModels.Count - 1));

        var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;

        var initialElapsedTimeValue = iLapModel.SampleModels[0].GetChannelValue(elapsedTimeChannel);
        return iLapModel.SampleModels[secureCursorPosition].GetChannelValue(elapsedTimeChannel) - initialElapsedTimeValue;
    }

    public static List<double> GetAxisData(this IGraphViewModel iGraphViewModel, ILapModel iLapModel)
    {
        // In Distance mode every lap gets the reference lap's distance values, when the session
        // service finds that lap.
        if(iGraphViewModel.GraphMode == GraphMode.Distance)
        {
            var referneceLap = CircuitToolsV3.Interfaces.Classes.IServiceHelper.GetService<ISessionService>().GetLapModel(iGraphViewModel.ReferenceLapKey);

            if(referneceLap != null)
            {
                iLapModel = referneceLap;
            }
        }

        var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
        var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

        // Unlike the cursor conversions, these are raw channel values not offset by the first
        // sample. Position mode yields 0 to count − 1.
        return iGraphViewModel.GraphMode switch
        {
            GraphMode.Distance => [.. iLapModel.SampleModels.Select(s => s.GetChannelValue(distanceChannel))],
            GraphMode.Time => [.. iLapModel.SampleModels.Select(s => s.GetChannelValue(elapsedTimeChannel))],
            _ => [.. iLapModel.SampleModels.Select((s, i) => (double)i)],
        };
    }
}
