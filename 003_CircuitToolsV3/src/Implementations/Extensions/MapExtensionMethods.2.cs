/*
 * Converts between times, distances and fractional sample positions, and moves the map cursor. A
 * position is a double index: the integer part picks a sample and the fraction is the linear share
 * of the way to the next one, so 3.25 is a quarter of the way from sample 3 to sample 4. The
 * map-data methods work on DataPoints by their absolute ElapsedTime. The lap-model methods search
 * AlignmentChannel, or the elapsed-time or distance channel measured from the lap's first sample.
 * Lookups binary-search on the assumption that values rise with index, then interpolate linearly
 * between the two bracketing samples. SetInterpolatedPosition turns a position into a blended
 * MapDataPoint for the cursor.
 */
using System;
using System.Linq;

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.Geodetics;

namespace CircuitToolsV3.Implementations.Extensions
{
    public static class MapExtensionMethods
    {
        /// <summary>
        /// Finds the position reached timeDifference later than startPosition. It interpolates the
        /// start's time, adds the offset, and scans forward for the segment containing that time.
        /// With times 0, 0.1 and 0.2, start 0.5 (t = 0.05) plus 0.1 targets 0.15, which gives 1.5.
        /// A target past the last point, or a start on or past the last point, returns the last
        /// index.
        /// </summary>
        public static double FindPositionAfterTime(this IMapDataViewModel iMapDataViewModel,
            double startPosition, double timeDifference)
        {
            // A zero or negative difference leaves the position unchanged.
            if (timeDifference <= 0)
            {
                return startPosition;
            }

            MapDataPoint[] dataPoints = iMapDataViewModel.DataPoints.ToArray();

            int leftIndex = (int)Math.Max(0, Math.Floor(startPosition));

            double fraction = startPosition - leftIndex;

            if (leftIndex >= 0 && leftIndex + 1 <= dataPoints.Length - 1)
            {
                double targetTime = Interpolate(dataPoints[leftIndex].ElapsedTime,
                    dataPoints[leftIndex + 1].ElapsedTime, fraction) + timeDifference;

                // The scan starts at the current segment because a positive offset can only move
                // forward in time.
                for (int i = leftIndex; i < dataPoints.Length - 1; i++)
                {
                    if (dataPoints[i].ElapsedTime <= targetTime &&
                        dataPoints[i + 1].ElapsedTime >= targetTime)
                    {
                        double segmentFraction = (targetTime - dataPoints[i].ElapsedTime) /
                                                 (dataPoints[i + 1].ElapsedTime - dataPoints[i].ElapsedTime);

                        return i + segmentFraction;
                    }
                }
            }

            // Math.Max keeps the fallback at 0 when there are no data points.
            return Math.Max(0, dataPoints.Length - 1);
        }

        /// <summary>
        /// Clamps the position to the range 0 to the last index, then sets the cursor to the
        /// interpolated point. With 5 points, 7.9 clamps to 4, which becomes segment 3 with
        /// fraction 1, so the cursor takes point 4's values but point 3's sector.
        /// </summary>
        public static void SetInterpolatedPosition(this IMapDataViewModel iMapDataViewModel, double position)
        {
            MapDataPoint[] dataPoints = iMapDataViewModel.DataPoints.ToArray();

            position = Math.Max(0, Math.Min(position, dataPoints.Length - 1));

            int leftIndex = (int)Math.Max(0, Math.Floor(position));
            double fraction = position - leftIndex;

            // Clamp to end if needed
            if (leftIndex >= dataPoints.Length - 1)
            {
                leftIndex = Math.Max(0, dataPoints.Length - 2);
                fraction = 1.0;
            }

            // A single data point leaves no pair to blend, so the cursor becomes that point. An
            // empty list gives the default value from LastOrDefault.
            if (leftIndex >= 0 && leftIndex + 1 <= dataPoints.Length - 1)
            {
                iMapDataViewModel.Cursor = InterpolateDataPoint(dataPoints[leftIndex], dataPoints[leftIndex + 1], fraction);
            }
            else
            {
                iMapDataViewModel.Cursor = dataPoints.LastOrDefault();
            }
        }

        /// <summary>
        /// Maps an absolute elapsed time to a fractional position. Targets at or below 0 give 0,
        /// and targets at or beyond the last time give the last index. For times 0, 1, 2, 3 and
        /// target 1.5, the search narrows to left 1 and right 2, giving 1.5.
        /// </summary>
        public static double FindPositionAtTime(this IMapDataViewModel iMapDataViewModel, double targetTime)
        {
            MapDataPoint[] dataPoints = iMapDataViewModel.DataPoints.ToArray();

            if (targetTime <= 0 || dataPoints.Length == 0)
            {
                return 0;
            }
            else if (targetTime >= dataPoints.Last().ElapsedTime)
            {
                return dataPoints.Length - 1;
            }

            int left = 0;
            int right = dataPoints.Length - 1;

            while (left < right - 1)
            {
                int mid = (left + right) / 2;

                // A time within 1e-11 of the target returns that whole index directly.
                if (Maths.Compare(dataPoints[mid].ElapsedTime, targetTime, 0.00000000001) == Melmevo.Core.ValueIs.EqualTo)
                {
                    return mid;
                }

                if (dataPoints[mid].ElapsedTime < targetTime)
                {
                    left = mid;
                }
                else
                {
                    right = mid;
                }
            }

            double frac = (targetTime - dataPoints[left].ElapsedTime) /
                          (dataPoints[right].ElapsedTime - dataPoints[left].ElapsedTime);
            return left + frac;
        }

        /// <summary>
        /// Maps a value of the lap's alignment channel to a fractional index. Values below the
        /// first entry clamp to 0, and values above the last clamp to the last index. For a channel
        /// of 0, 10, 20, 30 and position 25, the result is 2.5.
        /// </summary>
        public static double GetAlignmentPosition(this ILapModel iLapModel, double position)
        {
            if (iLapModel.AlignmentChannel.Count == 0)
            {
                return 0;
            }

            if (position <= iLapModel.AlignmentChannel[0])
            {
                return 0;
            }
            else if (position >= iLapModel.AlignmentChannel.Last())
            {
                return iLapModel.AlignmentChannel.Count - 1;
            }

            int left = 0;
            int right = iLapModel.AlignmentChannel.Count - 1;

            while (left < right - 1)
            {
                int mid = (left + right) / 2;

                // Using <= moves left past equal values, so on a run of identical entries left
                // ends at the last one not above position.
                if (iLapModel.AlignmentChannel[mid] <= position)
                {
                    left = mid;
                }
                else
                {
                    right = mid;
                }
            }

            double leftValue = iLapModel.AlignmentChannel[left];
            double rightValue = iLapModel.AlignmentChannel[right];

            //Avoid dividing by zero on a flat section, return an indexed position
            if (Math.Abs(rightValue - leftValue) < double.Epsilon)
            {
                return left;
            }

            double fraction = (position - leftValue) / (rightValue - leftValue);

            return left + fraction;
        }

        /// <summary>
        /// Same search as the map version, but the times are taken from the lap's samples and
        /// measured from its first sample, so 0 means the lap start. If the localized channel name
        /// is null, the resource default is used.
        /// </summary>
        public static double FindPositionAtTime(this ILapModel iLapModel, double targetTime)
        {
            string elapsedTimeChannelName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? CircuitToolsV3.Properties.Resources.ChannelName_ElapsedTime;

            int totalSamples = iLapModel.SampleModels.Count;

            if (totalSamples == 0)
            {
                return 0;
            }

            double startTime = iLapModel.SampleModels[0].GetChannelValue(elapsedTimeChannelName);

            // endTime is relative to the first sample, to match the relative target.
            double endTime = iLapModel.SampleModels[^1].GetChannelValue(elapsedTimeChannelName) - startTime;

            if (targetTime <= 0)
            {
                return 0;
            }
            else if (targetTime >= endTime)
            {
                return totalSamples - 1;
            }

            int left = 0;
            int right = totalSamples - 1;

            while (left < right - 1)
            {
                int mid = (left + right) / 2;

                double midTime = iLapModel.SampleModels[mid].GetChannelValue(elapsedTimeChannelName) - startTime;

                if (Maths.Compare(midTime, targetTime, 0.00000000001) == Melmevo.Core.ValueIs.EqualTo)
                {
                    return mid;
                }

                if (midTime < targetTime)
                {
                    left = mid;
                }
                else
                {
                    right = mid;
                }
            }

            double leftTime = iLapModel.SampleModels[left].GetChannelValue(elapsedTimeChannelName) - startTime;

            double rightTime = iLapModel.SampleModels[right].GetChannelValue(elapsedTimeChannelName) - startTime;

            //Avoid dividing by zero on a flat section, return an indexed position
            if (Math.Abs(rightTime - leftTime) < double.Epsilon)
            {
                return left;
            }

            double frac = (targetTime - leftTime) / (rightTime - leftTime);
            return left + frac;
        }

        /// <summary>
        /// Distance counterpart of the lap time search: distances are measured from the first
        /// sample, and the result is clamped to 0 and the last index.
        /// </summary>
        public static double FindPositionAtDistance(this ILapModel iLapModel, double targetDistance)
        {
            string distanceChannelName = LocalizationService.Instance["ChannelName_Distance"] ?? CircuitToolsV3.Properties.Resources.ChannelName_Distance;

            int totalSamples = iLapModel.SampleModels.Count;

            if (totalSamples == 0)
            {
                return 0;
            }

            double startDistance = iLapModel.SampleModels[0].GetChannelValue(distanceChannelName);

            double endDistance = iLapModel.SampleModels[^1].GetChannelValue(distanceChannelName) - startDistance;

            if (targetDistance <= 0)
            {
                return 0;
            }
            else if (targetDistance >= endDistance)
            {
                return totalSamples - 1;
            }

            int left = 0;
            int right = totalSamples - 1;

            while (left < right - 1)
            {
                int mid = (left + right) / 2;

                double midDistance = iLapModel.SampleModels[mid].GetChannelValue(distanceChannelName) - startDistance;

                if (Maths.Compare(midDistance, targetDistance, 0.00000000001) == Melmevo.Core.ValueIs.EqualTo)
                {
                    return mid;
                }

                if (midDistance < targetDistance)
                {
                    left = mid;
                }
                else
                {
                    right = mid;
                }
            }

            double leftDistance = iLapModel.SampleModels[left].GetChannelValue(distanceChannelName) - startDistance;

            double rightDistance = iLapModel.SampleModels[right].GetChannelValue(distanceChannelName) - startDistance;

            //Avoid dividing by zero on a flat section, return an indexed position
            if (Math.Abs(rightDistance - leftDistance) < double.Epsilon)
            {
                return left;
            }

            double frac = (targetDistance - leftDistance) / (rightDistance - leftDistance);
            return left + frac;
        }

        /// <summary>
        /// Blends time, latitude, longitude, altitude, speed and DeltaT linearly, and heading
        /// through InterpolateAngle. The sector number is copied from the start point rather than
        /// blended.
        /// </summary>
        private static MapDataPoint InterpolateDataPoint(MapDataPoint start, MapDataPoint end, double fraction)
        {
            return new MapDataPoint(
                time: Interpolate(start.ElapsedTime, end.ElapsedTime, fraction),
                (Melmevo.Geodetics.Geodetic)new Melmevo.DataSource.Geodetic(
                    Interpolate(start.Location.Latitude, end.Location.Latitude, fraction),
                    Interpolate(start.Location.Longitude, end.Location.Longitude, fraction),
                    Interpolate(start.Location.Altitude, end.Location.Altitude, fraction)
                ),
                heading: InterpolateAngle(start.Heading, end.Heading, fraction),
                sector: start.SectorNumber,
                speed: Interpolate(start.Speed, end.Speed, fraction),
                DeltaT: Interpolate(start.DeltaT, end.DeltaT, fraction)
            );
        }

        /// <summary>
        /// Blends headings in degrees along the shorter arc and wraps the result into the range 0
        /// up to (not including) 360. From 350 to 10 at fraction 0.5, the delta of -340 becomes 20,
        /// and 350 + 10 = 360 wraps to 0.
        /// </summary>
        private static double InterpolateAngle(double start, double end, double fraction)
        {
            double delta = end - start;
            if (delta > 180) delta -= 360;
            if (delta < -180) delta += 360;

            double result = start + (delta * fraction);
            if (result < 0) result += 360;
            if (result >= 360) result -= 360;

            return result;
        }

        /// <summary>
        /// A fraction of 0 gives start and 1 gives end; values outside that range extrapolate.
        /// </summary>
        private static double Interpolate(double start, double end, double fraction)
        {
            return start + ((end - start) * fraction);
        }
    }
}
