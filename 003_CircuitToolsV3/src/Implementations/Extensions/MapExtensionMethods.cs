/*
 * Converts between times or distances and fractional positions along recorded points, and places
 * the track-map cursor. A position is an index plus a fraction, so 4.25 lies a quarter of the way
 * from point 4 to point 5. The map-data methods search the map points' elapsed times, and
 * SetInterpolatedPosition turns a position back into a blended cursor point. The lap overloads
 * search a sample channel or the alignment channel through Interpolators.FindFractionalIndex.
 * Every blend uses Lerp, while headings use LerpHeading so they turn the shorter way round.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.Geodetics;
using Melmevo.MapsLibrary;
using System;
using System.Linq;

namespace CircuitToolsV3.Implementations.Extensions;

public static class MapExtensionMethods
{
    public static double FindPositionAfterTime(this IMapDataViewModel iMapDataViewModel, double startPosition, double timeDifference)
    {
        // A time difference of zero or less leaves the position unchanged.
        if (timeDifference <= 0)
        {
            return startPosition;
        }

        var dataPoints = iMapDataViewModel.DataPoints;
        var startIndex = (int)Math.Max(0.0, Math.Floor(startPosition));
        var startFraction = startPosition - startIndex;

        if (startIndex >= 0 && startIndex + 1 <= dataPoints.Count - 1)
        {
            // The start time is interpolated between neighbours, e.g. start 3.5 with points 3 and
            // 4 at 10.0 and 10.2 gives 10.1; adding 0.3 targets 10.4, which lies between points at
            // 10.2 and 10.6 and gives 4.5.
            var prevTime = Lerp(dataPoints[startIndex].ElapsedTime, dataPoints[startIndex + 1].ElapsedTime, startFraction);
            var targetTime = prevTime + timeDifference;

            for (var i = startIndex; i < dataPoints.Count - 1; i++)
            {
                var thisTime = dataPoints[i].ElapsedTime;

                if (thisTime <= targetTime)
                {
                    var nextTime = dataPoints[i + 1].ElapsedTime;

                    if (nextTime >= targetTime)
                    {
                        // Linear interpolation between points
                        var fraction = (targetTime - thisTime) / (nextTime - thisTime);
                        return i + fraction;
                    }
                }
            }
        }

        // A target past the last point, or a list of fewer than two points, gives the last index,
        // or 0 for an empty list.
        return Math.Max(0, dataPoints.Count - 1);
    }

    /// <summary>
    /// Sets the map cursor to a position in the data points, interpolating if needed
    /// </summary>
    public static void SetInterpolatedPosition(this IMapDataViewModel iMapDataViewModel, double position)
    {
        var dataPoints = iMapDataViewModel.DataPoints;

        // Clamped into the range 0 to Count-1, e.g. with 100 points, 120.3 becomes 99.
        position = Math.Max(0.0, Math.Min(position, dataPoints.Count - 1));
        var index = (int)Math.Max(0, Math.Floor(position));
        var fraction = position - index;

        // A position on the last point is treated as the end of the final segment, index Count-2
        // with fraction 1, so the interpolation branch still runs.
        if (index >= dataPoints.Count - 1)
        {
            /// This case can happen if using the keyboard to move to the end of the lap triggers
            /// the (rather convoluted) code that syncs the other lap/channel graphs with the track map movement,
            /// i.e. those channel graphs have higher resolution than the track map.
            index = Math.Max(0, dataPoints.Count - 2);
            fraction = 1;
        }

        if (index >= 0 && index + 1 <= dataPoints.Count - 1)
        {
            iMapDataViewModel.Cursor = Interpolate(dataPoints[index], dataPoints[index + 1], fraction);
        }
        else
        {
            // Reached only with fewer than two points; with none, the cursor becomes the default
            // value.
            iMapDataViewModel.Cursor = dataPoints.LastOrDefault(); // Used to avoid missing the last reference datapoint on the track
        }
    }

    public static double FindPositionAtTime(this IMapDataViewModel iMapDataViewModel, double targetTime)
    {
        var dataPoints = iMapDataViewModel.DataPoints;
        return Interpolators.FindFractionalIndex(dataPoints.Count, i => dataPoints[i].ElapsedTime, targetTime);
    }

    public static double GetAlignmentPosition(this ILapModel iLapModel, double position)
    {
        var alignmentChannel = iLapModel.AlignmentChannel;

        // Finds where a position value falls within the lap's alignment channel.
        return Interpolators.FindFractionalIndex(alignmentChannel.Count, i => alignmentChannel[i], position);
    }

    #region Interpolation

    public static double FindPositionAtTime(this ILapModel iLapModel, double targetTime)
    {
        // Falls back to the built-in resource name when localization returns null.
        var elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? Properties.Resources.ChannelName_ElapsedTime;
        return iLapModel.FindPositionAtTime(elapsedTimeChannelName, targetTime);
    }

    public static double FindPositionAtDistance(this ILapModel iLapModel, double targetDistance)
    {
        var distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? Properties.Resources.ChannelName_Distance;
        // Reuses the channel search with the distance channel.
        return iLapModel.FindPositionAtTime(distanceChannelName, targetDistance);
    }

    /// <summary>
    /// Returns the double value of target based on a position in iLapModel based on particular channel
    /// </summary>
    private static double FindPositionAtTime(this ILapModel iLapModel, string channelName, double relativeTarget)
    {
        // The target is relative to the first sample, so 12.5 on a lap that starts at 1000 m
        // searches for 1012.5 m; an empty lap returns 0.
        var count = iLapModel.SampleModels.Count;

        if (count == 0)
        {
            return 0;
        }

        var start = iLapModel.SampleModels[0].GetChannelValue(channelName);

        return Interpolators.FindFractionalIndex(count, i => iLapModel.SampleModels[i].GetChannelValue(channelName), start + relativeTarget);
    }

    private static MapDataPoint Interpolate(MapDataPoint start, MapDataPoint end, double fraction)
    {
        // Interpolate each field individually
        return new MapDataPoint(
            elapsedTime: Lerp(start.ElapsedTime, end.ElapsedTime, fraction),
            location: new Geodetic(
                latitude: Lerp(start.Location.Latitude, end.Location.Latitude, fraction),
                longitude: Lerp(start.Location.Longitude, end.Location.Longitude, fraction),
                altitude: Lerp(start.Location.Altitude, end.Location.Altitude, fraction)
            ),
            heading: LerpHeading(start.Heading, end.Heading, fraction),
            sectorNumber: start.SectorNumber,
            speed: Lerp(start.Speed, end.Speed, fraction),
            deltaT: Lerp(start.DeltaT, end.DeltaT, fraction)
        );
    }

    internal static double LerpHeading(double start, double end, double fraction)
    {
        var delta = end - start;

        // Normalize delta to shortest arc direction
        if (delta > 180)
        {
            delta -= 360;
        }

        if (delta < -180)
        {
            delta += 360;
        }

        var result = start + delta * fraction;

        // Normalize back into [0, 360)
        if (result < 0)
        {
            result += 360;
        }

        if (result >= 360)
        {
            result -= 360;
        }

        return result;
    }

    private static double Lerp(double start, double end, double fraction)
    {
        return start + ((end - start) * fraction);
    }

    #endregion Interpolation
}
